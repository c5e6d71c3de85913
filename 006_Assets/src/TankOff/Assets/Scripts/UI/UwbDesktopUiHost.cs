/*
 * Runs the desktop React UI as a full-screen browser overlay. A bootstrap creates one persistent
 * host. Its startup coroutine waits for the WebGLPageTransport relay port, starts a loopback HTTP
 * server over the StreamingAssets UI folder, and builds a UWB browser canvas pointed at that
 * server with the relay address in the query string. Every frame, Update watches engine health and
 * rebuilds the canvas after a disconnect, retargets the page when the relay changes, reapplies
 * scene visibility and applies debounced resizes. _restarting pauses this work during a rebuild,
 * and the static server lives until the host is destroyed.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Zalritor.Core.Math;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VoltstroStudios.UnityWebBrowser;
using VoltstroStudios.UnityWebBrowser.Communication;
using VoltstroStudios.UnityWebBrowser.Core;
using VoltstroStudios.UnityWebBrowser.Core.Engines;
using VoltstroStudios.UnityWebBrowser.Input;
using VoltstroStudios.UnityWebBrowser.Shared;
using Resolution = VoltstroStudios.UnityWebBrowser.Shared.Resolution;

namespace Zalritor.UI
{
    /// <summary>
    /// Desktop overlay: UWB + CEF rendering the React UI bundle from
    /// StreamingAssets, connected to the <see cref="WebGLPageTransport"/> relay.
    ///
    /// Enabled in standalone builds unless UWB_DESKTOP_UI_DISABLE=1; the Editor
    /// opts in via Telsalin ▸ QA ▸ Desktop React UI.
    ///
    /// <list type="bullet">
    /// <item>Scene suppression: the overlay canvas is hidden in scenes where
    /// <see cref="ReactUiSystem.IsOverlaySuppressed"/> says so.</item>
    /// <item>Aspect-ratio lock: the browser internal resolution mirrors the
    /// game-window aspect ratio (<see cref="Zalritor.Core.Math.UwbBrowserResolutionPolicy"/>).</item>
    /// <item>Crash-reaping: a CEF engine disconnect rebuilds the browser with a
    /// bounded restart budget and a grace period for the initial engine start-up.</item>
    /// </list>
    /// </summary>
    public sealed class UwbDesktopUiHost : MonoBehaviour
    {
        // One host instance per Unity process (survives scene loads).
        private static UwbDesktopUiHost s_instance;

        /// <summary>
        /// Match UI (results / rematch votes): re-applies the overlay visibility
        /// for the active scene.
        /// </summary>
        public static void ShowMatchUi()
        {
            RefreshOverlayVisibility();
        }

        public static void RefreshOverlayVisibility()
        {
            // When the overlay is turned off by settings, Bootstrap creates no host, so there is
            // nothing to show or hide.
            if (s_instance == null)
            {
                return;
            }
            s_instance.ApplySceneSuppression(SceneManager.GetActiveScene().name);
        }

        // ----- constants -----
        private const string LogTag = "[UWB-DESKTOP]";
        /// <summary>
        /// Start of the static server's port window; with PortRange 16 it tries 8734 through 8749
        /// and keeps the first port that binds.
        /// </summary>
        private const int PreferredHttpPort = 8734;
        // Fixed port window for the loopback static server.
        private const int PortRange = 16;
        /// <summary>
        /// Real-time seconds that Run waits for the relay port before giving up until the next
        /// scene load.
        /// </summary>
        private const float RelayWaitTimeoutSec = 20f;
        private const int EngineStartupTimeoutMs = 30000;
        /// <summary>
        /// Debounce for window resizes: a new size goes to the browser only once this long has
        /// passed since the size first differed.
        /// </summary>
        private const float ResizeSettleSec = 0.35f;
        private const int MinBrowserSide = 320; // "native" threshold for the log only
        // Crash-reaping. Grace covers cold CEF engine start-up; the restart budget
        // is bounded and resets after a quiet window.
        private const float EngineHealthCheckSec = 2.5f;
        /// <summary>
        /// A browser that has never connected is not restarted until this many seconds after
        /// BuildBrowser stamped _engineStartedAt.
        /// </summary>
        private const float FirstConnectGraceSec = 30f;
        /// <summary>
        /// At most three restarts per 120-second window; a new window opens on the first disconnect
        /// seen more than 120 s after the current one opened.
        /// </summary>
        private const int MaxRestartsPerWindow = 3;
        private const float RestartWindowSec = 120f;
        // TCP comm layer: a loopback port PAIR chosen by probing, starting at
        // 5555 and stepping by 2 (last pair 5585/5586).
        private const int TcpPreferredInPort = 5555;
        private const int TcpPortPairRange = 16;

        // ----- state -----
        private WebBrowserUIBasic _browserUi;
        /// <summary>
        /// Root of the overlay; visibility is toggled on this object, and destroying it tears down
        /// the browser beneath it.
        /// </summary>
        private GameObject _canvasGo;
        private DesktopUiStaticServer _staticServer;
        /// <summary>
        /// Last URL given to the browser, reused by RestartBrowser to rebuild after an engine
        /// disconnect.
        /// </summary>
        private string _browserUrl;
        private int? _browserRelayPort; // relay port we are bound/reconnecting to
        private WebGLPageTransport _browserTransport; // transport that owns _browserRelayPort
        /// <summary>
        /// Resolution last given to the browser; ApplyPendingResize compares the target size
        /// against these values.
        /// </summary>
        private int _lastWidth;
        private int _lastHeight;
        /// <summary>
        /// Size cap read from the environment once in Run and passed to every resolution
        /// computation.
        /// </summary>
        private int _maxBrowserWidth;
        private int _maxBrowserHeight;
        /// <summary>
        /// Negative means no resize is pending; otherwise it holds the real time at which the
        /// pending size is applied.
        /// </summary>
        private float _resizeSettleAt = -1f;

        // Startup gating: armed once, retried on the next scene load when the
        // relay wasn't up yet.
        private readonly Zalritor.Core.Math.UwbDesktopUiStartupGate _startup = new Zalritor.Core.Math.UwbDesktopUiStartupGate();

        // Crash-reaping state.
        private float _nextHealthCheckAt;
        /// <summary>
        /// Stays -1 until the first BuildBrowser; the grace check ignores negative values.
        /// </summary>
        private float _engineStartedAt = -1f;
        /// <summary>
        /// Zero means no restart window has been opened yet.
        /// </summary>
        private float _restartWindowStart;
        private int _restartCount;
        /// <summary>
        /// True from the start of RestartBrowser until its rebuild finishes; the health, relay and
        /// resize steps all return early meanwhile.
        /// </summary>
        private bool _restarting;
        /// <summary>
        /// Set by the first health check that finds the client connected; each rebuild resets it,
        /// so every new engine gets the startup grace.
        /// </summary>
        private bool _everConnected;

        private void Awake()
        {
            // Runs when Bootstrap adds the component, so the static visibility calls reach this
            // host from then on.
            s_instance = this;
        }

        // ----- bootstrap -----
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Builds run the overlay unless disabled; editor users opt in via the
            // EditorPrefs menu (Telsalin ▸ QA ▸ Desktop React UI).
            if (Application.isEditor
                ? !Zalritor.UI.ReactUiSystem.DesktopUiEnabledInEditor
                : (!Zalritor.UI.ReactUiSystem.EnabledInBuilds
                    || Environment.GetEnvironmentVariable("UWB_DESKTOP_UI_DISABLE") == "1"))
            {
                if (Application.isEditor)
                {
                    Debug.Log(LogTag + " disabled in this Editor — re-enable via "
                        + "Telsalin ▸ QA ▸ Desktop React UI in Play Mode (or clear UWB_DESKTOP_UI_DISABLE).");
                }
                return;
            }
            // Keeps Update and the coroutines running while the game window is unfocused, so relay
            // and health polling continue.
            Application.runInBackground = true;

            // The host object survives scene loads. This lets OnActiveSceneChanged retry startup
            // and keeps the browser across scenes.
            var go = new GameObject("UwbDesktopUiHost");
            DontDestroyOnLoad(go);
            go.AddComponent<UwbDesktopUiHost>();
        }

        private void Start()
        {
            // Startup is first attempted here and again on each active-scene change.
            TryStartup();
        }

        private void TryStartup()
        {
            // The gate decides whether a run may begin; Run reports its outcome back with
            // MarkStarted, MarkRetryable or MarkFatal.
            if (!_startup.TryArm())
            {
                return;
            }
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            // Uses real time, so a paused timeScale does not stretch the 20-second wait.
            float deadline = Time.realtimeSinceStartup + RelayWaitTimeoutSec;
            // Poll each frame until the relay is bound or the deadline passes.
            while (Time.realtimeSinceStartup < deadline
                && !(WebGLPageTransport.s != null && WebGLPageTransport.s.RelayPort.HasValue))
            {
                yield return null;
            }

            int? relay = WebGLPageTransport.s != null ? WebGLPageTransport.s.RelayPort : null;
            if (!relay.HasValue)
            {
                string why = WebGLPageTransport.s == null
                    ? "no WebGLPageTransport in the loaded scenes (BrariviaUIBridge missing?)"
                    : "WebGLPageTransport present but EditorUiWsRelay never bound a port (relay port range exhausted?)";
                Debug.LogWarning(LogTag + " relay unavailable after " + RelayWaitTimeoutSec + "s — " + why + ". "
                    + "Desktop React UI is idle; it will retry on the next scene load.");
                _startup.MarkRetryable();
                yield break;
            }

            // Unlike a missing relay, a missing bundle folder is marked fatal.
            string uiDir = Path.Combine(Application.streamingAssetsPath, "TankOffDesktopUi");
            if (!Directory.Exists(uiDir))
            {
                Debug.LogError(LogTag + " missing StreamingAssets desktop UI folder: " + uiDir);
                _startup.MarkFatal();
                yield break;
            }

            // One static server per host instance for the whole session; it
            // outlives any browser rebuild.
            if (_staticServer == null)
            {
                _staticServer = DesktopUiStaticServer.Start(uiDir, PreferredHttpPort, PortRange);
            }
            // Null here means every port in the window was taken. A later run passes the null
            // check above and tries the whole window again.
            if (_staticServer == null)
            {
                Debug.LogError(LogTag + " failed to bind a loopback HTTP port for the desktop UI "
                    + "in [" + PreferredHttpPort + ".." + (PreferredHttpPort + PortRange - 1) + "]; "
                    + "will retry on the next scene load.");
                _startup.MarkRetryable();
                yield break;
            }

            // The relay port and transport are recorded so SyncBrowserRelay can tell when the page
            // must be retargeted.
            string url = BuildBrowserUrl(_staticServer.BaseUrl, relay.Value);
            _browserUrl = url;
            _browserRelayPort = relay.Value;
            _browserTransport = WebGLPageTransport.s;

            (int maxW, int maxH) = UwbBrowserResolutionPolicy.ReadMaxFromEnvironment(Environment.GetEnvironmentVariable);
            // Stored before BuildBrowser because ApplyInternalResolution uses the cap for the
            // initial resolution.
            _maxBrowserWidth = maxW;
            _maxBrowserHeight = maxH;
            BuildBrowser(url);

            // BuildBrowser leaves _browserUi null only when the CEF engine configuration could not
            // be loaded.
            if (_browserUi == null)
            {
                Debug.LogWarning(LogTag + " browser construction failed; desktop React UI disabled.");
                _startup.MarkFatal();
                yield break;
            }

            _startup.MarkStarted();
            // Example: a 0x0 cap is below 320 on both sides and logs as native, while 1920x1080
            // logs as 1920x1080.
            string capLabel = (_maxBrowserWidth < MinBrowserSide && _maxBrowserHeight < MinBrowserSide)
                ? "native" : (_maxBrowserWidth + "x" + _maxBrowserHeight);
            Debug.Log(LogTag + " started UWB desktop UI url=" + url + " osrCap=" + capLabel + " browser=" + _lastWidth + "x" + _lastHeight);
        }

        private static string BuildBrowserUrl(string loopbackBase, int relayPort)
        {
            string httpBase = loopbackBase.TrimEnd('/');
            string url = httpBase
                + "?ws=" + Uri.EscapeDataString("ws://127.0.0.1:" + relayPort);

            // UWB_UI_SERVER_BASE overrides the UI base; in the Editor it
            // defaults to the static server's /ui path.
            string uiServerBase = Environment.GetEnvironmentVariable("UWB_UI_SERVER_BASE");
            if (Application.isEditor && string.IsNullOrEmpty(uiServerBase))
            {
                uiServerBase = httpBase + "/ui";
            }
            if (!string.IsNullOrEmpty(uiServerBase))
            {
                url += "&uiBase=" + Uri.EscapeDataString(uiServerBase.Trim());
            }

            return url;
        }

        private void BuildBrowser(string url)
        {
            // Loaded from a Resources folder by asset name; without it no canvas is created and
            // Run marks startup fatal.
            Engine engine = Resources.Load<Engine>("Cef Engine Configuration");
            if (engine == null)
            {
                Debug.LogError(LogTag + " could not load UWB CEF engine configuration.");
                return;
            }

            var canvasGo = new GameObject("UwbDesktopUiCanvas");
            _canvasGo = canvasGo;
            // Parenting to the persistent host keeps the canvas across scene loads and lets
            // RestartBrowser destroy it as one unit.
            canvasGo.transform.SetParent(transform, false);
            // Hide while components are added; activated at the end of BuildBrowser.
            canvasGo.SetActive(false);

            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above screen-space canvases with lower
            // orders.
            canvas.sortingOrder = 5000;

            // The raycaster lets the event system hit the full-screen RawImage, whose
            // raycastTarget is enabled below.
            canvasGo.AddComponent<GraphicRaycaster>();

            var uiGo = new GameObject("UwbDesktopUiImage");
            uiGo.transform.SetParent(canvasGo.transform, false);
            RectTransform rt = uiGo.AddComponent<RectTransform>();
            // Stretched anchors with zero offsets make the image cover the whole canvas at any
            // window size.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            RawImage image = uiGo.AddComponent<RawImage>();
            image.raycastTarget = true;

            _browserUi = uiGo.AddComponent<WebBrowserUIBasic>();

            // Client settings are written while the object is still inactive, so they are in place
            // before the added components receive Awake or OnEnable.
            WebBrowserClient client = _browserUi.browserClient;
            client.engine = engine;
            client.initialUrl = url;
            // Sets the initial resolution from the current window size; later size changes go
            // through ApplyPendingResize.
            ApplyInternalResolution(client, Screen.width, Screen.height);
            // A fully transparent background lets the game show through wherever the page draws
            // nothing.
            client.backgroundColor = new Color32(0, 0, 0, 0);
            client.windowlessFrameRate = 60;
            client.engineStartupTimeout = EngineStartupTimeoutMs;
            client.communicationLayer = CreateCommunicationLayer();

            _browserUi.inputHandler = CreateInputHandler();

            // Restarts the first-connect grace for this engine instance.
            _engineStartedAt = Time.realtimeSinceStartup;
            _everConnected = false;

            // Activation runs the browser components' start-up with the settings above. The
            // suppression check right after may hide the canvas again in a suppressed scene.
            canvasGo.SetActive(true);
            ApplySceneSuppression(SceneManager.GetActiveScene().name);
        }

        private void OnEnable()
        {
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
        }

        private void OnDisable()
        {
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
        }

        private void OnActiveSceneChanged(Scene from, Scene to)
        {
            // Hide the CEF surface while the scene changes.
            if (_canvasGo != null)
            {
                // Update brings the canvas back through ApplySceneSuppression once
                // SyncBrowserRelay reports the browser on the current relay.
                _canvasGo.SetActive(false);
            }
            // Always re-check: a pending or retryable startup is armed again here.
            TryStartup();
        }

        private void ApplySceneSuppression(string sceneName)
        {
            if (_canvasGo == null)
            {
                return;
            }
            // Suppressed scenes hide the overlay canvas; all others show it.
            bool suppress = ReactUiSystem.IsOverlaySuppressed(sceneName);
            // activeSelf equal to suppress means the state is wrong: visible in a suppressed
            // scene, or hidden in an allowed one. SetActive is called only then.
            if (_canvasGo.activeSelf == suppress)
            {
                _canvasGo.SetActive(!suppress);
            }
        }

        // ----- browser construction helpers -----
        private static WebBrowserInputHandler CreateInputHandler()
        {
            // Build actions via the public constructor.
            var handler = ScriptableObject.CreateInstance<WebBrowserInputSystemHandler>();
            // Pointer position is bound to any pointer device, scroll only to the mouse; both
            // actions are typed as Vector2.
            handler.pointPosition = new InputAction("uwbPointerPosition", InputActionType.Value,
                "<Pointer>/position", null, null, "Vector2");
            handler.scrollInput = new InputAction("uwbScroll", InputActionType.Value,
                "<Mouse>/scroll", null, null, "Vector2");
            return handler;
        }

        private static void SetInitialResolution(WebBrowserClient client, Resolution resolution)
        {
            // Writes the client's non-public resolution field. If no field of that name exists,
            // the null-conditional skips the write and the client's default stays.
            typeof(WebBrowserClient).GetField("resolution", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.SetValue(client, resolution);
        }

        private static CommunicationLayer CreateCommunicationLayer()
        {
            // Transport selection:
            // - Editor defaults to TCP.
            // - Builds default to Pipes when the pipes assembly is present.
            // - UWB_COMM_LAYER=pipes forces Pipes.
            string requested = Environment.GetEnvironmentVariable("UWB_COMM_LAYER");
            // Pipes is chosen when UWB_COMM_LAYER is pipes in any letter case, or when it is unset
            // in a build. Any other value, and an unset variable in the Editor, gives TCP.
            if (string.Equals(requested, "pipes", StringComparison.OrdinalIgnoreCase)
                || (string.IsNullOrEmpty(requested)
                    && !Application.isEditor))
            {
                // Type.GetType returns null when this assembly-qualified type cannot be found,
                // which drops through to TCP.
                Type pipesType = Type.GetType("VoltstroStudios.UnityWebBrowser.Communication.Pipes.PipesCommunicationLayer, VoltstroStudios.UnityWebBrowser.Communication.Pipes");
                if (pipesType != null)
                {
                    return (CommunicationLayer)ScriptableObject.CreateInstance(pipesType);
                }

                Debug.LogWarning(LogTag + " Pipes requested but the pipes assembly is absent — using TCP.");
            }

            TCPCommunicationLayer tcpComm = ScriptableObject.CreateInstance<TCPCommunicationLayer>();
            if (TryFindFreeLoopbackPortPair(TcpPreferredInPort, TcpPortPairRange, out int inPort, out int outPort))
            {
                tcpComm.inPort = inPort;
                tcpComm.outPort = outPort;
            }
            else
            {
                // Fall back to the compiled defaults; the engine's own startup
                // timeout will surface the failure.
                Debug.LogWarning(LogTag + " no free loopback port pair in "
                    + TcpPreferredInPort + ".." + (TcpPreferredInPort + TcpPortPairRange * 2 - 1)
                    + " — trying the default pair anyway.");
            }
            Debug.Log(LogTag + " using TCP"
                + " comms in=" + tcpComm.inPort + " out=" + tcpComm.outPort
                + (Application.isEditor ? " (Editor default; UWB_COMM_LAYER=pipes overrides)." : "."));
            return tcpComm;
        }

        /// <summary>
        /// Returns the first pair (in, in+1) where both ports are free on loopback.
        /// </summary>
        private static bool TryFindFreeLoopbackPortPair(int preferred, int pairs, out int inPort, out int outPort)
        {
            for (int i = 0; i < pairs; i++)
            {
                // Pairs step by two so they never overlap. If 5555 is free but 5556 is taken, the
                // next try is 5557/5558.
                int tryIn = preferred + i * 2;
                if (!IsLoopbackPortFree(tryIn) || !IsLoopbackPortFree(tryIn + 1))
                {
                    continue;
                }

                inPort = tryIn;
                outPort = tryIn + 1;
                return true;
            }

            // On failure the out values are the preferred pair, but CreateCommunicationLayer keeps
            // the layer's own default ports in that case.
            inPort = preferred;
            outPort = preferred + 1;
            return false;
        }

        private static bool IsLoopbackPortFree(int port)
        {
            TcpListener probe = null;
            try
            {
                probe = new TcpListener(IPAddress.Loopback, port);
                // Binding succeeds only if nothing else holds the port; a SocketException means it
                // is in use.
                probe.Start();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            finally
            {
                try
                {
                    // Stopping in finally also releases a successful probe, so the engine can bind
                    // the port afterwards.
                    probe?.Stop();
                }
                catch
                {
                    // best-effort probe release
                }
            }
        }

        private void ApplyInternalResolution(WebBrowserClient client, int windowW, int windowH)
        {
            // ALWAYS window-aspect-locked (uniform resize only).
            (_lastWidth, _lastHeight) = UwbBrowserResolutionPolicy.ComputeInternalResolution(
                windowW, windowH, _maxBrowserWidth, _maxBrowserHeight);
            SetInitialResolution(client, new Resolution((uint)_lastWidth, (uint)_lastHeight));
        }

        // ----- per-frame -----
        private void Update()
        {
            // Order matters: a restart started here sets _restarting at once, so the relay sync
            // and resize below skip this frame.
            MonitorEngineHealth();
            // SyncBrowserRelay returns true every frame the browser is on the current relay.
            // Suppression is therefore reapplied continuously, which also re-shows the canvas
            // after a scene change hid it.
            if (SyncBrowserRelay())
            {
                ApplySceneSuppression(SceneManager.GetActiveScene().name);
            }
            ApplyPendingResize();
        }

        /// <summary>
        /// Keeps the browser aimed at the transport's CURRENT relay port. Returns
        /// true when the browser is on the current relay (already or after a
        /// successful retarget).
        /// </summary>
        private bool SyncBrowserRelay()
        {
            if (_restarting || _staticServer == null
                || _browserUi == null || _browserUi.browserClient == null)
            {
                return false;
            }

            WebGLPageTransport t = WebGLPageTransport.s;
            // The bool cast is Unity's destroyed-object check, so a destroyed transport counts as
            // having no relay.
            int? currentRelay = t != null && (bool)t ? t.RelayPort : null;
            if (!currentRelay.HasValue)
            {
                return false;
            }
            // Same transport and same port means nothing to do; a new transport with the same port
            // number still forces a reload.
            if (ReferenceEquals(t, _browserTransport) && currentRelay == _browserRelayPort)
            {
                return true;
            }

            WebBrowserClient client = _browserUi.browserClient;
            // Retargeting waits until the engine is initialized, has signalled ready and is
            // connected. Until then this returns false and tries again next frame.
            if (!client.HasInitialized || !client.ReadySignalReceived || !client.IsConnected)
            {
                return false;
            }

            string url = BuildBrowserUrl(_staticServer.BaseUrl, currentRelay.Value);
            try
            {
                // State is updated only after LoadUrl returns, so a throw leaves the old relay
                // recorded and the next frame tries again.
                client.LoadUrl(url);
                _browserUrl = url;
                _browserRelayPort = currentRelay;
                _browserTransport = t;
                Debug.Log(LogTag + " retargeted browser to active UI relay ws://127.0.0.1:" + currentRelay.Value);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning(LogTag + " relay retarget to "
                    + currentRelay.Value + " deferred: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Detect a CEF engine death (engine disconnected after initialization)
        /// and rebuild the browser.
        /// </summary>
        private void MonitorEngineHealth()
        {
            if (_restarting || _browserUi == null || _browserUi.browserClient == null)
            {
                return;
            }
            WebBrowserClient client = _browserUi.browserClient;
            // A client that has not initialized is never restarted.
            if (!client.HasInitialized)
            {
                return; // engine still starting
            }

            if (Time.realtimeSinceStartup < _nextHealthCheckAt)
            {
                return;
            }
            // Checks run at most every 2.5 seconds of real time.
            _nextHealthCheckAt = Time.realtimeSinceStartup + EngineHealthCheckSec;

            if (client.IsConnected)
            {
                _everConnected = true;
                return;
            }

            // Startup grace: a cold CEF engine can take a while to connect. A
            // restart during grace would just stack engines.
            if (!_everConnected && _engineStartedAt >= 0f
                && Time.realtimeSinceStartup < _engineStartedAt + FirstConnectGraceSec)
            {
                // Example: an engine started at t=10 s that has never connected returns here on
                // every check before t=40.
                return;
            }

            // Example: restarts at t=100, 150 and 200 share the window opened at 100. Another
            // disconnect at 210 finds the count at 3 and stops the UI, while one after t=220 would
            // open a new window.
            if (_restartWindowStart <= 0f || Time.realtimeSinceStartup - _restartWindowStart > RestartWindowSec)
            {
                _restartWindowStart = Time.realtimeSinceStartup;
                _restartCount = 0;
            }
            if (_restartCount >= MaxRestartsPerWindow)
            {
                Debug.LogError(LogTag + " CEF engine disconnected — restart budget exhausted ("
                    + MaxRestartsPerWindow + "/" + RestartWindowSec + "s). Desktop React UI stays down.");
                // Disabling the component stops Update and runs OnDisable, so scene changes no
                // longer retry startup either.
                enabled = false;
                return;
            }
            _restartCount++;
            Debug.LogWarning(LogTag + " CEF engine disconnected — crash-reap restart #" + _restartCount);
            // RestartBrowser runs up to its first yield immediately, setting _restarting and
            // destroying the canvas within this call.
            StartCoroutine(RestartBrowser());
        }

        // ----- resize -----
        private void ApplyPendingResize()
        {
            if (_browserUi == null || _browserUi.browserClient == null || _restarting)
            {
                return;
            }

            (int targetWidth, int targetHeight) =
                UwbBrowserResolutionPolicy.ComputeInternalResolution(
                    Screen.width, Screen.height, _maxBrowserWidth, _maxBrowserHeight);
            // When the target equals what the browser already has, there is nothing to resize.
            if (targetWidth == _lastWidth && targetHeight == _lastHeight)
            {
                return;
            }

            // The first frame with a new size only starts the 0.35 s timer. Later changes do not
            // push the deadline back, and the size read when it expires is the one sent.
            if (_resizeSettleAt < 0f)
            {
                _resizeSettleAt = Time.realtimeSinceStartup + ResizeSettleSec;
                return;
            }
            if (Time.realtimeSinceStartup >= _resizeSettleAt)
            {
                // Recorded before Resize, so a throw does not retry the same size on every frame.
                _lastWidth = targetWidth;
                _lastHeight = targetHeight;
                _resizeSettleAt = -1f;
                try
                {
                    _browserUi.browserClient.Resize(new Resolution((uint)targetWidth, (uint)targetHeight));
                    string cap = (_maxBrowserWidth < MinBrowserSide && _maxBrowserHeight < MinBrowserSide)
                        ? "native" : (_maxBrowserWidth + "x" + _maxBrowserHeight);
                    Debug.Log(LogTag + " resized browser to " + targetWidth + "x" + targetHeight
                        + " (window " + Screen.width + "x" + Screen.height + ", cap " + cap + ").");
                }
                catch (Exception ex)
                {
                    Debug.LogWarning(LogTag + " browser resize to " + targetWidth + "x" + targetHeight + " failed: " + ex.Message);
                }
            }
        }

        private IEnumerator RestartBrowser()
        {
            _restarting = true;

            // Tear the dead surface fully down.
            if (_canvasGo != null)
            {
                // Destroying the canvas root also destroys the image and the browser component
                // beneath it.
                Destroy(_canvasGo);
                _canvasGo = null;
                _browserUi = null;
            }
            // Let the destroyed surface go away before rebuilding.
            yield return null;

            // With no recorded URL nothing is rebuilt; _browserUi stays null and the per-frame
            // checks all return early.
            if (!string.IsNullOrEmpty(_browserUrl))
            {
                BuildBrowser(_browserUrl);
            }

            _restarting = false;
            // Gives the new engine a full interval before the next check; BuildBrowser has already
            // reset the first-connect grace.
            _nextHealthCheckAt = Time.realtimeSinceStartup + EngineHealthCheckSec;
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the static reference.
            if (s_instance == this)
            {
                s_instance = null;
            }
            // Stops the loopback listener; the browser canvas goes with this object as its child.
            _staticServer?.Dispose();
            _staticServer = null;
        }

        // ----- static HTTP server -----
        // Loopback, path-sandboxed under the StreamingAssets desktop UI folder.
        // HttpListener needs an admin URL-ACL, so we serve with a raw
        // TcpListener + minimal HTTP/1.1 instead (request line + headers only).
        private sealed class DesktopUiStaticServer : IDisposable
        {
            private readonly TcpListener _listener;
            private readonly Thread _thread;
            private readonly string _root;
            /// <summary>
            /// Volatile because the accept thread reads it while Dispose sets it from another
            /// thread.
            /// </summary>
            private volatile bool _disposed;

            private DesktopUiStaticServer(TcpListener listener, string root, int port)
            {
                _listener = listener;
                // Normalized to a full path without a trailing separator, so ResolvePath's prefix
                // test can append exactly one separator.
                _root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                BaseUrl = "http://127.0.0.1:" + port + "/";

                // A background thread does not keep the process alive on exit.
                _thread = new Thread(AcceptLoop) { IsBackground = true, Name = "TankOffDesktopUi-StaticServer" };
                _thread.Start();
            }

            public string BaseUrl { get; }

            public static DesktopUiStaticServer Start(string root, int preferredPort, int portRange)
            {
                // Ports are tried in order; the first listener that starts is handed to the
                // server, and null means every port was taken.
                for (int offset = 0; offset < portRange; offset++)
                {
                    int port = preferredPort + offset;
                    try
                    {
                        var listener = new TcpListener(IPAddress.Loopback, port);
                        listener.Start();
                        return new DesktopUiStaticServer(listener, root, port);
                    }
                    catch (SocketException)
                    {
                        // port in use, try next
                    }
                }
                return null;
            }

            private void AcceptLoop()
            {
                while (!_disposed)
                {
                    try
                    {
                        // Blocks until a client connects. When Dispose stops the listener this
                        // throws, and the flag then ends the loop.
                        TcpClient client = _listener.AcceptTcpClient();
                        // Each connection is served on a pool thread, so a slow client does not
                        // hold up accepting the next.
                        ThreadPool.QueueUserWorkItem(_ => Serve(client));
                    }
                    catch
                    {
                        if (!_disposed)
                        {
                            // Other accept errors pause briefly instead of spinning.
                            Thread.Sleep(100);
                        }
                    }
                }
            }

            private void Serve(TcpClient client)
            {
                // Disposing the client closes the connection after one response, matching the
                // Connection: close header.
                using (client)
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        string request = ReadRequest(stream);
                        string path = ResolvePath(request);
                        // Non-GET requests, paths outside the root, directories and missing files
                        // all get the same 404.
                        if (path == null || !File.Exists(path))
                        {
                            WriteResponse(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("not found"));
                            return;
                        }

                        WriteResponse(stream, "200 OK", ContentType(path), File.ReadAllBytes(path));
                    }
                    catch
                    {
                        // mid-response disconnects are fine on a loopback UI server
                    }
                }
            }

            private static string ReadRequest(NetworkStream stream)
            {
                var buffer = new byte[4096];
                // A single read of up to 4096 bytes. No data gives an empty string, which
                // ResolvePath turns into a 404.
                int read = stream.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    return "";
                }
                return Encoding.ASCII.GetString(buffer, 0, read);
            }

            private string ResolvePath(string request)
            {
                int lineEnd = request.IndexOf("\r\n", StringComparison.Ordinal);
                string requestLine = lineEnd >= 0 ? request.Substring(0, lineEnd) : request;
                string[] parts = requestLine.Split(' ');
                // Anything other than a GET with a request target yields null and so a 404.
                if (parts.Length < 2 || parts[0] != "GET")
                {
                    return null;
                }

                // Example: "GET /assets/app.js?v=3 HTTP/1.1" takes the second part, drops the
                // query and the leading slash, and leaves assets/app.js.
                string urlPath = parts[1].Split('?')[0].TrimStart('/');
                if (string.IsNullOrEmpty(urlPath))
                {
                    // An empty path, as in the URL built by BuildBrowserUrl, serves index.html.
                    urlPath = "index.html";
                }
                // Unescaping happens before the containment check, so encoded sequences such as
                // %2e%2e are judged after decoding.
                urlPath = Uri.UnescapeDataString(urlPath).Replace('/', Path.DirectorySeparatorChar);

                string full = Path.GetFullPath(Path.Combine(_root, urlPath));
                // GetFullPath collapses .. segments, and the result must be the root itself or lie
                // under the root plus a separator. This also rejects a sibling folder whose name
                // begins with the root's name. Example: ../secret.txt resolves outside the root
                // and returns null.
                if (!string.Equals(full, _root, StringComparison.OrdinalIgnoreCase)
                    && !full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return null; // path traversal attempt
                }
                return full;
            }

            private static string ContentType(string path)
            {
                // Extensions outside this list, images and fonts included, are served as
                // application/octet-stream.
                switch (Path.GetExtension(path).ToLowerInvariant())
                {
                    case ".html": return "text/html; charset=utf-8";
                    case ".js": return "application/javascript; charset=utf-8";
                    case ".css": return "text/css; charset=utf-8";
                    case ".json": return "application/json; charset=utf-8";
                    case ".yaml":
                    case ".yml": return "text/yaml; charset=utf-8";
                    default: return "application/octet-stream";
                }
            }

            private static void WriteResponse(NetworkStream stream, string status, string contentType, byte[] body)
            {
                // Content-Length comes from the byte array; Access-Control-Allow-Origin * lets
                // pages from any origin fetch these files.
                string header = "HTTP/1.1 " + status + "\r\n"
                    + "Content-Type: " + contentType + "\r\n"
                    + "Content-Length: " + body.Length + "\r\n"
                    + "Connection: close\r\n"
                    + "Access-Control-Allow-Origin: *\r\n"
                    + "\r\n";
                byte[] headerBytes = Encoding.ASCII.GetBytes(header);
                stream.Write(headerBytes, 0, headerBytes.Length);
                stream.Write(body, 0, body.Length);
            }

            public void Dispose()
            {
                // The flag is set before stopping, so the accept loop's catch sees it and exits
                // instead of sleeping and retrying.
                _disposed = true;
                try
                {
                    _listener.Stop();
                }
                catch
                {
                    // already stopped
                }
            }
        }
    }
}
