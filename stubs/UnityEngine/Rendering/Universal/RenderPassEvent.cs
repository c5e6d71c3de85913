// Stand-in for Unity's engine (URP): RenderPassEvent, where in a camera's render a pass runs.
namespace UnityEngine.Rendering.Universal
{
    public enum RenderPassEvent { BeforeRenderingPostProcessing = 550 }
}
