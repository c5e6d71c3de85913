// Stand-in for Unity's engine: CommandBufferHelpers, the command buffer behind a render graph pass's wrapper.
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering
{
    public static class CommandBufferHelpers
    {
        public static CommandBuffer GetNativeCommandBuffer(UnsafeCommandBuffer baseBuffer) => baseBuffer.m_WrappedCommandBuffer;
    }
}
