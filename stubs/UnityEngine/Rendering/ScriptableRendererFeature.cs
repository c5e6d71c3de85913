// Stand-in for Unity's URP package: a renderer feature (an asset that can be switched off).
namespace UnityEngine.Rendering.Universal
{
    public abstract partial class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;

        public void SetActive(bool active) => isActive = active;
    }
}
