// Stand-in for Unity's engine (URP): RenderingData, the data of the compatibility-mode render path (unused here).
namespace UnityEngine.Rendering.Universal
{
    public struct RenderingData
    {
    }
}
