/*
 * These tests build a sample aircraft through scenes registered with the static Engine, advance it
 * in fixed frames, and check the PELLANOR wing forces, polar parsing, engines, input and
 * instruments against values worked out by hand. Each test first calls Load, which resets the
 * engine, registers a symmetric airfoil profile under DefaultProfilePath and loads a scene whose
 * build delegate assigns the locals the test inspects afterwards. Frames and Hold then drive time
 * and buttons. Every test ends by asserting that Engine.Exceptions is empty, so an error thrown
 * inside a component callback fails the test even when the numbers agree.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PELLANOR.Aerodynamics.AircraftController;
using PELLANOR.Aerodynamics.AircraftController.Fuel;
using PELLANOR.Aerodynamics.AircraftController.Input;
using PELLANOR.Aerodynamics.AircraftController.Propulsion.Engines;
using PELLANOR.Aerodynamics.AircraftController.Propulsion.Propulsors;
using PELLANOR.Aerodynamics.Airfoils;
using PELLANOR.Aerodynamics.Environment;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static TankOff.Examples.SampleAircraft;

namespace TankOff.Tests
{
    /// <summary>E1–E5: the PELLANOR aircraft (013) assembled on the engine stand-in from the parts of examples/Aircraft's
    /// aircraft, frames driven.</summary>
    public class AerodynamicsTests
    {
        /// <summary>
        /// The delta handed to Engine.Frame by Frames. The expected velocity changes multiply by
        /// it, so changing it changes every hand-worked value that uses Step.
        /// </summary>
        private const float Step = 0.02f;

        /// <summary>A symmetric profile (thin-airfoil lift slope, stall past 15°), its curves smoothed by the plugin's own helper.</summary>
        private static AirfoilProfile SymmetricProfile()
        {
            // Made with CreateInstance, as Unity requires for a ScriptableObject, rather than with
            // new.
            var profile = ScriptableObject.CreateInstance<AirfoilProfile>();
            // Lift is odd in angle: +15° gives 1.5 and −15° gives −1.5, then it falls to ±0.9 at
            // ±20° for the stall. Zero at 0° is why level flight yields no lift below.
            profile.clCurve = AirfoilProfile.MakeSmooth(Curve((-90, 0), (-20, -0.9f), (-15, -1.5f), (0, 0), (15, 1.5f), (20, 0.9f), (90, 0)));
            // Drag is even in angle, with its least value of 0.008 at 0° and rising to 1 at ±90°,
            // so nose-up and nose-down cost the same.
            profile.cdCurve = AirfoilProfile.MakeSmooth(Curve((-90, 1), (-15, 0.05f), (0, 0.008f), (15, 0.05f), (90, 1)));
            // Moment is zero throughout, so the wing adds no pitching torque and the first test
            // can demand almost no angular velocity.
            profile.cmCurve = AirfoilProfile.MakeSmooth(Curve((-90, 0), (90, 0)));
            return profile;
        }

        /// <summary>
        /// Each (t, v) pair becomes one keyframe, with t as the angle in degrees and v as the
        /// coefficient. The pairs are given in rising t.
        /// </summary>
        private static AnimationCurve Curve(params (float t, float v)[] keys)
        {
            var curve = new AnimationCurve();
            foreach (var (t, v) in keys) curve.AddKey(new Keyframe(t, v));
            return curve;
        }

        /// <summary>
        /// Reset comes first so scenes, resources and exceptions from an earlier test are cleared.
        /// The profile must be registered before LoadScene, because build runs while the scene
        /// loads. The captured locals are set only once this returns.
        /// </summary>
        private static void Load(System.Action build)
        {
            Engine.Reset();
            Engine.RegisterResource(DefaultProfilePath, SymmetricProfile());
            Engine.RegisterScene("Aircraft", build);
            Engine.LoadScene("Aircraft");
        }

        /// <summary>
        /// Runs n frames of Step each. For example, Frames(150) is 3 s and Frames(250) is 5 s of
        /// simulated time.
        /// </summary>
        private static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Engine.Frame(Step);
        }

        /// <summary>
        /// An 8 by 1.5 wing gives 12 m² in six sections. Pitched 5° nose up while moving at 50 m/s
        /// along z, every section should see 5° of angle of attack.
        /// </summary>
        [Fact]
        public void AirfoilLiftAndDragActOnTheRigidbodyAtTheAngleOfAttack()
        {
            GameObject aircraft = null;
            Airfoil airfoil = null;
            Load(() =>
            {
                aircraft = Aircraft();
                aircraft.GetComponent<PELLANOR.NPhysics.NRigidbody>().substeps = 1;   // one substep: the forces of the step's own velocity
                airfoil = Wing(aircraft, 8f, 1.5f);
                aircraft.transform.rotation = Quaternion.Euler(-5f, 0f, 0f); // nose 5° up
            });
            // Gravity is off, so after one step the vertical velocity comes from lift alone.
            var rb = aircraft.GetComponent<Rigidbody>();
            rb.useGravity = false;
            rb.linearVelocity = new Vector3(0f, 0f, 50f);

            // A single fixed step, so the forces come from the set 50 m/s and not from a changed
            // speed.
            Frames(1);

            Assert.Empty(Engine.Exceptions);
            // The total area must equal span times chord, 8 × 1.5 = 12.
            Assert.Equal(6, airfoil.sections.Count);
            Assert.Equal(12f, airfoil.sections.Sum(s => s.area), 2);
            Assert.All(airfoil.sections, s => Assert.Equal(5f, s.aoa, 1));
            AirfoilProfile profile = airfoil.airfoilProfile;
            // This is dynamic pressure times total area: 0.5 · Rho · 2500 · 12 = 15000 · Rho.
            // Multiplying it by the curve values at 5° gives the expected lift and drag.
            float q = 0.5f * AirfoilSection.Rho * 50f * 50f * 12f;
            float lift = q * profile.clCurve.Evaluate(5f), drag = q * profile.cdCurve.Evaluate(5f);
            // The comparison is to 0 decimals, so only rounding separates the sum of the sections
            // from the hand value.
            Assert.Equal(lift, airfoil.sections.Sum(s => s.liftMagnitude), 0);
            // One fixed step later the body carries the lift upward and loses speed to drag, without pitching.
            Assert.Equal(lift / 1000f * Step, rb.linearVelocity.y, 3);
            // Forward speed falls by the drag impulse, using the same divisor and Step as the
            // vertical check.
            Assert.Equal(50f - drag / 1000f * Step, rb.linearVelocity.z, 3);
            // With a zero moment curve, the lift makes almost no turning, below 1e-3.
            Assert.True(rb.angularVelocity.magnitude < 1e-3f);

            // Level flight at zero angle of attack: the symmetric wing gives no lift; nose down gives downforce.
            aircraft.transform.rotation = Quaternion.identity;
            // The velocity is reset because the previous step already changed it. The next result
            // then depends only on the new attitude.
            rb.linearVelocity = new Vector3(0f, 0f, 50f);
            Frames(1);
            // At 0° the symmetric curve gives cl 0, so the section lifts sum to about 0.
            Assert.Equal(0f, airfoil.sections.Sum(s => s.liftMagnitude), 1);
            // Euler x of +5 lowers the nose, giving a negative angle and negative cl. One step
            // then drives y velocity below −0.1.
            aircraft.transform.rotation = Quaternion.Euler(5f, 0f, 0f);
            Frames(1);
            Assert.True(rb.linearVelocity.y < -0.1f);

            // In four substeps each one sees the body the lift has started to carry upward: the last, a smaller angle.
            aircraft.GetComponent<PELLANOR.NPhysics.NRigidbody>().substeps = 4;
            // The nose-up pose, 50 m/s and zero spin are restored, so only the substep count
            // differs from the first step.
            aircraft.transform.rotation = Quaternion.Euler(-5f, 0f, 0f);
            rb.linearVelocity = new Vector3(0f, 0f, 50f);
            rb.angularVelocity = Vector3.zero;
            Frames(1);
            // The range sits wholly below 5°, so a section that still reported the full 5° would
            // fail.
            Assert.All(airfoil.sections, s => Assert.InRange(s.aoa, 4.7f, 4.95f));
        }

        /// <summary>
        /// A polar in XFOIL's text layout: header lines, a column header and dashes, then rows of
        /// alpha, CL, CD, CDp, CM and transition points. The rows are out of order, one is at
        /// −1.5°, two rows at 3° are short, and two lines end in CRLF.
        /// </summary>
        private const string NacaPolar =
            "\n       XFOIL         Version 6.99\n\n Calculated polar for: NACA 0012\n\n 1 1 Reynolds number fixed          Mach number fixed\n\n" +
            " xtrf =   1.000 (top)        1.000 (bottom)\n Mach =   0.000     Re =     1.000 e 6     Ncrit =   9.000\n\n" +
            "  alpha    CL        CD       CDp       CM     Top_Xtr  Bot_Xtr\n ------ -------- --------- --------- -------- -------- --------\n" +
            "   1.000   0.1100   0.00550   0.00100   0.0010   0.6500   0.7000\n" +
            "  -2.000  -0.2200   0.00580   0.00114  -0.0020   0.6825   0.4521\n" +
            "  -1.500  -0.1650   0.00560   0.00105  -0.0015   0.6700   0.5000\n" +
            "   0.000   0.0000   0.00540   0.00095   0.0000   0.6600   0.6600\n" +
            "   2.000   0.2200   0.00580   0.00114   0.0020   0.4521   0.6825\n" +
            "   3.000   0.3300   0.00620\r\n" +
            "   3.000   0.3300   0.00620   0.00150\r\n" +
            "  -1.000  -0.1100   0.00550   0.00100  -0.0010   0.7000   0.6500\n";

        [Fact]
        public void XfoilPolarIsReadIntoTheProfileAndMeshPointsAreFittedWithAPlane()
        {
            // A fresh profile, so the parse is not mixed with curves from SymmetricProfile.
            var profile = ScriptableObject.CreateInstance<AirfoilProfile>();
            // The number of lines ParsePolarData skips before it reads data rows.
            profile.headerLines = 12;
            // A true return means the parse succeeded.
            Assert.True(profile.ParsePolarData(NacaPolar));
            // The parsed list is private, so reflection reads _polarData directly.
            var polar = (List<AirfoilProfile.PolarItem>)typeof(AirfoilProfile)
                .GetField("_polarData", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(profile);
            // Sorted by angle, whole degrees only, the short rows skipped, framed by the ±90° sentinels.
            Assert.Equal(new float[] { -90, -2, -1, 0, 1, 2, 90 }, polar.Select(p => p.aoa));
            // The cl values pair with the sorted angles: −2 gives −0.22 and +1 gives 0.11. The
            // ±90° ends are 0.
            Assert.Equal(new[] { 0f, -0.22f, -0.11f, 0f, 0.11f, 0.22f, 0f }, polar.Select(p => p.cl));
            // The drag sentinels are 1 at ±90°. The inner values are the rows' CD column.
            Assert.Equal(new[] { 1f, 0.0058f, 0.0055f, 0.0054f, 0.0055f, 0.0058f, 1f }, polar.Select(p => p.cd));
            // The cm values come from the CM column. The sentinels are 0.
            Assert.Equal(new[] { 0f, -0.002f, -0.001f, 0f, 0.001f, 0.002f, 0f }, polar.Select(p => p.cm));

            // Points scattered on a tilted plane (with a little symmetric noise off it): centre and normal come back.
            Vector3 normal = new Vector3(0.2f, 1f, -0.3f).normalized, origin = new Vector3(1f, 2f, 3f);
            // u and v are unit vectors spanning the plane perpendicular to normal. v needs no
            // normalizing, because normal and u are orthonormal.
            Vector3 u = Vector3.Cross(normal, Vector3.right).normalized, v = Vector3.Cross(normal, u);
            var points = new List<Vector3>();
            // A 7 × 5 grid of 35 points, 1.3 apart along u and 0.7 apart along v, symmetric about
            // origin. The ±0.01 offsets come out as 17 at +0.01 and 18 at −0.01, because in C# odd
            // negative sums give −1 % 2 = −1. The centroid is therefore about 0.0003 off the
            // plane.
            for (int i = -3; i <= 3; i++)
                for (int j = -2; j <= 2; j++)
                    points.Add(origin + u * (i * 1.3f) + v * (j * 0.7f) + normal * (((i + j) % 2 == 0 ? 0.01f : -0.01f)));
            Vector3[] array = points.ToArray();
            // The points are passed as an array by ref, and the call returns a centre and a normal
            // through out parameters.
            FinitePlane.FindBestFittingPlane(out Vector3 center, out Vector3 fitted, ref array);
            Assert.True(Vector3.Distance(origin, center) < 0.01f);
            // The absolute value accepts a fitted normal pointing either way.
            Assert.True(Mathf.Abs(Vector3.Dot(fitted, normal)) > 0.9999f);
            // The second fitter, on the same points, must also report a valid result.
            Assert.True(new OrthogonalPlaneFit(points).ResultValid);

            // A wing mesh with 10° of dihedral: the airfoil orients itself to the mesh's plane and fits its corners.
            Airfoil airfoil = null;
            Load(() =>
            {
                var wing = new GameObject("Wing");
                wing.transform.SetParent(Aircraft().transform, false);
                // A 10° roll about z tilts the plate into dihedral.
                Quaternion dihedral = Quaternion.Euler(0f, 0f, 10f);
                // Only vertices are set. Rotating a 6 by 1 plate keeps its area at 6.
                wing.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = Plate(6f, 1f).vertices.Select(p => dihedral * p).ToArray() };
                airfoil = wing.AddComponent<Airfoil>();
                // SetDefaults is called before the scene finishes loading. The assertions that
                // follow read what the airfoil derived from the mesh.
                airfoil.SetDefaults();
            });
            // The airfoil's up must lie within 0.5° of the plate's tilted up.
            Assert.True(Vector3.Angle(Quaternion.Euler(0f, 0f, 10f) * Vector3.up, airfoil.aTransform.Up) < 0.5f);
            // Both the fitted plane and the sum of its sections must give 6 = 6 × 1, so the tilt
            // does not shrink the area.
            Assert.Equal(6f, airfoil.fPlane.Area, 1);
            Assert.Equal(6f, airfoil.sections.Sum(s => s.area), 1);
            Assert.Empty(Engine.Exceptions);
        }

        /// <summary>
        /// Presses a button for a number of frames, releases it, and runs one more frame so the
        /// release is seen before the test continues.
        /// </summary>
        private static void Hold(string button, int frames)
        {
            InputState.SetButton(button, true);
            Frames(frames);
            InputState.SetButton(button, false);
            Frames(1);
        }

        [Fact]
        public void PistonEngineStartsSpoolsUpWithThrottleBoostsAndThePropellerPullsTheAircraft()
        {
            GameObject aircraft = null;
            PistonEngine engine = null;
            Load(() =>
            {
                aircraft = Aircraft();
                engine = AddEngine<PistonEngine>(aircraft);
                engine.gameObject.AddComponent<ForcedInduction>();
                // The provider object carries the InputState buttons and axes to the aircraft's
                // input.
                new GameObject("Input").AddComponent<InputManagerVehicleInputProvider>();
            });
            var rb = aircraft.GetComponent<Rigidbody>();
            rb.useGravity = false;
            var propeller = engine.GetComponent<PropellerPropulsor>();
            var turbo = engine.GetComponent<ForcedInduction>();

            // After 3 s of holding start, the engine is still Starting but already above stallRPM.
            Hold("EngineStartCommon", 150);
            Assert.Equal(AircraftEngineBase.EngineState.Starting, engine.state);
            Assert.True(engine.RPM > engine.stallRPM);
            // Two more seconds bring it to Running at the minimum throttle. That idle RPM is the
            // baseline for later checks.
            Frames(100);
            Assert.Equal(AircraftEngineBase.EngineState.Running, engine.state);
            Assert.Equal(engine.minThrottle, engine.throttlePosition);
            float idleRpm = engine.RPM;

            // A one-frame press is enough: the throttle stays at 1, as the check after the
            // spool-up shows.
            Hold("ThrottleFull", 1);
            // 250 frames, 5 s, let RPM and turbo boost settle.
            Frames(250);
            Assert.Equal(1f, engine.throttlePosition);
            Assert.True(engine.RPM > 2f * idleRpm);
            Assert.True(engine.GeneratedTorque > 0f);
            // The turbo has spooled to the boost that throttle and RPM give (still settling: within 1%), which adds to the
            // power curve's output.
            float spooled = Mathf.Pow(engine.throttlePosition * engine.RPMPercent, 2f - turbo.linearity);
            // The expected boost is (throttle · RPM fraction)^(2 − linearity). For example,
            // throttle 1, fraction 0.8 and linearity 1 give 0.8. The range allows ±1%.
            Assert.InRange(turbo.boost, spooled * 0.99f, spooled * 1.01f);
            // The expected power is the power curve at the RPM fraction, times maxPower, times (1
            // + boost · gain), compared to 0 decimals.
            Assert.Equal(engine.powerCurve.Evaluate(engine.RPMPercent) * engine.maxPower * (1f + turbo.boost * turbo.powerGainMultiplier),
                engine.generatedPower, 0);   // (the engine used the boost of the frame before)
            // Positive thrust and over 5 m/s forward show the propeller turning shaft power into
            // motion.
            Assert.True(propeller.thrust > 0f);
            Assert.True(rb.linearVelocity.z > 5f);

            // The stop button stops it: no power, and the shaft runs down.
            Hold("EngineStopCommon", 1);
            // After the press and the release frame, the state is already Stopping.
            Assert.Equal(AircraftEngineBase.EngineState.Stopping, engine.state);
            // Two seconds later the engine makes no power and RPM is below the idle value recorded
            // earlier.
            Frames(100);
            Assert.Equal(0f, engine.generatedPower);
            Assert.True(engine.RPM < idleRpm);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ThinAirSuperchargerFuelAndSleepGovernEnginePower()
        {
            GameObject aircraft = null;
            PistonEngine piston = null;
            TurbineEngine turbine = null;
            Load(() =>
            {
                aircraft = Aircraft();
                // At 3000 m the atmosphere's rho is below rho0, so the density ratio scales both
                // engines' power.
                aircraft.transform.position = new Vector3(0f, 3000f, 0f);
                // A fuel manager, so the test can empty the tank and refill it.
                aircraft.AddComponent<AircraftFuelManager>();
                piston = AddEngine<PistonEngine>(aircraft);
                // The supercharger type is set explicitly for this engine.
                piston.gameObject.AddComponent<ForcedInduction>().forcedInductionType = ForcedInduction.ForcedInductionType.Supercharger;
                // A second engine type, checked against the density-scaled power curve without any
                // boost.
                turbine = AddEngine<TurbineEngine>(aircraft);
                new GameObject("Input").AddComponent<InputManagerVehicleInputProvider>();
            });
            aircraft.GetComponent<Rigidbody>().useGravity = false;
            var atmosphere = aircraft.GetComponent<Atmosphere>();
            var supercharger = piston.GetComponent<ForcedInduction>();

            Hold("EngineStartCommon", 150);
            Hold("ThrottleFull", 1);
            Frames(100);
            Assert.True(turbine.IsRunning && piston.IsRunning);
            // The ratio of current to reference density, which multiplies both power expectations.
            float density = atmosphere.rho / atmosphere.rho0;
            // The turbine's expected power is curve · maxPower · density, compared to 1 decimal.
            Assert.Equal(turbine.powerCurve.Evaluate(turbine.RPMPercent) * turbine.maxPower * density, turbine.generatedPower, 1);
            // The supercharger's boost follows throttle and RPM and adds to the engine's own power.
            float boost = Mathf.Pow(piston.RPMPercent, 2f - supercharger.linearity);
            // The expected boost has no throttle factor. Throttle is 1 after ThrottleFull, so that
            // factor would not change the value.
            Assert.Equal(boost, supercharger.boost, 2);
            // (the engine used the boost of the frame before: within 2%)
            float expected = piston.powerCurve.Evaluate(piston.RPMPercent) * piston.maxPower * (1f + supercharger.boost * supercharger.powerGainMultiplier) * density;
            // The range allows ±2% around curve · maxPower · (1 + boost · gain) · density.
            Assert.InRange(piston.generatedPower, expected * 0.98f, expected * 1.02f);
            // PowerCoefficient above 1 shows the supercharger adds to power.
            Assert.True(supercharger.PowerCoefficient > 1f);

            // Out of fuel: both engines stop.
            aircraft.GetComponent<AircraftFuelManager>().fuel = 0f;
            // One frame with zero fuel is enough to stop both engines.
            Frames(1);
            Assert.False(turbine.IsRunning || piston.IsRunning);

            // Refuelled and restarted, then the aircraft is put to sleep: engines stop and ignore the start button.
            aircraft.GetComponent<AircraftFuelManager>().fuel = 50f;
            // Three seconds of the start button with 50 units of fuel. Only the turbine is
            // required to run again.
            Hold("EngineStartCommon", 150);
            Assert.True(turbine.IsRunning);
            // Disabling the controller is the sleeping state.
            aircraft.GetComponent<AircraftController>().enabled = false;
            // The start button is held without release for 5 frames, yet both engines stay off.
            InputState.SetButton("EngineStartCommon", true);
            Frames(5);
            Assert.False(turbine.IsRunning || piston.IsRunning);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void InputManagerTurnsAxesAndButtonsIntoTheAircraftsInputState()
        {
            AircraftInputManager input = null;
            Load(() =>
            {
                input = Aircraft().GetComponent<AircraftInputManager>();
                new GameObject("Input").AddComponent<InputManagerVehicleInputProvider>();
            });
            // Axis and button values are set once here and read by the provider on the next
            // frames.
            InputState.SetAxis("Elevator", 0.5f);
            InputState.SetAxis("Ailerons", -0.25f);
            InputState.SetAxis("Rudder", 0.75f);
            InputState.SetAxis("ThrottleCommon", 0.6f);
            InputState.SetAxis("PropPitch", -1f);
            InputState.SetButton("Brakes", true);
            InputState.SetButton("FlapsExtend", true);
            InputState.SetButton("EngineStopCommon", true);

            // After one frame, the buttons, rudder, throttle and prop pitch all arrive.
            Frames(1);
            Assert.True(input.FlapsExtend && input.EngineStopCommon && input.Brakes);
            Assert.False(input.EngineStartCommon);
            Assert.Equal(0.75f, input.Rudder);
            Assert.Equal(0.6f, input.ThrottleCommon);
            Assert.Equal(-1f, input.PropPitch);
            // Elevator and ailerons come a frame later: the provider reads them in its own Update, after the manager's.
            Assert.Equal(0f, input.Elevator);
            // The second frame delivers elevator and ailerons.
            Frames(1);
            Assert.Equal(0.5f, input.Elevator);
            Assert.Equal(-0.25f, input.Ailerons);

            InputState.SetButton("FlapsExtend", false);
            InputState.SetButton("EngineStopCommon", false);
            InputState.SetButton("Brakes", false);
            // A null value clears the Elevator axis instead of setting it to a number.
            InputState.SetAxis("Elevator", null);
            // Two frames, so values read a frame late are cleared too.
            Frames(2);
            Assert.False(input.Brakes);
            Assert.Equal(0f, input.Elevator);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void PressesWaitForAFixedStepProvidersAddUpTheMouseSteersAndASleepingAircraftTakesNoInput()
        {
            AircraftInputManager input = null;
            InputManagerVehicleInputProvider provider = null;
            Load(() =>
            {
                input = Aircraft().GetComponent<AircraftInputManager>();
                provider = new GameObject("Input").AddComponent<InputManagerVehicleInputProvider>();
            });
            // A first frame with nothing pressed, so the presses below start from a running scene.
            Frames(1);

            // A press seen by Update stays set through frames without a fixed step, and is cleared after one.
            InputState.SetButton("FlapsExtend", true);
            // EngineStartCommon is pressed and never released, so it stays set after FlapsExtend
            // clears.
            InputState.SetButton("EngineStartCommon", true);
            // Short frames of 0.005 s each, well under Step.
            Engine.Frame(0.005f);
            Assert.True(input.FlapsExtend);
            Engine.Frame(0.005f);
            Assert.True(input.FlapsExtend);
            // Two full steps. The flaps press, now released, is cleared.
            Engine.Frame(Step);
            Engine.Frame(Step);
            Assert.False(input.FlapsExtend);
            Assert.True(input.EngineStartCommon);

            // The mouse position steers elevator and ailerons when the provider uses the mouse.
            InputState.SetAxis("Rudder", 0.75f);
            // With mouseInput on, the mouse position drives elevator and ailerons.
            provider.mouseInput = true;
            // Measured from the screen centre as a fraction of half the screen, 0.75 of the width
            // gives +0.5 and 0.25 of the height gives −0.5, matching the asserted values.
            InputState.SetMousePosition(new Vector2(Screen.width * 0.75f, Screen.height * 0.25f));
            Frames(2);
            Assert.Equal(0.5f, input.Ailerons, 3);
            Assert.Equal(-0.5f, input.Elevator, 3);
            // The rudder still comes from its axis while the mouse steers.
            Assert.Equal(0.75f, input.Rudder);

            // Asleep (controller disabled): states are cleared and no longer set.
            input.GetComponent<AircraftController>().enabled = false;
            // EngineStartCommon is still held from earlier, yet after two frames asleep it reads
            // false.
            Frames(2);
            Assert.False(input.EngineStartCommon);
            Assert.Equal(0f, input.Rudder);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void HudInstrumentsFollowTheAircraftsState()
        {
            GameObject aircraft = null;
            Transform panel = null;
            Load(() =>
            {
                aircraft = Aircraft();
                panel = Hud(aircraft.GetComponent<AircraftController>());
            });
            // Instruments are found by child name. A renamed child gives null and the Hand check
            // throws.
            Transform airspeed = panel.Find("Airspeed hand"), alt100 = panel.Find("100"), alt1000 = panel.Find("1000"), alt10000 = panel.Find("10000"),
                horizon = panel.Find("Horizon"), sky = panel.Find("Sky"), heading = panel.Find("Heading"), turn = panel.Find("Turn"), vsi = panel.Find("VSI");
            RectTransform ladder = panel.Find("Ladder").GetComponent<RectTransform>();
            var rb = aircraft.GetComponent<Rigidbody>();
            // Kinematic, so the set pose and velocity stay unchanged through the frame.
            rb.isKinematic = true;
            aircraft.transform.position = new Vector3(0f, 1524f, 0f);             // 5000 ft
            aircraft.transform.rotation = Quaternion.Euler(-10f, 45f, 20f);        // 10° nose up, heading 045, 20° bank
            rb.linearVelocity = new Vector3(0f, 5.08f, 51.2f);                     // 1000 ft/min up, 100 kt

            Frames(1);

            var controller = aircraft.GetComponent<AircraftController>();
            // Passes when the hand is within 0.5° of the expected rotation. The message names the
            // hand and its angles.
            void Hand(Transform hand, Quaternion expected) => Assert.True(Quaternion.Angle(expected, hand.localRotation) < 0.5f, hand.name + " " + hand.localEulerAngles);
            // 100 kt is halfway between 40 and 160: half of the 270° sweep.
            Hand(airspeed, Quaternion.AngleAxis(-270f * (controller.AirspeedKTS - 40f) / 120f, Vector3.forward));
            // The three altimeter hands use factors in the ratio 100 : 10 : 1, so each turns a
            // tenth as fast as the one before.
            Hand(alt100, Quaternion.Euler(0f, 0f, 50f * -35.94f));
            Hand(alt1000, Quaternion.Euler(0f, 0f, 50f * -3.594f));
            Hand(alt10000, Quaternion.Euler(0f, 0f, 50f * -0.3594f));
            // Horizon, sky and ladder all roll −20°, opposite to the 20° bank.
            Hand(horizon, Quaternion.Euler(0f, 0f, -20f));
            Hand(sky, Quaternion.Euler(0f, 0f, -20f));
            Hand(ladder, Quaternion.Euler(0f, 0f, -20f));
            // 10° of nose-up puts the ladder at y = −14.
            Assert.Equal(-14f, ladder.anchoredPosition.y, 2);
            // The x offset is sin(20°) · −14, the ladder's offset turned with the bank.
            Assert.Equal(Mathf.Sin(20f * Mathf.Deg2Rad) * -14f, ladder.anchoredPosition.x, 2);
            // Heading 045 turns the card to −45°.
            Hand(heading, Quaternion.Euler(0f, 0f, -45f));
            Hand(turn, Quaternion.Euler(0f, 0f, -20f));
            // 5.08 m/s × 196.85 is about 1000 ft/min. 1000 × −8.214 × 0.01 gives about −82° on the
            // VSI.
            Hand(vsi, Quaternion.Euler(0f, 0f, 5.08f * 196.85f * -8.214f * 0.01f));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void WindAndStillAirDecideTheStreamTheWingSees()
        {
            GameObject aircraft = null;
            Airfoil airfoil = null;
            Load(() =>
            {
                aircraft = Aircraft();
                airfoil = Wing(aircraft, 8f, 1.5f);
                aircraft.transform.rotation = Quaternion.Euler(-5f, 0f, 0f);
            });
            var rb = aircraft.GetComponent<Rigidbody>();
            rb.useGravity = false;

            // Standing still: under 0.1 m/s of stream no section works.
            Frames(2);
            // At rest, two frames give zero lift in every section.
            Assert.All(airfoil.sections, s => Assert.Equal(0f, s.liftMagnitude));
            // Velocity stays exactly zero without wind.
            Assert.Equal(Vector3.zero, rb.linearVelocity);

            // A wind from ahead alone makes the parked wing lift.
            var wind = new GameObject("Wind").AddComponent<WindGeneratorBase>();
            // A wind velocity of 30 m/s along z, with the body still at rest.
            wind.windVelocity = new Vector3(0f, 0f, 30f);
            Frames(1);
            // The wind alone gives both lift and upward velocity.
            Assert.True(airfoil.sections.Sum(s => s.liftMagnitude) > 0f);
            Assert.True(rb.linearVelocity.y > 0f);
            Assert.Empty(Engine.Exceptions);
        }
    }
}
