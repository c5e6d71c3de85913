// Stand-in for Unity's engine: CommandBufferPool, reusable command buffers.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public static class CommandBufferPool
    {
        private static readonly Stack<CommandBuffer> s_Free = new Stack<CommandBuffer>();

        public static CommandBuffer Get() => s_Free.Count > 0 ? s_Free.Pop() : new CommandBuffer();

        public static void Release(CommandBuffer buffer)
        {
            buffer.Clear();
            s_Free.Push(buffer);
        }
    }
}
