// Stand-in for Unity's engine: the builder of an unsafe render graph pass (see RenderGraph).
using System;

namespace UnityEngine.Rendering.RenderGraphModule
{
    public interface IUnsafeRenderGraphBuilder : IDisposable
    {
        void AllowPassCulling(bool value);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> renderFunc) where PassData : class, new();
    }
}
