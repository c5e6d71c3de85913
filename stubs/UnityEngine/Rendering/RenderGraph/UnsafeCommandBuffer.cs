// Stand-in for Unity's engine: the render graph's wrapper of a command buffer (CommandBufferHelpers unwraps it).
namespace UnityEngine.Rendering.RenderGraphModule
{
    public class UnsafeCommandBuffer
    {
        internal readonly CommandBuffer m_WrappedCommandBuffer;

        internal UnsafeCommandBuffer(CommandBuffer wrapped) { m_WrappedCommandBuffer = wrapped; }
    }
}
