// Stand-in for Unity's engine (URP): a camera's URP settings and its renderer.
namespace UnityEngine.Rendering.Universal
{
    [DisallowMultipleComponent]
    public partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        private ScriptableRenderer m_Renderer;

        public bool renderPostProcessing { get; set; }

        public ScriptableRenderer scriptableRenderer => m_Renderer ??= new ScriptableRenderer();
    }
}
