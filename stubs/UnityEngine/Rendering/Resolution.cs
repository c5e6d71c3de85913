// Stand-in for Unity's engine: Resolution, a display mode.
namespace UnityEngine
{
    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
    }

    public static partial class Screen
    {
        /// <summary>The display's mode: the window's size at 60 Hz.</summary>
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
    }
}
