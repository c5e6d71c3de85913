// The FluidFrenzy example: one sample scene as the package lays it out (its scene files are not in the repository),
// part by part — what each object carries and the references the scene sets. Build lays out the whole scene; the
// F1–F3 tests build theirs from the same parts.
using System;
using System.Collections.Generic;
using System.Reflection;
using FluidFrenzy;
using FluidFrenzy.Samples;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace TankOff.Examples
{
    public static class FluidFrenzyScene
    {
        /// <summary>The sample camera's controllers, in CameraManager's cycle.</summary>
        public static readonly Type[] Cameras = { typeof(FlyCam), typeof(OffsetCam), typeof(ThirdPersonCam), typeof(SmoothThirdPersonCam), typeof(OrbitCamera), typeof(RTSCam) };

        /// <summary>The sample UI's objects that the scene's other objects refer to.</summary>
        public sealed class SampleUi
        {
            public AppController App;
            public AppController.InputDesc WaterMode, TerrainMode;
            public Dropdown Scenes, Modes, Cameras;
            public UIController Controller;
            public RectTransform Tabs, DesktopInfo, WebInfo;
            public Slider Brush;
            public Text BrushText;
            public Tooltip Tooltip;
            public Button ResetBoat;
        }

        /// <summary>The whole scene: ground and lake, the camera, the two boats (SceneSetup keeps the one this player
        /// can run), the sample UI, the cursors, the spawner, the volcano and a grass sphere.</summary>
        public static void Build()
        {
            Ground();
            Water(2f);
            SampleCamera(Vector3.zero, Quaternion.identity);
            SampleUi ui = Ui(Setup(new Vector3(0, 30, -40), BoatLite(new Vector3(0, 2, 0)), Boat<PlayerBoat>(new Vector3(10, 2, 0))));
            ui.Brush.onValueChanged.AddListener(Cursors().SetSize);   // the brush slider sizes the cursors
            Spawner();
            Volcano(new Vector3(50, 0, 50));
            GrassSphere();
        }

        /// <summary>Sets a serialized field, as the scene file does.</summary>
        private static void Set(object target, string field, object value)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
                if (t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is FieldInfo f)
                {
                    f.SetValue(target, value);
                    return;
                }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        private static T Child<T>(Component parent, string name) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go.AddComponent<T>();
        }

        public static void Ground() => new GameObject("Ground") { transform = { position = new Vector3(0, -0.5f, 0) } }.AddComponent<BoxCollider>().size = new Vector3(400, 1, 400);

        /// <summary>A lake 10 m deep whose surface lies at <paramref name="surface"/>, and its reflecting surface.</summary>
        public static PlanarReflection Water(float surface)
        {
            var simulation = new GameObject("Fluid Simulation") { transform = { position = new Vector3(0, surface - 10f, 0) } }.AddComponent<FluidSimulation>();
            simulation.initialFluidHeight = 10f;
            return new GameObject("Water Surface").AddComponent<PlanarReflection>();
        }

        /// <summary>The sample camera: CameraManager and the six controllers, all off until SceneSetup picks one.</summary>
        public static Camera SampleCamera(Vector3 position, Quaternion rotation)
        {
            var go = new GameObject("Main Camera") { tag = "MainCamera" };
            go.transform.SetPositionAndRotation(position, rotation);
            var camera = go.AddComponent<Camera>();
            foreach (Type t in Cameras) ((Behaviour)go.AddComponent(t)).enabled = false;
            go.AddComponent<CameraManager>();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            return camera;
        }

        /// <summary>SceneSetup at the camera's start pose, with the scene's boats and its URP post volume.</summary>
        public static SceneSetup Setup(Vector3 pose, PlayerBoatLite lite = null, PlayerBoat full = null)
        {
            var go = new GameObject("SceneSetup");
            go.transform.position = pose;
            var setup = go.AddComponent<SceneSetup>();
            setup.urpPostVolume = Engine.CreatePrefab("URP Post Volume");
            Set(setup, "m_sceneBounds", new Bounds(Vector3.zero, new Vector3(400, 200, 400)));
            Set(setup, "m_playerBoatLite", lite);
            Set(setup, "m_playerBoat", full);
            return setup;
        }

        public static T Boat<T>(Vector3 at) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.position = at;
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>().size = new Vector3(2, 1, 4);
            return go.AddComponent<T>();
        }

        /// <summary>The boat without compute shaders, with its engine's flow, foam and wake.</summary>
        public static PlayerBoatLite BoatLite(Vector3 at)
        {
            PlayerBoatLite boat = Boat<PlayerBoatLite>(at);
            Set(boat, "m_engineFlow", Child<FluidModifierVolume>(boat, "Engine Flow"));
            Set(boat, "m_engineFoam", Child<FoamModifier>(boat, "Engine Foam"));
            Set(boat, "m_wakeParticleSystemLeft", Child<ParticleSystem>(boat, "Wake"));
            return boat;
        }

        /// <summary>The seven cursors (keys 1–5 pick water, lava, rock, grass, sand; the right button paints), water first.</summary>
        public static FluidCursorController Cursors()
        {
            var controller = new GameObject("Cursors").AddComponent<FluidCursorController>();
            foreach (string name in new[] { "water", "lava", "rock", "grass", "sand", "flow", "wave" })
            {
                var cursor = Child<FluidCursor>(controller, name);
                if (name == "rock" || name == "grass" || name == "sand") cursor.gameObject.AddComponent<TerrainModifier>();
                else cursor.gameObject.AddComponent<FluidModifierVolume>();
                cursor.gameObject.SetActive(name == "water");
                Set(controller, name + "Cursor", cursor);
            }
            var rock = controller.rockCursor.gameObject.AddComponent<RockEffectController>();
            rock.sphere = Child<Transform>(rock, "Sphere");
            rock.emitter = Child<ParticleSystem>(rock, "Dust");
            return controller;
        }

        /// <summary>The ball spawner, and the toolbar's "Spawn Ball" button that fires it.</summary>
        public static ObjectSpawner Spawner()
        {
            GameObject ball = Engine.CreatePrefab("Ball");
            ball.AddComponent<Rigidbody>();
            ball.AddComponent<SphereCollider>();
            ball.AddComponent<FallingObject>();
            var spawner = new GameObject("Spawner").AddComponent<ObjectSpawner>();
            Set(spawner, "m_ObjectPrefab", ball);
            new GameObject("Spawn Ball").AddComponent<Button>().onClick.AddListener(spawner.SpawnObject);
            return spawner;
        }

        /// <summary>The volcano that raises the terrain, then pours lava and smokes.</summary>
        public static SpawnVolcano Volcano(Vector3 at)
        {
            var volcano = new GameObject("Volcano") { transform = { position = at } }.AddComponent<SpawnVolcano>();
            Set(volcano, "volcano", new Texture2D());
            Set(volcano, "erosionSim", new GameObject("Terrain").AddComponent<ErosionLayer>());
            Set(volcano, "lavaSource", Child<FluidModifierVolume>(volcano, "Lava"));
            Set(volcano, "smoke", Child<ParticleSystem>(volcano, "Smoke"));
            return volcano;
        }

        public static GrassSphereController GrassSphere()
        {
            var grass = new GameObject("Grass Sphere").AddComponent<GrassSphereController>();
            grass.material = new Material((Shader)null);
            return grass;
        }

        /// <summary>The sample UI: the app's input modes with their toolbar buttons, SceneSetup's dropdowns and reset
        /// button, and the canvas with its tabs, info panels, brush slider and a tooltip.</summary>
        public static SampleUi Ui(SceneSetup setup)
        {
            var ui = new SampleUi { App = new GameObject("App").AddComponent<AppController>() };
            ui.WaterMode = new AppController.InputDesc { name = "Water", toolbarButton = new GameObject("Water Tool").AddComponent<Button>() };
            ui.TerrainMode = new AppController.InputDesc { name = "Terrain", toolbarButton = new GameObject("Terrain Tool").AddComponent<Button>() };
            ui.WaterMode.toolbarButton.interactable = ui.TerrainMode.toolbarButton.interactable = false;
            Set(setup, "m_appController", ui.App);
            Set(setup, "m_simulationInputs", new List<AppController.InputDesc> { ui.WaterMode, ui.TerrainMode });
            Set(setup, "m_sceneDropdown", ui.Scenes = new GameObject("Scenes").AddComponent<Dropdown>());
            Set(setup, "m_inputModeDropdown", ui.Modes = new GameObject("Modes").AddComponent<Dropdown>());
            Set(setup, "m_cameraDropdown", ui.Cameras = new GameObject("Cameras").AddComponent<Dropdown>());
            Set(setup, "m_toolbarResetBoatButton", ui.ResetBoat = new GameObject("Reset Boat").AddComponent<Button>());

            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            ui.Tabs = Child<RectTransform>(canvas.transform, "Tabs");
            ui.Tabs.sizeDelta = new Vector2(300, 600);
            foreach (string tab in new[] { "Brush", "Scenes", "Info" }) Child<RectTransform>(ui.Tabs, tab);
            ui.DesktopInfo = Child<RectTransform>(canvas.transform, "Info Desktop");
            ui.WebInfo = Child<RectTransform>(canvas.transform, "Info WebGL");
            ui.Brush = Child<Slider>(canvas.transform, "Brush Size");
            ui.Brush.maxValue = 100f;
            ui.Brush.value = 10f;
            ui.BrushText = Child<Text>(ui.Brush, "Value");
            var toText = ui.Brush.gameObject.AddComponent<SliderToText>();
            toText.slider = ui.Brush;
            toText.sliderText = ui.BrushText;
            ui.Brush.onValueChanged.AddListener(_ => toText.OnValueChanged());
            ui.Controller = canvas.AddComponent<UIController>();
            Set(ui.Controller, "m_TabContainer", ui.Tabs);
            Set(ui.Controller, "m_BrushSizeSlider", ui.Brush);
            Set(ui.Controller, "m_InfoTabDesktop", ui.DesktopInfo);
            Set(ui.Controller, "m_InfoTabWebGL", ui.WebInfo);

            ui.Tooltip = Child<Image>(canvas.transform, "Drive Button").gameObject.AddComponent<Tooltip>();
            ui.Tooltip.tooltipText = "Drive the boat";
            ui.Tooltip.tooltipElement = Child<RectTransform>(canvas.transform, "Tooltip").gameObject;
            ((RectTransform)ui.Tooltip.tooltipElement.transform).sizeDelta = new Vector2(200, 50);
            Child<InputField>(ui.Tooltip.tooltipElement.transform, "Text");
            return ui;
        }
    }
}
