// Stand-in for Unity's engine: how a renderer casts shadows (data only).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}
