// Stands in for Unity's Screen.resolutions and Screen.SetResolution: the stand-in's one display offers
// its current resolution; SetResolution changes the screen size and the full-screen state.
namespace UnityEngine
{
    public static partial class Screen
    {
        /// <summary>The full-screen resolutions the display supports.</summary>
        public static Resolution[] resolutions => new[] { currentResolution };

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }
}
