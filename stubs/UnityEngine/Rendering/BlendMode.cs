// Stand-in for Unity's engine: the blend factors and render queues a material's shader state names (Unity's values, data only).
namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }

    public enum RenderQueue { Transparent = 3000 }
}
