// The aircraft example: an aircraft of the PELLANOR Aerodynamics plugin (013) as the plugin's sample lays one out,
// part by part — what its prefab carries. Build lays out the whole aircraft; the E1–E5 tests build theirs from the
// same parts.
using System;
using System.Collections.Generic;
using System.Reflection;
using PELLANOR.Aerodynamics.AircraftController;
using PELLANOR.Aerodynamics.AircraftController.Input;
using PELLANOR.Aerodynamics.AircraftController.Instruments;
using PELLANOR.Aerodynamics.AircraftController.Propulsion.Engines;
using PELLANOR.Aerodynamics.AircraftController.Propulsion.Propulsors;
using PELLANOR.Aerodynamics.Airfoils;
using PELLANOR.Aerodynamics.Environment;
using PELLANOR.NPhysics;
using UnityEngine;

namespace TankOff.Examples
{
    public static class SampleAircraft
    {
        /// <summary>Where an airfoil or propeller finds its profile when it is given none (Resources).</summary>
        public const string DefaultProfilePath = "PELLANOR Aerodynamics/Defaults/DefaultSymmetricalAirfoilProfile";

        /// <summary>The aircraft: a wing (3° of incidence), a tailplane and a fin, a piston engine with its propeller, the
        /// Input Manager's provider and the HUD.</summary>
        public static GameObject Build()
        {
            GameObject aircraft = Aircraft();
            Wing(aircraft, 8f, 1.5f, incidence: 3f);
            Wing(aircraft, 3f, 1f, "Tailplane", new Vector3(0f, 0f, -5f));
            Wing(aircraft, 1.5f, 1f, "Fin", new Vector3(0f, 0.75f, -5f), roll: 90f);
            AddEngine<PistonEngine>(aircraft);
            new GameObject("Input").AddComponent<InputManagerVehicleInputProvider>();
            Hud(aircraft.GetComponent<AircraftController>());
            return aircraft;
        }

        /// <summary>A profile from an XFOIL polar's text: AirfoilProfile reads its rows, and its curves are made from them
        /// as the plugin's editor makes them (GenerateCurves is editor-only), smoothed by the profile's MakeSmooth.</summary>
        public static AirfoilProfile ReadPolar(string text)
        {
            var profile = ScriptableObject.CreateInstance<AirfoilProfile>();
            profile.headerLines = 12;
            profile.polarString = text;
            profile.ParsePolarData(text);
            var rows = (List<AirfoilProfile.PolarItem>)typeof(AirfoilProfile).GetField("_polarData", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(profile);
            AnimationCurve Curve(Func<AirfoilProfile.PolarItem, float> value)
            {
                var curve = new AnimationCurve();
                foreach (AirfoilProfile.PolarItem row in rows) curve.AddKey(new Keyframe(row.aoa, value(row)));
                return AirfoilProfile.MakeSmooth(curve);
            }
            profile.clCurve = Curve(r => r.cl);
            profile.cdCurve = Curve(r => r.cd);
            profile.cmCurve = Curve(r => r.cm);
            return profile;
        }

        /// <summary>A flat plate mesh in the object's XZ plane: span along x, chord along z, a little thickness.</summary>
        public static Mesh Plate(float span, float chord, float thickness = 0.04f)
        {
            var vertices = new List<Vector3>();
            foreach (float y in new[] { -thickness / 2, thickness / 2 })
                foreach (float x in new[] { -span / 2, span / 2 })
                    foreach (float z in new[] { -chord / 2, chord / 2 })
                        vertices.Add(new Vector3(x, y, z));
            return new Mesh { vertices = vertices.ToArray() };
        }

        /// <summary>The aircraft root as its prefab carries it: Rigidbody, NRigidbody, controller, input manager, atmosphere.</summary>
        public static GameObject Aircraft(float mass = 1000f)
        {
            var root = new GameObject("Aircraft");
            var box = root.AddComponent<BoxCollider>();
            box.size = new Vector3(10f, 1f, 8f);
            root.AddComponent<Rigidbody>().mass = mass;
            root.AddComponent<NRigidbody>();
            root.AddComponent<AircraftInputManager>();
            root.AddComponent<Atmosphere>();
            return root;
        }

        /// <summary>An airfoil whose quarter chord sits at <paramref name="at"/> (the centre of mass unless given), nose up by
        /// <paramref name="incidence"/> and rolled by <paramref name="roll"/> degrees, set up by the Airfoil's own editor path.</summary>
        public static Airfoil Wing(GameObject aircraft, float span, float chord, string name = "Wing", Vector3 at = default, float roll = 0f, float incidence = 0f)
        {
            var wing = new GameObject(name);
            wing.transform.SetParent(aircraft.transform, false);
            wing.transform.localPosition = at + new Vector3(0f, 0f, -chord / 4f);
            wing.transform.localRotation = Quaternion.Euler(-incidence, 0f, roll);
            wing.AddComponent<MeshFilter>().sharedMesh = Plate(span, chord);
            var airfoil = wing.AddComponent<Airfoil>();
            airfoil.SetDefaults();
            return airfoil;
        }

        /// <summary>An engine with its propeller on one object under the aircraft, 3 m ahead of the centre of mass.</summary>
        public static T AddEngine<T>(GameObject aircraft) where T : AircraftEngineBase
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.SetParent(aircraft.transform, false);
            go.transform.localPosition = new Vector3(0f, 0f, 3f);
            T engine = go.AddComponent<T>();
            go.AddComponent<PropellerPropulsor>();
            return engine;
        }

        /// <summary>The HUD panel: airspeed (a 270° clockwise sweep from 40 to 160 kt), altimeter, attitude, heading, turn and
        /// vertical speed instruments, each with its hands beside it on the panel.</summary>
        public static Transform Hud(AircraftController controller)
        {
            Transform panel = new GameObject("Panel").transform;
            Transform Hand(string name)
            {
                var hand = new GameObject(name).transform;
                hand.SetParent(panel, false);
                return hand;
            }
            T Instrument<T>() where T : HUD_Instrument
            {
                var go = new GameObject(typeof(T).Name);
                go.transform.SetParent(panel, false);
                var instrument = go.AddComponent<T>();
                instrument.targetAircraftController = controller;
                return instrument;
            }
            var asi = Instrument<HUD_Airspeed>();
            asi.hand = Hand("Airspeed hand");
            asi.minSpeedRotation = Quaternion.identity;
            asi.maxSpeedRotation = Quaternion.Euler(0f, 0f, 90f);
            var altimeter = Instrument<HUD_Altimeter>();
            altimeter.hand100ft = Hand("100");
            altimeter.hand1000ft = Hand("1000");
            altimeter.hand10000ft = Hand("10000");
            var attitude = Instrument<HUD_Attitude>();
            attitude.horizon = Hand("Horizon");
            attitude.artificialSky = Hand("Sky");
            var ladder = new GameObject("Ladder", typeof(RectTransform));
            ladder.transform.SetParent(panel, false);
            attitude.pitchIndicator = ladder.GetComponent<RectTransform>();
            Instrument<HUD_Heading>().hand = Hand("Heading");
            Instrument<HUD_Turn>().hand = Hand("Turn");
            Instrument<HUD_VerticalSpeed>().hand = Hand("VSI");
            return panel;
        }
    }
}
