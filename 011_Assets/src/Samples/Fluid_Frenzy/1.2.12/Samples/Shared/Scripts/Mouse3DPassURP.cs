using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace FluidFrenzy.Samples
{
    /// <summary>
    /// This class implements a scriptable render pass to be used with the Universal Render Pipeline.
    /// </summary>
    public class Mouse3DPassURP : ScriptableRenderPass
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public Mouse3DPassURP()
        {
            renderPassEvent = RenderPassEvent.BeforeRenderingPostProcessing;
        }

        /// <summary>
        /// Called when pass works in compatibility mode.
        /// </summary>
        [System.Obsolete]
        public override void Execute ( ScriptableRenderContext context, ref RenderingData renderingData )
        {
            var cmd = CommandBufferPool.Get();

            Mouse3D.ComputeMousePos(cmd);

            context.ExecuteCommandBuffer(cmd);
            CommandBufferPool.Release(cmd);
        }

        /// <summary>
        /// Implement this method to add render passes to the Render Graph system, and optionally configure per-pass inputs and outputs.
        /// </summary>
        /// <param name="renderGraph">The render graph the pass can add render passes to.</param>
        /// <param name="frameData">Per-frame data that URP uses to configure and schedule render passes.</param>
        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            using (var builder = renderGraph.AddUnsafePass<PassData>("Mouse3D", out var passData))
            {
                builder.AllowPassCulling(false);

                builder.SetRenderFunc(( PassData data, UnsafeGraphContext ctx ) =>
                {
                    var cmd = CommandBufferHelpers.GetNativeCommandBuffer(ctx.cmd);

                    Mouse3D.ComputeMousePos(cmd);
                });
            }
        }

        /// <summary>
        /// Private data container.
        /// </summary>
        private class PassData
        {
        }

        /// <summary>
        /// Destructor of this object.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
