// Stand-in for Unity's engine (URP 17): ScriptableRenderPass. URP 17 renders through the render graph, so a
// camera's renderer calls RecordRenderGraph; Execute is the compatibility path, which it never calls.
using System;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public abstract partial class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; }

        [Obsolete("Compatibility mode: URP renders through the render graph (RecordRenderGraph).")]
        public virtual void Execute(ScriptableRenderContext context, ref RenderingData renderingData) { }

        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
    }
}
