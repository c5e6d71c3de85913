// Stand-in for Unity's engine: the scene's render settings, plain values (nothing is rendered).
namespace UnityEngine
{
    public static partial class RenderSettings
    {
        public static bool fog { get; set; }
    }
}
