// Stand-in for Unity's engine: the player window's size, as the host (or a test) resizes it.
namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        /// <summary>Resizes the game window: Screen.width/height read the new size from now on.</summary>
        public static void SetScreenSize(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }
}
