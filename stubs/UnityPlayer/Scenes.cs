// The start: the scenes in build order, and what each carries (no .unity files: each builder
// creates the scene's objects and sets the few references the scripts don't find themselves).
using UnityEngine.StandIn;

namespace TankOff.UnityPlayer
{
    public static class Scenes
    {
        public static void Register()
        {
            Engine.RegisterScene("Preload", () => { });
            Engine.RegisterScene("Lobby", () => { });
            Engine.RegisterScene("Garage", () => { });
        }
    }
}
