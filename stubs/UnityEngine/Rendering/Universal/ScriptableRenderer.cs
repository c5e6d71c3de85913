// Stand-in for Unity's engine (URP): the renderer of a camera. The passes enqueued for the current frame are
// recorded into a render graph in RenderPassEvent order and executed when the camera renders, then forgotten.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public partial class ScriptableRenderer
    {
        private readonly List<ScriptableRenderPass> m_ActiveRenderPassQueue = new List<ScriptableRenderPass>();

        internal ScriptableRenderer() { }

        public void EnqueuePass(ScriptableRenderPass pass) => m_ActiveRenderPassQueue.Add(pass);

        internal void Render()
        {
            List<ScriptableRenderPass> passes = m_ActiveRenderPassQueue.OrderBy(p => p.renderPassEvent).ToList();
            m_ActiveRenderPassQueue.Clear();
            var graph = new RenderGraph();
            var frameData = new ContextContainer();
            // Only the enqueued passes run here, while URP's renderer also records its own passes.
            foreach (ScriptableRenderPass pass in passes) pass.RecordRenderGraph(graph, frameData);
            graph.Execute();
        }
    }
}
