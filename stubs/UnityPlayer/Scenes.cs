// The start: the scenes in build order, and what each carries (no .unity files: each builder
// creates the scene's objects and sets the few references the scripts don't find themselves).
using UnityEngine;
using UnityEngine.StandIn;
using Zalritor.UI;

namespace TankOff.UnityPlayer
{
    public static class Scenes
    {
        public static void Register()
        {
            Engine.RegisterScene("Preload", () => { });
            Engine.RegisterScene("Lobby", () => { UiRelay(); });
            Engine.RegisterScene("Garage", () => { UiRelay(); });
        }

        /// <summary>The scene's UI relay the overlay page connects to (the lobby and garage bridges sit beside it).</summary>
        private static GameObject UiRelay()
        {
            var go = new GameObject("BrariviaUIBridge");
            go.AddComponent<WebGLPageTransport>();
            return go;
        }
    }
}
