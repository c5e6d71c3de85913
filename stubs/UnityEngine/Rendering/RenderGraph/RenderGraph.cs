// Stand-in for Unity's engine: the render graph (URP 17). Passes record a render function; when the camera's
// renderer executes the graph, each pass that is not culled runs with its own command buffer. Like Unity's, a pass
// that declares no output is culled unless it disallows culling.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.RenderGraphModule
{
    public class RenderGraph
    {
        private readonly List<Builder> m_Passes = new List<Builder>();

        public IUnsafeRenderGraphBuilder AddUnsafePass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            var builder = new Builder(passData);
            m_Passes.Add(builder);
            return builder;
        }

        internal void Execute()
        {
            foreach (Builder pass in m_Passes)
            {
                if (pass.AllowCulling || pass.Render == null) continue;
                var context = new UnsafeGraphContext(new UnsafeCommandBuffer(new CommandBuffer()));
                pass.Render(context);
                context.cmd.m_WrappedCommandBuffer.Execute();
            }
            m_Passes.Clear();
        }

        private sealed class Builder : IUnsafeRenderGraphBuilder
        {
            private readonly object m_Data;
            internal bool AllowCulling = true;
            internal Action<UnsafeGraphContext> Render;

            internal Builder(object data) { m_Data = data; }

            public void AllowPassCulling(bool value) => AllowCulling = value;

            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> renderFunc) where PassData : class, new()
                => Render = context => renderFunc((PassData)m_Data, context);

            public void Dispose() { }
        }
    }
}
