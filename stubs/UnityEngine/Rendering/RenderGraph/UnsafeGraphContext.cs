// Stand-in for Unity's engine: what an unsafe render graph pass renders with.
namespace UnityEngine.Rendering.RenderGraphModule
{
    public class UnsafeGraphContext
    {
        internal UnsafeGraphContext(UnsafeCommandBuffer cmd) { this.cmd = cmd; }

        public UnsafeCommandBuffer cmd { get; }
    }
}
