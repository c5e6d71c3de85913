/*
 * Builds FluidFrenzy sample scenes after the game has booted and drives them frame by frame, using
 * simulated keys, mouse, scroll and UI calls. Each test passes a build callback to Play. Play
 * boots the host in a temporary directory, registers that callback under "River" and any extra
 * names, and loads River. The callback stores the objects it creates in the test's locals, and the
 * test inspects them afterwards. Time moves only through Engine.Frame, input is set through
 * InputState, and each test ends by requiring Engine.Exceptions to be empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FluidFrenzy;
using FluidFrenzy.Samples;
using TankOff.UnityPlayer;
using static TankOff.Examples.FluidFrenzyScene;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace TankOff.Tests
{
    /// <summary>F1–F3: the FluidFrenzy samples (011) on the FluidFrenzy stand-in. The package's sample scenes are not in
    /// the repository, so each test builds one from the parts of examples/FluidFrenzy's scene, after the start has booted
    /// (which runs Mouse3D.Init), and plays it.</summary>
    public class FluidFrenzyTests
    {
        private static FieldInfo Field(object target, string field)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
                if (t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is FieldInfo f) return f;
            throw new MissingFieldException(target.GetType().Name, field);
        }

        /// <summary>
        /// Runs Engine.Frame count times, so a count of zero or less runs no frame.
        /// </summary>
        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.Frame();
        }

        /// <summary>
        /// The key stays down for exactly `frames` frames and is released after the last one, so
        /// the release only takes effect on the next frame a caller runs; Hold(W, 30) followed by a
        /// position check therefore measures 30 frames of movement.
        /// </summary>
        private static void Hold(KeyCode key, int frames)
        {
            InputState.SetKey(key, true);
            Frames(frames);
            InputState.SetKey(key, false);
        }

        /// <summary>Boots the start, then loads a sample scene built by <paramref name="build"/>.</summary>
        private static void Play(TempDir dir, Action build, params string[] more)
        {
            // Booting comes first, so the game's own scenes are registered before the samples; the
            // UI test expects the scene list to show the game's scenes first, then River and
            // Volcano.
            Host.Boot(dir.Path);
            Time.timeScale = 1;   // as the first scene's logo intro left it
            // Every registered name is backed by the same callback, so loading Volcano later
            // rebuilds the same scene and reruns the callback, which replaces the objects the
            // test's locals point to.
            Engine.RegisterScene("River", build);
            foreach (string name in more) Engine.RegisterScene(name, build);
            // Loading River is what runs the build callback, so the captured locals stay null
            // until this call returns.
            Engine.LoadScene("River");
        }

        /// <summary>
        /// Checks every camera-controller type in Cameras on the camera, and Assert.Single requires
        /// exactly one of them to be enabled; each camera switch therefore also proves that the
        /// previous controller was turned off.
        /// </summary>
        private static Behaviour Active(Camera camera) => Assert.Single(Cameras.Select(t => (Behaviour)camera.GetComponent(t)), b => b.enabled);

        [Fact]
        public void F1_CameraManagerKeysSwitchTheCamerasAndEachMovesTheCameraFromInput()
        {
            using var dir = new TempDir();
            Camera camera = null;
            PlayerBoatLite boat = null;
            PlanarReflection reflection = null;
            Play(dir, () =>
            {
                reflection = Water(2f);
                camera = SampleCamera(Vector3.zero, Quaternion.identity);
                boat = Boat<PlayerBoatLite>(new Vector3(0, 2, 20));
                boat.transform.rotation = Quaternion.Euler(0, 90, 0);
                boat.GetComponent<Rigidbody>().isKinematic = true;
                // The boat passed to Setup becomes the camera target, which the boat-following
                // cameras need; the second F1 test passes no boat and sees those cameras skipped.
                Setup(new Vector3(0, 30, -40), boat);
            });
            // One frame lets Setup activate its default camera, FlyCam, at the start position it
            // was given.
            Engine.Frame();
            Assert.IsType<FlyCam>(Active(camera));
            Assert.Equal(new Vector3(0, 30, -40), camera.transform.position);

            // Thirty frames of W move the fly camera 45 to 55 units forward along +z from its
            // start at z = -40.
            Hold(KeyCode.W, 30);
            Assert.InRange(camera.transform.position.z, -40 + 45, -40 + 55);
            // The Contact Point child stays at the water height given to Water(2f), directly below
            // the camera's z.
            Transform contact = camera.transform.Find("Contact Point");
            Assert.Equal(2f, contact.position.y, 3);
            Assert.Equal(camera.transform.position.z, contact.position.z, 3);
            Hold(KeyCode.UpArrow, 10);   // pitched down, W still keeps the camera's height
            Hold(KeyCode.W, 10);
            Assert.Equal(30f, camera.transform.position.y, 3);

            // F6 selects RTSCam, and the reflection's height sample moves to the camera's contact
            // point.
            TankOff.Tests.Frames.Press(KeyCode.F6);
            Assert.IsType<RTSCam>(Active(camera));
            Assert.Same(contact.gameObject, reflection.heightSampleTransform);
            float x = camera.transform.position.x;
            Hold(KeyCode.D, 60);
            // Sixty frames of D need only move the camera more than 0.05 along +x.
            Assert.True(camera.transform.position.x > x + 0.05f);

            TankOff.Tests.Frames.Press(KeyCode.F3);
            Assert.IsType<ThirdPersonCam>(Active(camera));
            Assert.Same(boat.gameObject, reflection.heightSampleTransform);
            // The boat sits at (0, 2, 20) and was turned 90° about y, so its forward is +x;
            // ThirdPersonCam is expected exactly 5 units behind it, at (-5, 2, 20).
            Assert.True(Vector3.Distance(boat.transform.position - boat.transform.forward * 5f, camera.transform.position) < 0.01f);

            // In the order Fly 0, Offset 1, ThirdPerson 2, SmoothThirdPerson 3, the right bracket
            // steps from ThirdPerson to the next camera, id 3.
            TankOff.Tests.Frames.Press(KeyCode.RightBracket);
            Assert.IsType<SmoothThirdPersonCam>(Active(camera));
            Assert.Equal(3, CameraManager.Instance.currentCameraId);
            Frames(120);
            // After 120 frames the smoothed camera has settled 7 behind and 3 above the kinematic
            // boat, at about (-7, 5, 20), within 0.5 horizontally and 0.1 in height.
            Vector3 behind = boat.transform.position - boat.transform.forward * 7f;
            Assert.True(Mathf.Abs(camera.transform.position.x - behind.x) < 0.5f && Mathf.Abs(camera.transform.position.z - behind.z) < 0.5f);
            Assert.Equal(boat.transform.position.y + 3f, camera.transform.position.y, 1);

            // The left bracket steps back one place in the cycle.
            TankOff.Tests.Frames.Press(KeyCode.LeftBracket);
            Assert.IsType<ThirdPersonCam>(Active(camera));
            TankOff.Tests.Frames.Press(KeyCode.F2);
            Assert.IsType<OffsetCam>(Active(camera));
            // OffsetCam is required to sit exactly at the boat's position.
            Assert.Equal(boat.transform.position, camera.transform.position);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void F1_WithoutABoatTheTargetCamerasAreSkippedAndTheCameraStaysInsideTheSceneBounds()
        {
            using var dir = new TempDir();
            Camera camera = null;
            Play(dir, () =>
            {
                camera = SampleCamera(Vector3.zero, Quaternion.identity);
                // No boat is passed, so Setup has no target for the cameras that follow one.
                Setup(new Vector3(0, 5, -10));
            });
            Engine.Frame();
            // Each of these key presses leaves FlyCam active, because with no target their cameras
            // are not selectable.
            foreach (KeyCode key in new[] { KeyCode.F2, KeyCode.F3, KeyCode.F4 }) TankOff.Tests.Frames.Press(key);
            Assert.IsType<FlyCam>(Active(camera));
            // With no target, the cycle keeps only the three cameras that need none, in cycle
            // order.
            Assert.Equal(new[] { typeof(FlyCam), typeof(OrbitCamera), typeof(RTSCam) }, CameraManager.Instance.GetCameraCycle());

            TankOff.Tests.Frames.Press(KeyCode.RightBracket);
            OrbitCamera orbit = Assert.IsType<OrbitCamera>(Active(camera));
            // Dragging with the left button from the screen centre (640, 360), 20 px to the right
            // on each of 20 frames, rotates the orbit camera.
            InputState.SetMouseButton(0, true);
            for (int i = 1; i <= 20; i++)
            {
                InputState.SetMousePosition(new Vector2(640 + 20 * i, 360));
                Engine.Frame();
            }
            InputState.SetMouseButton(0, false);
            Engine.Frame();
            // The camera keeps orbit.distance from the origin, and its yaw has turned past 10°.
            Assert.Equal(orbit.distance, camera.transform.position.magnitude, 3);
            Assert.True(camera.transform.eulerAngles.y > 10f);

            // From Orbit, the right bracket goes to RTS and then wraps round to Fly.
            TankOff.Tests.Frames.Press(KeyCode.RightBracket);
            Assert.IsType<RTSCam>(Active(camera));
            TankOff.Tests.Frames.Press(KeyCode.RightBracket);
            Assert.IsType<FlyCam>(Active(camera));
            // A fly camera placed at height 500 is pulled back to 100 on the next frame, the upper
            // bound of the scene.
            camera.transform.position = new Vector3(0, 500, 0);
            Engine.Frame();
            Assert.Equal(100f, camera.transform.position.y, 3);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void F2_TheRightMouseButtonPaintsWithTheActiveCursorWhereMouse3DPicksTheWorld()
        {
            using var dir = new TempDir();
            Camera camera = null;
            FluidCursorController controller = null;
            Play(dir, () =>
            {
                Ground();
                Water(1f);
                // From (0, 50, -50), pitched 45° down, the ray through the screen centre meets the
                // ground at the origin, which is what the Mouse3D check expects.
                camera = SampleCamera(new Vector3(0, 50, -50), Quaternion.Euler(45, 0, 0));
                controller = Cursors();
            });
            var rock = controller.rockCursor.GetComponent<RockEffectController>();
            Transform rockSphere = rock.sphere;
            ParticleSystem rockDust = rock.emitter;
            InputState.SetMousePosition(new Vector2(640, 360));
            Frames(3);
            // With the pointer at the centre, Mouse3D picks the origin, and the water cursor
            // hovers 15 above that point.
            Assert.True(Vector3.Distance(Vector3.zero, Mouse3D.position) < 0.05f);
            Assert.True(Vector3.Distance(new Vector3(0, 15, 0), controller.waterCursor.transform.position) < 0.05f);
            var water = controller.waterCursor.GetComponent<FluidModifierVolume>();
            // While no button is held, the water modifier stays disabled.
            Assert.False(water.enabled);

            InputState.SetMouseButton(1, true);
            InputState.SetMousePosition(new Vector2(640, 460));
            Frames(3);
            // The test casts its own ray through the same screen point to get the pick it expects
            // after the pointer moved 100 px up.
            Physics.Raycast(camera.ScreenPointToRay(new Vector3(640, 460, 0)), out RaycastHit hit);
            Assert.True(Vector3.Distance(hit.point, Mouse3D.position) < 0.05f);
            Assert.True(water.enabled);
            // While the right button is down, the water cursor runs with these fixed source, force
            // and flow values, and force and flow both point along (0, 1).
            Assert.Equal(10f, water.sourceSettings.strength);
            Assert.Equal(new Vector2(10, 10), water.sourceSettings.size);
            Assert.Equal(1f, water.sourceSettings.falloff);
            Assert.Equal(new Vector2(0, 1), water.forceSettings.direction);
            Assert.Equal(500f, water.forceSettings.strength);
            Assert.Equal(new Vector2(0, 1), water.flowSettings.direction);
            Assert.Equal(100f, water.flowSettings.strength);
            InputState.SetMouseButton(1, false);
            Engine.Frame();
            // One frame after the release, the modifier is off again.
            Assert.False(water.enabled);

            // Alpha3 switches to the rock cursor and deactivates the water cursor's object.
            TankOff.Tests.Frames.Press(KeyCode.Alpha3);
            Assert.False(controller.waterCursor.gameObject.activeSelf);
            // SetSize(25) is expected to reach the terrain modifier as a size of 25 by 25.
            controller.SetSize(25f);
            // The rotation is stored before painting so the next check can see that the sphere
            // spins while the button is held.
            Quaternion spin = rockSphere.rotation;
            InputState.SetMouseButton(1, true);
            Frames(5);
            var terrain = controller.rockCursor.GetComponent<TerrainModifier>();
            Assert.True(terrain.enabled);
            Assert.Equal(new Vector2(25, 25), terrain.settings.size);
            Assert.Equal(10f, terrain.settings.strength);
            Assert.True(rockDust.emission.enabled);
            Assert.NotEqual(spin, rockSphere.rotation);
            // The pointer has not moved since the raycast, so the rock cursor is expected 15 above
            // the same hit point.
            Assert.True(Vector3.Distance(hit.point + Vector3.up * 15f, controller.rockCursor.transform.position) < 0.05f);
            InputState.SetMouseButton(1, false);
            Engine.Frame();
            Assert.False(terrain.enabled);
            // On release, both the terrain modifier and the dust emission turn off.
            Assert.False(rockDust.emission.enabled);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void F3_TheBoatDrivesOnTheWaterWithItsEngineEffectsAndTheToolbarResetsIt()
        {
            using var dir = new TempDir();
            PlayerBoatLite lite = null;
            PlayerBoat full = null;
            FluidModifierVolume engineFlow = null;
            FoamModifier engineFoam = null;
            ParticleSystem wake = null;
            Button reset = null;
            Play(dir, () =>
            {
                Water(2f);
                SampleCamera(Vector3.zero, Quaternion.identity);
                lite = BoatLite(new Vector3(0, 2, 0));
                // An acceleration of 10 makes 120 frames of W carry the boat well past z = 10.
                lite.acceleration = 10f;
                full = Boat<PlayerBoat>(new Vector3(10, 2, 0));
                engineFlow = lite.GetComponentInChildren<FluidModifierVolume>();
                engineFoam = lite.GetComponentInChildren<FoamModifier>();
                wake = lite.GetComponentInChildren<ParticleSystem>();
                // Setup receives both boats, and Ui returns the sample UI, whose reset button is
                // kept for later.
                reset = Ui(Setup(new Vector3(0, 10, -20), lite, full)).ResetBoat;
            });
            Engine.Frame();
            // After one frame, only the first boat given to Setup is active, and it is the camera
            // target.
            Assert.True(lite.gameObject.activeSelf);
            Assert.False(full.gameObject.activeSelf);
            Assert.Same(lite.gameObject, CameraManager.Instance.target);

            Hold(KeyCode.W, 120);
            Assert.True(lite.transform.position.z > 10f);
            // The boat moves along +z and stays at the water height 2, checked to one decimal.
            Assert.Equal(2f, lite.transform.position.y, 1);
            Assert.True(engineFlow.enabled);
            // The engine flow pushes backward along (0, -1), from 2 units behind the boat on z.
            Assert.Equal(new Vector2(0, -1), engineFlow.flowSettings.direction);
            Assert.Equal(lite.transform.position.z - 2f, engineFlow.transform.position.z, 3);
            Assert.True(engineFoam.enabled && engineFoam.foamSettings.strength > 0f);
            Assert.True(wake.emission.rateOverTimeMultiplier > 0f);

            Hold(KeyCode.D, 60);
            Assert.True(lite.transform.eulerAngles.y > 5f);
            // The boat is tilted 30° about x before the reset, so the checks can show that the
            // reset levels it and zeroes its velocity.
            lite.transform.rotation = Quaternion.Euler(30, lite.transform.eulerAngles.y, 0);
            reset.onClick.Invoke();
            Assert.Equal(Vector3.zero, lite.GetComponent<Rigidbody>().linearVelocity);
            Assert.Equal(0f, lite.transform.eulerAngles.x, 3);
            Frames(90);
            // Ninety frames after the reset with no throttle held, the engine flow is off.
            Assert.False(engineFlow.enabled);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void F3_TheComputeBoatThrustsOnlyWhileSubmerged()
        {
            using var dir = new TempDir();
            PlayerBoat afloat = null, aloft = null;
            Play(dir, () =>
            {
                // The water height is 0, so the boat at the origin sits in the water.
                Water(0f);
                afloat = Boat<PlayerBoat>(Vector3.zero);
                // The second boat starts 10 above the water with gravity off, so it never gets
                // submerged.
                aloft = Boat<PlayerBoat>(new Vector3(20, 10, 0));
                afloat.linearAcceleration = aloft.linearAcceleration = 10f;
                aloft.GetComponent<Rigidbody>().useGravity = false;
            });
            // Both boats get the same 60 frames of W; only the submerged one moves past z = 2, and
            // the one in the air must stay exactly at z = 0.
            Hold(KeyCode.W, 60);
            Assert.True(afloat.transform.position.z > 2f);
            Assert.Equal(0f, aloft.transform.position.z);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void F3_SceneSetupFillsTheSampleUiWhoseControlsDriveTheApp()
        {
            using var dir = new TempDir();
            Camera camera = null;
            SceneSetup setup = null;
            SampleUi ui = null;
            Play(dir, () =>
            {
                camera = SampleCamera(Vector3.zero, Quaternion.identity);
                Boat<PlayerBoatLite>(new Vector3(0, 2, 20)).GetComponent<Rigidbody>().isKinematic = true;
                setup = Setup(new Vector3(0, 10, -20));
                ui = Ui(setup);
            }, "Volcano");
            // The UI references are read before any frame, and they are read again after the scene
            // change because the new scene builds its own UI.
            Dropdown scenes = ui.Scenes, modes = ui.Modes, cameras = ui.Cameras;
            AppController app = ui.App;
            AppController.InputDesc waterMode = ui.WaterMode, terrainMode = ui.TerrainMode;
            RectTransform tabs = ui.Tabs, desktopInfo = ui.DesktopInfo, webInfo = ui.WebInfo;
            Slider brush = ui.Brush;
            Text brushText = ui.BrushText;
            Tooltip tooltip = ui.Tooltip;
            Engine.Frame();
            // After one frame, the brush label reads 10, the closed tab panel sits at x = -300,
            // the desktop info is shown and the web info is hidden.
            Assert.Equal("10", brushText.text);
            Assert.Equal(new Vector2(-300, 0), tabs.anchoredPosition);
            Assert.True(desktopInfo.gameObject.activeSelf);
            Assert.False(webInfo.gameObject.activeSelf);
            // Post-processing is on for the camera, and a "URP Post Volume" object sits under the
            // setup.
            Assert.True(camera.GetUniversalAdditionalCameraData().renderPostProcessing);
            Assert.NotNull(setup.transform.Find("URP Post Volume"));

            Assert.Equal(Engine.SceneNames, scenes.options.Select(o => o.text));   // the game's scenes, then River and Volcano
            // The scene dropdown starts at River's index in Engine.SceneNames.
            Assert.Equal(Engine.SceneNames.ToList().IndexOf("River"), scenes.value);
            Assert.Equal(new[] { "Fly", "Offset", "ThirdPerson", "SmoothThirdPerson", "Orbit", "RTS" }, cameras.options.Select(o => o.text));
            // Index 5 is RTS in the list above; setting the value switches the controller at once,
            // with no frame in between.
            cameras.value = 5;
            Assert.True(camera.GetComponent<RTSCam>().enabled);
            Assert.False(camera.GetComponent<FlyCam>().enabled);

            Assert.Equal(new[] { "Water", "Terrain" }, modes.options.Select(o => o.text));
            Assert.Same(waterMode, app.inputMode);
            Assert.True(terrainMode.toolbarButton.interactable);
            // Alpha2 selects the Terrain mode and moves the mode dropdown to 1; the Water toolbar
            // button switches the mode back.
            TankOff.Tests.Frames.Press(KeyCode.Alpha2);
            Assert.Equal(1, modes.value);
            Assert.Same(terrainMode, app.inputMode);
            waterMode.toolbarButton.onClick.Invoke();
            Assert.Same(waterMode, app.inputMode);

            // A scroll of 10 raises the brush from 10 to 11.1, and the label shows it as the whole
            // number 11.
            InputState.Scroll(new Vector2(0, 10));
            Engine.Frame();
            Assert.Equal(11.1f, brush.value, 3);
            Assert.Equal("11", brushText.text);
            // OpenCloseUI slides the tab panel from -300 to 0.
            ui.Controller.OpenCloseUI();
            Assert.Equal(Vector2.zero, tabs.anchoredPosition);

            Assert.False(tooltip.tooltipElement.activeSelf);
            // With the pointer near the bottom-right corner at (1270, 10), the tooltip is expected
            // at (1180, 25), 90 to its left and 15 above it.
            InputState.SetMousePosition(new Vector2(1270, 10));
            tooltip.OnPointerEnter(new PointerEventData(EventSystem.current));
            Engine.Frame();
            Assert.Equal("Drive the boat", tooltip.tooltipElement.GetComponentInChildren<InputField>().text);
            Assert.Equal(new Vector3(1180, 25, 0), tooltip.tooltipElement.transform.position);
            tooltip.OnPointerExit(new PointerEventData(EventSystem.current));
            Assert.False(tooltip.tooltipElement.activeSelf);

            // Brush is made the active tab before the switch, and in the Volcano scene's rebuilt
            // UI the Brush tab is expected to be the last child.
            ui.Controller.SetActiveTab((RectTransform)tabs.Find("Brush"));
            int volcano = Engine.SceneNames.ToList().IndexOf("Volcano");
            // Setting the dropdown value starts the load, and one frame completes it.
            scenes.value = volcano;
            Engine.Frame();
            (scenes, tabs) = (ui.Scenes, ui.Tabs);   // the Volcano scene's
            Assert.Equal("Volcano", SceneManager.GetActiveScene().name);
            Assert.Equal(volcano, scenes.value);
            Assert.Equal("Brush", tabs.GetChild(tabs.childCount - 1).name);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void F3_TheSpawnerShootsBallsThatFallBackToTheirStartAndTheVolcanoRises()
        {
            using var dir = new TempDir();
            ObjectSpawner spawner = null;
            SpawnVolcano volcano = null;
            ErosionLayer erosion = null;
            FluidModifierVolume lava = null;
            ParticleSystem smoke = null;
            GrassSphereController grass = null;
            Play(dir, () =>
            {
                SampleCamera(new Vector3(0, 10, 0), Quaternion.identity);
                spawner = Spawner();
                volcano = Volcano(new Vector3(50, 0, 50));
                // A spawn speed of 0.5 makes the stamp rise slowly enough to be caught between 20
                // and 30 after about 20 frames.
                volcano.spawnSpeed = 0.5f;
                grass = GrassSphere();
            });
            // The erosion layer is found after the build, because the volcano adds its stamp to
            // it.
            erosion = UnityEngine.Object.FindObjectOfType<ErosionLayer>();
            lava = volcano.GetComponentInChildren<FluidModifierVolume>();
            smoke = volcano.GetComponentInChildren<ParticleSystem>();
            Frames(20);
            // Two SpawnObject calls in a row leave a single ball, so the second call is ignored.
            spawner.SpawnObject();
            spawner.SpawnObject();
            GameObject ball = Assert.Single(UnityEngine.Object.FindObjectsOfType<FallingObject>()).gameObject;
            Frames(5);
            // Five frames later, the ball has travelled more than 5 along +z.
            Assert.True(ball.transform.position.z > 5f);
            Frames(15);
            // After 15 more frames, another SpawnObject call is accepted, which gives two balls.
            spawner.SpawnObject();
            Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<FallingObject>().Length);
            // The stamp is still rising, and lava and smoke stay off until it reaches its full
            // height.
            Assert.InRange(erosion.stamps.Single().height, 20f, 30f);
            Assert.False(lava.enabled);
            Assert.False(smoke.gameObject.activeSelf);

            bool back = false;
            // A ball counts as back only when its z is exactly 0 and its height exactly 10; the
            // loop stops at 300 frames.
            for (int i = 0; i < 300 && !back; i++)
            {
                Engine.Frame();
                back = ball.transform.position.z == 0f && ball.transform.position.y == 10f;
            }
            Assert.True(back);

            // By now the stamp has its full height of 75, a size of 150 by 150 and the centre
            // passed to Volcano, and lava and smoke are on.
            ErosionLayer.TerrainStamp stamp = erosion.stamps.Single();
            Assert.Equal(75f, stamp.height);
            Assert.Equal(new Vector2(150, 150), stamp.size);
            Assert.Equal(new Vector3(50, 0, 50), stamp.center);
            Assert.True(lava.enabled);
            Assert.True(smoke.gameObject.activeSelf);
            Assert.Empty(Engine.Exceptions);
        }
    }
}
