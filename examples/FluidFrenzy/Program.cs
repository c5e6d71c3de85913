// The FluidFrenzy example: does the host's part for the FluidFrenzy samples (011), what the Unity editor does when it
// plays a sample scene. It boots the engine stand-in as the start does (so Mouse3D.Init runs), loads the sample scene
// FluidFrenzyScene lays out, plays it in real time with the window's input typed on standard input
// (UnityEngine.StandIn.TypedInput), and prints once a second what changed: the active camera, the boat's position,
// the cursor and what it paints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FluidFrenzy;
using FluidFrenzy.Samples;
using TankOff.UnityPlayer;
using UnityEngine;
using UnityEngine.StandIn;

namespace TankOff.Examples
{
    public static class FluidFrenzyExample
    {
        public static int Main(string[] args)
        {
            double seconds = 0;
            if (args.Length == 2 && args[0] == "--seconds" && double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double s))
                seconds = s;
            else if (args.Length != 0)
            {
                Console.Error.WriteLine("usage: FluidFrenzy [--seconds N]");
                return 2;
            }
            Host.Boot();
            Time.timeScale = 1;   // as the first scene's logo intro left it
            Engine.RegisterScene("River", FluidFrenzyScene.Build);
            Engine.LoadScene("River");
            TypedInput.Listen();
            var shown = new Dictionary<string, string>();
            for (int second = 1; !Engine.QuitRequested && (seconds <= 0 || second <= Math.Ceiling(seconds)); second++)
            {
                Engine.Run(seconds <= 0 ? 1 : Math.Min(1, seconds - second + 1));
                foreach ((string what, string now) in State())
                    if (!shown.TryGetValue(what, out string was) || was != now)
                    {
                        Console.WriteLine(second + "s " + what + ": " + now);
                        shown[what] = now;
                    }
            }
            return 0;
        }

        private static IEnumerable<(string, string)> State()
        {
            CameraManager manager = CameraManager.Instance;
            Behaviour camera = FluidFrenzyScene.Cameras.Select(t => (Behaviour)manager.GetComponent(t)).FirstOrDefault(b => b.enabled);
            yield return ("camera", (camera ? camera.GetType().Name : "none") + " at " + manager.transform.position);
            GameObject boat = manager.target;
            yield return ("boat", boat ? boat.name + " at " + boat.transform.position : "none");
            FluidCursor cursor = UnityEngine.Object.FindObjectOfType<FluidCursor>();
            yield return ("cursor", cursor ? cursor.name + " at " + cursor.transform.position : "none");
            var painting = UnityEngine.Object.FindObjectsOfType<FluidModifierVolume>().Where(m => m.enabled && m.GetComponent<FluidCursor>())
                .Select(m => FormattableString.Invariant($"{m.name} (fluid, size {m.sourceSettings.size.x:0.#}, strength {m.sourceSettings.strength:0.#})"))
                .Concat(UnityEngine.Object.FindObjectsOfType<TerrainModifier>().Where(m => m.enabled)
                    .Select(m => FormattableString.Invariant($"{m.name} (terrain, size {m.settings.size.x:0.#}, strength {m.settings.strength:0.#})")));
            yield return ("painting", painting.Any() ? string.Join(", ", painting) : "nothing");
        }
    }
}
