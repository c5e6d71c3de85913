// Stand-in for Unity's engine: the render function of a render graph pass (see RenderGraph).
namespace UnityEngine.Rendering.RenderGraphModule
{
    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();
}
