// Stand-in for Unity's engine: the player loop. The host (stubs/UnityPlayer) and the tests drive it:
// boot, register scenes/resources/prefabs, load a scene, run frames. Scripts never see this namespace.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    internal sealed class SceneData
    {
        public string Name;
        public int BuildIndex;
    }

    public static partial class Engine
    {
        private static readonly List<GameObject> s_Objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
        private static readonly List<(string Name, Action Build)> s_Scenes = new List<(string, Action)>();
        private static readonly List<(Object Target, double Due)> s_DestroyQueue = new List<(Object, double)>();
        private static readonly List<Exception> s_Exceptions = new List<Exception>();
        private static readonly SceneData s_DontDestroyScene = new SceneData { Name = "DontDestroyOnLoad", BuildIndex = -1 };
        private static SceneData s_ActiveScene = new SceneData { Name = "", BuildIndex = -1 };
        private static SceneData s_BuildingScene;
        private static (int Index, string Name)? s_PendingScene;
        private static int s_DeferDepth;
        private static List<Component> s_Deferred = new List<Component>();
        private static Assembly[] s_GameAssemblies = Array.Empty<Assembly>();
        private static bool s_InFrame;

        /// <summary>Exceptions scripts threw inside engine callbacks (logged, as Unity does, and kept for tests).</summary>
        public static IReadOnlyList<Exception> Exceptions => s_Exceptions;
        public static bool QuitRequested { get; private set; }
        public static IReadOnlyList<string> OpenedUrls => Application.s_OpenedUrls;
        internal static SceneData ActiveScene => s_ActiveScene;
        internal static int SceneCount => s_Scenes.Count;

        // ================= host API =================

        /// <summary>Points the player at the game assemblies and its folders (PlayerPrefs live under persistentDataPath).</summary>
        public static void Boot(Assembly[] gameAssemblies, string persistentDataPath, string streamingAssetsPath = null)
        {
            s_GameAssemblies = gameAssemblies;
            PlayerPrefs.s_FilePath = Path.Combine(persistentDataPath, "PlayerPrefs.json");
            PlayerPrefs.Reload();
            if (streamingAssetsPath != null) Application.streamingAssetsPath = streamingAssetsPath;
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of one load type.</summary>
        public static void RunBootstraps(RuntimeInitializeLoadType loadType)
        {
            // Bootstraps run assembly by assembly and, within an assembly, in ordinal order of the
            // type's full name. Only parameterless methods are run. Unity promises no order
            // between such methods.
            foreach (Assembly asm in s_GameAssemblies)
                foreach (Type t in asm.GetTypes().OrderBy(t => t.FullName, StringComparer.Ordinal))
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr != null && attr.loadType == loadType && m.GetParameters().Length == 0)
                            Messages.Run(null, m, null);
                    }
        }

        /// <summary>Registers a scene in build order; its builder creates the scene's objects.</summary>
        public static void RegisterScene(string name, Action build) => s_Scenes.Add((name, build));

        public static IReadOnlyList<string> SceneNames => s_Scenes.Select(s => s.Name).ToList();

        public static void RegisterResource(string path, Object asset) => Resources.s_Assets[Resources.Normalize(path)] = asset;

        /// <summary>A prefab: an asset GameObject outside every scene; its scripts never run, its clones do.</summary>
        public static GameObject CreatePrefab(string name)
        {
            GameObject go = null;
            Deferred(() => { go = new GameObject(name); go.m_IsAsset = true; go.m_Scene = null; });
            return go;
        }

        /// <summary>Loads a scene now (the host's first load; scripts' LoadScene waits for the end of the frame).</summary>
        public static void LoadScene(string name) => LoadSceneNow(SceneIndex(name), name);

        /// <summary>Runs one frame: fixed steps, Start, Update, coroutines, Invoke, LateUpdate, end of frame, destroys, scene loads.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            if (s_InFrame) return;
            s_InFrame = true;
            try
            {
                Time.frameCount++;
                Time.s_UnscaledDeltaTime = deltaTime;
                Time.s_DeltaTime = deltaTime * Time.timeScale;
                Time.s_UnscaledTime += deltaTime;
                Time.s_Realtime += deltaTime;
                Time.s_Time += Time.s_DeltaTime;
                BeginFrameInput();
                Networking.WebRequests.Poll();

                // Unlike Unity, neither deltaTime nor the number of fixed steps is capped by
                // Time.maximumDeltaTime. A 1 s frame at a 0.02 s fixed step with timeScale 1 runs
                // all 50 fixed steps here.
                while (Time.timeScale > 0 && Time.fixedDeltaTime > 0 && Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-6)
                {
                    Time.s_FixedTime += Time.fixedDeltaTime;
                    Time.s_InFixedStep = true;
                    try
                    {
                        StartPending();
                        Dispatch("FixedUpdate");
                        SimulatePhysics(Time.fixedDeltaTime);
                        Coroutines.Resume(Coroutines.Phase.FixedUpdate);
                    }
                    finally { Time.s_InFixedStep = false; }
                }

                StartPending();
                PlayerLoopUpdate();
                Dispatch("Update");
                UpdateNavMeshAgents();
                Invokes.Run();
                Coroutines.Resume(Coroutines.Phase.Update);
                UnitySynchronizationContext.ExecuteTasks();
                StartPending();
                Dispatch("LateUpdate");
                RenderFrame();
                Coroutines.Resume(Coroutines.Phase.EndOfFrame);
                // Delayed destroys take effect only here, after rendering and the end-of-frame
                // coroutines, whereas Unity completes them before rendering.
                ProcessDestroyQueue();
                if (s_PendingScene is var (index, name))
                {
                    s_PendingScene = null;
                    LoadSceneNow(index, name);
                }
                PlayerPrefs.Flush();
            }
            finally { s_InFrame = false; }
        }

        /// <summary>Runs frames at a fixed step until Application.Quit, or for the given simulated seconds (paced in real time when asked).</summary>
        public static void Run(double seconds, float deltaTime = 1f / 60f, bool realTime = true)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            double simulated = 0;
            while (!QuitRequested && (seconds <= 0 || simulated < seconds - 1e-9))
            {
                Frame(deltaTime);
                simulated += deltaTime;
                if (realTime)
                {
                    double ahead = simulated - clock.Elapsed.TotalSeconds;
                    if (ahead > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(ahead));
                }
            }
            PlayerPrefs.Flush();
        }

        /// <summary>Destroys every object and forgets scenes, resources, time and posted work: a fresh player (on the calling thread) for the next test.</summary>
        public static void Reset()
        {
            foreach (GameObject go in s_Objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            s_Objects.Clear();
            s_Behaviours.Clear();
            s_Scenes.Clear();
            s_DestroyQueue.Clear();
            s_Exceptions.Clear();
            s_Deferred.Clear();
            s_DeferDepth = 0;
            s_PendingScene = null;
            s_BuildingScene = null;
            s_ActiveScene = new SceneData { Name = "", BuildIndex = -1 };
            Resources.s_Assets.Clear();
            Application.s_OpenedUrls.Clear();
            Application.productName = "TankOff";
            Application.platform = RuntimePlatform.LinuxPlayer;
            ResetAudio();
            Coroutines.Clear();
            Invokes.Clear();
            UnitySynchronizationContext.InitializeSynchronizationContext();
            SceneManager.ClearHandlers();
            QuitRequested = false;
            Time.s_Time = Time.s_FixedTime = Time.s_UnscaledTime = Time.s_Realtime = 0;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            ResetInput();
            ResetPhysics();
            ResetRendering();
            PlayerPrefs.Reload();
        }

        // ================= internals =================

        internal static void ReportException(Exception ex)
        {
            s_Exceptions.Add(ex);
            Debug.LogException(ex);
        }

        internal static void RequestQuit()
        {
            if (QuitRequested) return;
            QuitRequested = true;
            // Only OnApplicationQuit is sent here. It goes to every awake script that has not been
            // destroyed, including scripts on inactive objects. Unity follows it with OnDisable
            // and OnDestroy as the player shuts down, but this call sends neither.
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (mb.m_Awoken && !mb.m_Destroyed) Messages.Call(mb, "OnApplicationQuit");
            PlayerPrefs.Flush();
        }

        internal static int SceneIndex(string name) => s_Scenes.FindIndex(s => s.Name == name);

        internal static void RequestSceneLoad(int index, string name)
        {
            if (index < 0 || index >= s_Scenes.Count)
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            // Outside a frame the scene loads at once, before the caller's next statement, whereas
            // Unity always waits for the next frame. Inside a frame only the latest request is
            // kept, and it is loaded at the end of the frame.
            if (s_InFrame) s_PendingScene = (index, s_Scenes[index].Name);
            else LoadSceneNow(index, s_Scenes[index].Name);
        }

        private static void LoadSceneNow(int index, string name)
        {
            if (index < 0) throw new ArgumentException("Scene '" + name + "' is not registered.");
            foreach (GameObject go in s_Objects.ToArray())
                if (!go.m_IsAsset && go.transform.parent == null && go.m_Scene != s_DontDestroyScene) DestroyNow(go);
            s_DestroyQueue.RemoveAll(d => !d.Target);
            Scene previous = new Scene(s_ActiveScene);
            var scene = new SceneData { Name = s_Scenes[index].Name, BuildIndex = index };
            s_BuildingScene = s_ActiveScene = scene;   // as in Unity, the scene's objects awake with it active
            try { Deferred(s_Scenes[index].Build); }
            finally { s_BuildingScene = null; }
            SceneManager.RaiseActiveSceneChanged(previous, new Scene(scene));
            SceneManager.RaiseSceneLoaded(new Scene(scene), LoadSceneMode.Single);
        }

        /// <summary>Runs <paramref name="build"/> with Awake/OnEnable held back, then calls them for what it created, in order
        /// (how a scene or a prefab clone comes to life in Unity: all objects exist before the first Awake).</summary>
        internal static void Deferred(Action build)
        {
            s_DeferDepth++;
            try { build(); }
            finally { s_DeferDepth--; }
            if (s_DeferDepth > 0) return;
            List<Component> pending = s_Deferred;
            s_Deferred = new List<Component>();
            foreach (Component c in pending)
                if (c is MonoBehaviour mb && !mb.m_Destroyed && mb.gameObject.activeInHierarchy) Activate(mb);
        }

        internal static void OnGameObjectCreated(GameObject go)
        {
            go.m_Scene = s_BuildingScene ?? s_ActiveScene;
            s_Objects.Add(go);
        }

        internal static void MarkDontDestroyOnLoad(GameObject root)
        {
            foreach (GameObject go in root.SelfAndDescendants(true)) go.m_Scene = s_DontDestroyScene;
        }

        internal static IEnumerable<GameObject> RootObjects()
            => s_Objects.Where(g => !g.m_IsAsset && !g.m_Destroyed && g.transform.parent == null).ToList();

        internal static int RootIndex(Transform t) => RootObjects().Where(g => g.m_Scene == t.gameObject.m_Scene).ToList().IndexOf(t.gameObject);

        /// <summary>Counts the changes that can make a collider come or go for the physics queries (components added or
        /// destroyed, objects switched on or off or re-parented, colliders and bodies switched).</summary>
        internal static long s_Structure;

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            foreach (GameObject root in RootObjects())
                foreach (GameObject go in root.SelfAndDescendants(includeInactive))
                {
                    if (type.IsInstanceOfType(go)) yield return go;
                    foreach (Component c in go.m_Components.ToArray())
                        if (!c.m_Destroyed && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.m_Enabled)) yield return c;
                }
        }

        internal static Component AttachComponent(GameObject go, Type type, bool asScript = true)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
                throw new ArgumentException("Cannot add component of type " + type.Name);
            if (asScript)
            {
                if (type.IsDefined(typeof(DisallowMultipleComponent), true) && go.GetComponent(type) != null) return null;
                foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
                    if (req.m_Type0 != null && go.GetComponent(req.m_Type0) == null) go.AddComponent(req.m_Type0);
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            s_Structure++;
            if (asScript) Serializer.FillDefaults(c);
            if (c is MonoBehaviour mb)
            {
                int order = OrderOf(type);
                // Scripts with equal execution order keep the order they were added in, which
                // Unity leaves undefined. For example, with orders -10, 0, 0, 5 a new order-0
                // script goes to index 3, before the 5.
                int at = s_Behaviours.FindLastIndex(b => OrderOf(b.GetType()) <= order) + 1;
                s_Behaviours.Insert(at, mb);
                if (s_DeferDepth > 0) s_Deferred.Add(mb);
                else if (go.activeInHierarchy) Activate(mb);
            }
            return c;
        }

        internal static Transform ReplaceTransform(GameObject go, Type transformType)
        {
            Transform old = go.transform;
            var t = (Transform)Activator.CreateInstance(transformType, true);
            t.m_GameObject = go;
            go.m_Components[go.m_Components.IndexOf(old)] = t;
            go.ReplaceTransform(t);
            Transform parent = old.parent;
            foreach (Transform child in old.m_Children.ToArray()) child.SetParent(t, false);
            old.DetachFromParent();
            if (parent != null) t.SetParent(parent, false);
            t.localPosition = old.localPosition;
            t.localRotation = old.localRotation;
            t.localScale = old.localScale;
            old.m_Destroyed = true;
            return t;
        }

        private static int OrderOf(Type t)
        {
            if (!s_Order.TryGetValue(t, out int order))
                s_Order[t] = order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        /// <summary>Awake (once), then OnEnable if enabled.</summary>
        private static void Activate(MonoBehaviour mb)
        {
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Messages.Call(mb, "Awake");
            }
            if (mb.m_Enabled && !mb.m_OnEnableCalled && !mb.m_Destroyed && mb.gameObject.activeInHierarchy)
            {
                mb.m_OnEnableCalled = true;
                Messages.Call(mb, "OnEnable");
            }
        }

        private static void Deactivate(MonoBehaviour mb)
        {
            if (!mb.m_OnEnableCalled) return;
            mb.m_OnEnableCalled = false;
            Messages.Call(mb, "OnDisable");
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || !mb.gameObject.activeInHierarchy || s_DeferDepth > 0 && !mb.m_Awoken) return;
            if (mb.m_Enabled) Activate(mb);
            else Deactivate(mb);
        }

        internal static void OnHierarchyActiveChanged(GameObject go, bool active)
        {
            List<MonoBehaviour> scripts = go.SelfAndDescendants(true).SelectMany(g => g.m_Components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour mb in scripts)
            {
                if (mb.m_Destroyed) continue;
                if (active)
                {
                    if (s_DeferDepth > 0) { if (!s_Deferred.Contains(mb)) s_Deferred.Add(mb); }
                    else if (mb.gameObject.activeInHierarchy) Activate(mb);
                }
                else
                {
                    Deactivate(mb);
                    Coroutines.StopAll(mb);
                }
            }
        }

        internal static void OnParentChanged(Transform t)
        {
            Transform parent = t.parent;
            if (parent == null) return;
            GameObject p = parent.gameObject;
            foreach (GameObject go in t.gameObject.SelfAndDescendants(true))
            {
                go.m_IsAsset = p.m_IsAsset;
                go.m_Scene = p.m_Scene;
            }
        }

        private static void StartPending()
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (mb.m_Started || !mb.m_Awoken || mb.m_Destroyed || !mb.isActiveAndEnabled) continue;
                mb.m_Started = true;
                Messages.Call(mb, "Start");
            }
        }

        private static void Dispatch(string message)
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (!mb.m_Started || mb.m_Destroyed || !mb.isActiveAndEnabled) continue;
                Messages.Call(mb, message);
            }
        }

        // ---- Destroy ----
        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (!s_DestroyQueue.Any(d => ReferenceEquals(d.Target, obj)))
                s_DestroyQueue.Add((obj, Time.s_Time + Math.Max(0, delay)));
        }

        private static void ProcessDestroyQueue()
        {
            var due = s_DestroyQueue.Where(d => d.Due <= Time.s_Time + 1e-6).ToList();
            s_DestroyQueue.RemoveAll(d => d.Due <= Time.s_Time + 1e-6);
            foreach (var d in due) if (d.Target) DestroyNow(d.Target);
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    List<GameObject> all = go.SelfAndDescendants(true).ToList();
                    bool wasActive = go.activeInHierarchy;
                    foreach (GameObject g in all)
                        foreach (MonoBehaviour mb in g.m_Components.OfType<MonoBehaviour>().ToList())
                            if (wasActive) Deactivate(mb);
                    foreach (GameObject g in all)
                        foreach (Component c in g.m_Components.ToList())
                            DestroyComponent(c);
                    go.transform.DetachFromParent();
                    foreach (GameObject g in all)
                    {
                        g.m_Destroyed = true;
                        s_Objects.Remove(g);
                    }
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour m) Deactivate(m);
                    DestroyComponent(c);
                    c.gameObject.m_Components.Remove(c);
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.m_Awoken) Messages.Call(mb, "OnDestroy");
                Coroutines.StopAll(mb);
                Invokes.Cancel(mb, null);
                s_Behaviours.Remove(mb);
            }
            c.m_Destroyed = true;
            s_Structure++;
        }

        static partial void SimulatePhysics(float fixedDeltaTime);
        static partial void BeginFrameInput();
        static partial void ResetInput();
        static partial void ResetPhysics();
        static partial void PlayerLoopUpdate();
        static partial void UpdateNavMeshAgents();
        static partial void RenderFrame();
        static partial void ResetRendering();
    }
}
