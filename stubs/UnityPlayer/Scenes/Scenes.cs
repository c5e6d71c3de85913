// The start: the scenes in build order, and what each carries (no .unity files: each builder — one file per scene
// under Scenes/ — creates the scene's objects and sets the few references the scripts don't find themselves).
// Missing art is a blank placeholder: empty objects, a box collider for the ground.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Zalritor;
using Zalritor.QA;
using Zalritor.SOA.Events;
using Zalritor.UI;

namespace TankOff.UnityPlayer
{
    public static partial class Scenes
    {
        /// <summary>The maps of GameData's list, which its Awake fills (a map scene is named after its MapInfo).</summary>
        public static MapInfo[] MapList => GameData.DefaultMaps();

        /// <summary>The portal the build is made for, as that build's GameData asset holds it (settings.targetPublisher).</summary>
        public static Publisher TargetPublisher;

        public static void Register()
        {
            Engine.RegisterScene("Preload", Preload);
            Engine.RegisterScene("Lobby", Lobby);
            Engine.RegisterScene("Garage", Garage);
            foreach (MapInfo map in MapList)
                Engine.RegisterScene(map.name, () => Map(map));
            Engine.RegisterScene("Banned", Banned);
        }

        /// <summary>What every scene carries first: the settings (kept from the first scene on), the scene's match core
        /// (Game, one per scene) and the main camera.</summary>
        private static Camera Common()
        {
            if (GameData.s == null) Obj<GameData>("GameData").settings.targetPublisher = TargetPublisher;
            Obj<Game>("Game");
            var cam = Obj<Camera>("Main Camera");
            cam.tag = "MainCamera";
            cam.gameObject.AddComponent<AudioListener>();
            GameEventRaiser raiser = Obj<GameEventRaiser>("GameEventRaiser");
            foreach (string e in Assets.GameEvents)   // its event assets, as assigned in the inspector
                typeof(GameEventRaiser).GetField("on" + e, BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(raiser, Resources.Load<GameEvent>("TelsalinEvents/" + e));
            return cam;
        }

        /// <summary>The scene's UI relay the overlay page connects to (the lobby and garage bridges sit beside it).</summary>
        public static GameObject UiRelay()
        {
            var go = new GameObject("BrariviaUIBridge");
            go.AddComponent<WebGLPageTransport>();
            return go;
        }

        /// <summary>A new object named <paramref name="name"/> (under <paramref name="parent"/>) carrying <typeparamref name="T"/>.</summary>
        public static T Obj<T>(string name, Transform parent = null, Vector3 pos = default) where T : Component
        {
            GameObject go = Obj(name, parent, pos);
            return typeof(T) == typeof(Transform) ? (T)(Component)go.transform : go.AddComponent<T>();
        }

        public static GameObject Obj(string name, Transform parent = null, Vector3 pos = default)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            return go;
        }

        /// <summary>Puts the parts (objects or components) of a blank canvas inside their panel.</summary>
        public static void Nest(GameObject panel, params UnityEngine.Object[] parts)
        {
            foreach (UnityEngine.Object part in parts) (part is GameObject go ? go.transform : ((Component)part).transform).SetParent(panel.transform, false);
        }

        /// <summary>Ground: a flat box collider on the "Ground" layer, its top at y = 0.</summary>
        public static GameObject Ground(float size)
        {
            GameObject go = Obj("Ground", null, new Vector3(0, -0.5f, 0));
            go.layer = LayerMask.NameToLayer("Ground");
            go.AddComponent<BoxCollider>().size = new Vector3(size, 1, size);
            return go;
        }

        /// <summary>A blank look: a renderer with a plain material of its own (scripts tint it).</summary>
        public static MeshRenderer Look(string name, Transform parent)
        {
            MeshRenderer r = Obj<MeshRenderer>(name, parent);
            r.sharedMaterial = new Material((Shader)null) { name = name };
            return r;
        }

        static readonly Type[] BlankTypes = { typeof(GameObject), typeof(Transform), typeof(RectTransform), typeof(Text), typeof(InputField),
            typeof(Button), typeof(Image), typeof(RawImage), typeof(Slider), typeof(Dropdown), typeof(Scrollbar), typeof(ScrollRect), typeof(CanvasGroup) };

        /// <summary>The legacy canvas of a panel script, blank: each of its serialized UI references (panels, texts, buttons,
        /// input fields, images, sliders) still unset gets an empty child object named after the field, with that
        /// component (a button also gets its Image and a "Text" label). Prefab fields (named *Prefab) and the fields named in <paramref name="except"/> stay unset.</summary>
        public static T Blank<T>(T component, params string[] except) where T : Component
        {
            for (Type t = component.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = f.IsPublic ? !f.IsNotSerialized : f.IsDefined(typeof(SerializeField));
                    if (!serialized || f.IsDefined(typeof(HideInInspector)) || !BlankTypes.Contains(f.FieldType)
                        || f.Name.EndsWith("Prefab", StringComparison.OrdinalIgnoreCase) || except.Contains(f.Name)) continue;
                    if (f.GetValue(component) is UnityEngine.Object o && o) continue;
                    GameObject child = Obj(f.Name, component.transform);
                    if (f.FieldType == typeof(Button)) Obj<Text>("Text", child.AddComponent<Image>().transform);   // a button's look and label
                    f.SetValue(component, f.FieldType == typeof(GameObject) ? child
                        : f.FieldType == typeof(Transform) ? child.transform : (object)child.AddComponent(f.FieldType));
                }
            return component;
        }
    }
}
