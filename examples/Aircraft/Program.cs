// The aircraft example: does the host's part for the PELLANOR Aerodynamics plugin (013), what the Unity editor does
// when it plays a scene with the plugin's sample aircraft. It makes the airfoil profile from an XFOIL polar (the
// editor's import; naca0012.pol beside it unless a file is given), lays out the aircraft (SampleAircraft) 1000 m up at
// 60 m/s, flies it in real time with the window's input typed on standard input (UnityEngine.StandIn.TypedInput: the
// Input Manager's buttons and axes) and prints once a second the airspeed, altitude, attitude, engine, the controls'
// input and the HUD hands' angles.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using PELLANOR.Aerodynamics.AircraftController;
using PELLANOR.Aerodynamics.AircraftController.Input;
using PELLANOR.Aerodynamics.AircraftController.Instruments;
using PELLANOR.Aerodynamics.AircraftController.Propulsion.Engines;
using PELLANOR.Aerodynamics.AircraftController.Propulsion.Propulsors;
using PELLANOR.Aerodynamics.Airfoils;
using UnityEngine;
using UnityEngine.StandIn;

namespace TankOff.Examples
{
    public static class AircraftExample
    {
        public static int Main(string[] args)
        {
            double seconds = 0;
            string polar = Path.Combine(AppContext.BaseDirectory, "naca0012.pol");
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--seconds" && i + 1 < args.Length && double.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out double s))
                    seconds = s;
                else if (!args[i].StartsWith("--"))
                    polar = args[i];
                else
                {
                    Console.Error.WriteLine("usage: Aircraft [polar file] [--seconds N]");
                    return 2;
                }
            }
            string text;
            try { text = File.ReadAllText(polar); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Console.Error.WriteLine("cannot read " + polar + ": " + ex.Message);
                return 1;
            }

            Engine.Reset();
            AirfoilProfile profile = SampleAircraft.ReadPolar(text);
            if (profile.clCurve.keys.Length <= 2)   // the ±90° rows AirfoilProfile adds to every polar
            {
                Console.Error.WriteLine("no polar rows in " + polar + " (an XFOIL polar: 12 header lines, then alpha CL CD CDp CM ...)");
                return 1;
            }
            Engine.RegisterResource(SampleAircraft.DefaultProfilePath, profile);
            GameObject aircraft = null;
            Engine.RegisterScene("Aircraft", () => aircraft = SampleAircraft.Build());
            Engine.LoadScene("Aircraft");
            aircraft.transform.position = new Vector3(0f, 1000f, 0f);
            aircraft.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 60f);
            TypedInput.Listen();
            for (int second = 1; !Engine.QuitRequested && (seconds <= 0 || second <= Math.Ceiling(seconds)); second++)
            {
                Engine.Run(seconds <= 0 ? 1 : Math.Min(1, seconds - second + 1));
                Print(second, aircraft);
            }
            return 0;
        }

        private static void Print(int second, GameObject aircraft)
        {
            var c = aircraft.GetComponent<AircraftController>();
            var input = aircraft.GetComponent<AircraftInputManager>();
            var engine = aircraft.GetComponentInChildren<PistonEngine>();
            Console.WriteLine(FormattableString.Invariant(
                $"{second}s {c.AirspeedKTS:F0} kt, {c.Elevation:F0} m, pitch {Angle(c.Pitch)}°, roll {Angle(c.Roll)}°, heading {Angle(c.Heading)}° | engine {engine.state} {engine.RPM:F0} rpm, throttle {engine.throttlePosition:F2}, thrust {engine.GetComponent<PropellerPropulsor>().thrust:F0} N | elevator {input.Elevator:F2}, ailerons {input.Ailerons:F2}, rudder {input.Rudder:F2}"));
            Transform panel = UnityEngine.Object.FindObjectOfType<HUD_Airspeed>().transform.parent;
            Console.WriteLine("   HUD " + string.Join(", ", Enumerable.Range(0, panel.childCount).Select(panel.GetChild)
                .Where(t => !t.GetComponent<HUD_Instrument>()).Select(t => FormattableString.Invariant($"{t.name} {Angle(t.localEulerAngles.z)}°"))));
        }

        /// <summary>An angle in [-180, 180], to a tenth of a degree.</summary>
        private static double Angle(float degrees) => Math.Round(Math.IEEERemainder(degrees, 360), 1) + 0.0;
    }
}
