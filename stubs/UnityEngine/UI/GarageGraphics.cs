// Stand-in for Unity's engine and UI package: the canvas and image settings the garage canvases set (data only).
namespace UnityEngine
{
    public partial class Canvas
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
    }
}

namespace UnityEngine.UI
{
    public partial class Image
    {
        public bool preserveAspect { get; set; }
    }
}
