// Stand-in for Unity's Post Processing Stack v2 package: PostProcessLayer, the camera's post-processing settings
// (which volumes affect it and its anti-aliasing). Nothing is rendered: it holds them.
namespace UnityEngine.Rendering.PostProcessing
{
    public partial class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None, FastApproximateAntialiasing }

        public Transform volumeTrigger;
        public LayerMask volumeLayer;
        public Antialiasing antialiasingMode;
        private PostProcessResources m_Resources;

        public void Init(PostProcessResources resources) => m_Resources = resources;
    }
}
