// Stand-in for Unity's engine: ScriptableRenderContext, the context a render pipeline renders a camera with.
namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) => commandBuffer.Execute();
    }
}
