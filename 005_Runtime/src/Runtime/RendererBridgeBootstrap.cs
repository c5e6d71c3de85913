/*
 * Hosts the render bridge as a single persistent MonoBehaviour. Awake wires the transport, client,
 * snapshotter, differ, asset mirror and input injector, and Start opens a session. Once the
 * session is accepted and live, each Update captures the scene, offers its assets and sends a diff
 * against the last baseline. A full repair baseline goes out instead when no baseline exists, when
 * the repair timer has expired or when a diff is too large. Input arrives from the client, goes to
 * the injector and is re-raised on InputObserved, which the fixture motion component uses to move
 * on W.
 */
using System;
using Brarivia.RendererBridge.Assets;
using Brarivia.RendererBridge.Input;
using Brarivia.RendererBridge.Scene;
using Brarivia.RendererBridge.Transport;
using Brarivia.UnityContracts.V1;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Brarivia.RendererBridge
{
    /// <summary>
    /// Runs this component's Awake and Update before scripts at the default execution order.
    /// </summary>
    [DefaultExecutionOrder(-9000)]
    public sealed class RendererBridgeBootstrap : MonoBehaviour
    {
        private static RendererBridgeBootstrap _instance;
        private WebGLPageTransport _transport;
        private RenderClient _client;
        private SceneSnapshotter _snapshotter;
        private SceneDiffer _differ;
        private AssetMirror _assets;
        private BridgeInputInjector _input;
        private SceneSnapshot _baseline;
        private long _sequence;
        private float _nextSnapshot;
        private float _nextRepair;
        [SerializeField, Min(0.02f)] private float snapshotIntervalSeconds = 0.05f;
        [SerializeField, Min(1f)] private float repairBaselineSeconds = 5f;
        [SerializeField]
        private string sessionQuality = "preview";
        public static bool AutoInstallWebGL;

        public static RendererBridgeBootstrap Instance { get { return _instance; } }
        public string SessionQuality
        {
            get { return sessionQuality; }
            // Blank or whitespace values fall back to "preview", and other values are trimmed, so
            // " high " becomes "high".
            set { sessionQuality = string.IsNullOrWhiteSpace(value) ? "preview" : value.Trim(); }
        }
        public event Action<UnityRenderInput> InputObserved;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            // Does nothing unless AutoInstallWebGL was set before scene load, or if an instance
            // already exists.
            if (!AutoInstallWebGL || _instance != null) return;
            var bridge = new GameObject("BrariviaRendererBridge");
            DontDestroyOnLoad(bridge);
            bridge.AddComponent<RendererBridgeBootstrap>();
        }

        private void Awake()
        {
            // A duplicate disables itself and keeps the existing singleton; its OnDestroy later
            // returns early.
            if (_instance != null && _instance != this) { enabled = false; return; }
            _instance = this;
            if (gameObject.name != "BrariviaRendererBridge") gameObject.name = "BrariviaRendererBridge";
            _transport = new WebGLPageTransport();
            _client = new RenderClient(_transport, 128);
            _snapshotter = new SceneSnapshotter(_client.Diagnostics);
            _differ = new SceneDiffer();
            _assets = new AssetMirror(_client);
            _input = new BridgeInputInjector();
            _input.InputObserved += ForwardInput;
            _client.InputReceived += HandleInput;
        }

        private void Start()
        {
            // Without a page transport no session opens, and Update also returns early, so the
            // bridge stays idle.
            if (!_transport.IsAvailable) return;
            _client.Open(new[] {
                "static-mesh", "pbr-metallic-roughness", "perspective-camera",
                "orthographic-camera"
            }, SessionQuality);
        }

        private void Update()
        {
            if (!_transport.IsAvailable || Time.unscaledTime < _nextSnapshot) return;
            if (!SessionHandshakeReady()) return;
            // A first baseline must succeed before any diff is sent. On failure,
            // SendRepairBaseline pushes _nextSnapshot out by one second.
            if (_baseline == null) { SendRepairBaseline(); return; }
            _nextSnapshot = Time.unscaledTime + snapshotIntervalSeconds;
            if (Time.unscaledTime >= _nextRepair) { SendRepairBaseline(); return; }
            // The sequence is committed only after a diff is sent. If _sequence is 7 and the diff
            // comes back empty, the next frame captures with 8 again.
            var nextSequence = _sequence + 1;
            var snapshot = _snapshotter.Capture(nextSequence);
            _assets.OfferAssets(snapshot.Assets);
            var diff = _differ.Diff(snapshot, _baseline.Id);
            if (diff.Deltas == null || diff.Deltas.Count == 0) return;
            // When a diff has more than 5000 deltas, a full baseline is sent instead.
            if (diff.Deltas.Count > 5000) { SendRepairBaseline(); return; }
            _client.SendDiff(diff);
            _sequence = nextSequence;
        }

        private bool SessionHandshakeReady()
        {
            if (_client == null || !_client.SessionAccepted) return false;
            var state = _client.Diagnostics.State;
            // Any state other than these three, including unrecognized ones, counts as ready.
            return state != "fallback" && state != "disabled" && state != "closed";
        }

        private void SendRepairBaseline()
        {
            try
            {
                var uploadSequence = _sequence + 1;
                var snapshot = _snapshotter.Capture(uploadSequence);
                _assets.OfferAssets(snapshot.Assets);
                _client.SendBaseline(new UnityRenderSnapshotBaselineRequest
                {
                    SnapshotId = snapshot.Id,
                    Sequence = snapshot.Sequence,
                    ActiveCameraId = snapshot.ActiveCameraId,
                    Entities = snapshot.Entities,
                    UnsupportedComponents = snapshot.UnsupportedComponents
                });
                // Baseline, sequence, differ state and repair timer change only after SendBaseline
                // returns without throwing.
                _baseline = snapshot;
                _sequence = snapshot.Sequence;
                _differ.Reset(_baseline);
                _nextRepair = Time.unscaledTime + repairBaselineSeconds;
            }
            catch (Exception error)
            {
                Debug.LogWarning("[BrariviaRendererBridge] baseline upload failed: " + error.Message);
                // Clearing the baseline makes Update retry a full baseline rather than send diffs
                // against stale state.
                _baseline = null;
                _nextSnapshot = Time.unscaledTime + 1f;
            }
        }

        public void HandlePageMessage(string json)
        {
            var wasInput = false;
            // Unparseable JSON is ignored here and leaves wasInput false; the transport still
            // receives the raw text.
            try { wasInput = (string)JObject.Parse(json)["method"] == "unity.render.input.event"; } catch { }
            // Comparing LastError before and after Receive detects a new error. Only a new,
            // non-blank error on an input message is reported, so a repeat of the same error text
            // is not.
            var errorBefore = _client?.Diagnostics.LastError;
            _transport?.Receive(json);
            var error = _client?.Diagnostics.LastError;
            if (wasInput && !string.IsNullOrWhiteSpace(error) &&
                !string.Equals(errorBefore, error, StringComparison.Ordinal))
                _transport?.ReportInputFailure(error);
        }

        public string Describe()
        {
            return _client?.DescribeApi() ?? "{\"state\":\"disabled\"}";
        }

        public string Diagnostics()
        {
            return _client?.GetDiagnostics() ?? "{\"state\":\"disabled\"}";
        }

        /// <summary>
        /// Skips the handshake and timer checks that Update applies.
        /// </summary>
        public void ForceBaseline()
        {
            SendRepairBaseline();
        }

        private void ForwardInput(UnityRenderInput input) { InputObserved?.Invoke(input); }

        private void HandleInput(UnityRenderInputEventRequest request)
        {
            // The receipt goes out before injection, so it is reported even if Inject throws.
            _transport.ReportInputReceipt(request.Sequence);
            _input.Inject(request);
        }

        private void OnDestroy()
        {
            // Only the registered instance tears down the shared client and injector.
            if (_instance != this) return;
            _instance = null;
            if (_client != null) _client.InputReceived -= HandleInput;
            if (_input != null) _input.InputObserved -= ForwardInput;
            _input?.Dispose();
            _client?.Dispose();
        }
    }

    /// <summary>
    /// Moves its transform right while W is held on the local keyboard or while bridge input
    /// reports KeyW down.
    /// </summary>
    public sealed class RendererBridgeFixtureMotion : MonoBehaviour
    {
        [SerializeField] private float unitsPerSecond = 1f;
        private InputAction _moveRight;
        private RendererBridgeBootstrap _bridge;
        private bool _bridgeMoveRight;

        private void OnEnable()
        {
            _moveRight = new InputAction("Renderer Fixture Move Right", InputActionType.Button, "<Keyboard>/w");
            _moveRight.Enable();
            EnsureBridgeSubscription();
        }

        private void Update()
        {
            // Checked every frame because the bridge instance may appear after OnEnable or be
            // replaced.
            EnsureBridgeSubscription();
            if (_bridgeMoveRight || (_moveRight?.IsPressed() ?? false))
                transform.position += Vector3.right * (unitsPerSecond * Time.unscaledDeltaTime);
        }

        private void EnsureBridgeSubscription()
        {
            var bridge = RendererBridgeBootstrap.Instance;
            // The casts force a reference comparison that bypasses Unity's overloaded equality.
            if ((object)bridge == (object)_bridge) return;
            if (_bridge != null) _bridge.InputObserved -= OnBridgeInput;
            _bridge = bridge;
            if (_bridge != null) _bridge.InputObserved += OnBridgeInput;
        }

        private void OnBridgeInput(UnityRenderInput input)
        {
            var keyboard = input as UnityRenderKeyboardInput;
            if (keyboard == null || keyboard.Code != "KeyW") return;
            // Any action other than "down" clears the hold, and each "down" also nudges the
            // transform 0.25 units at once.
            _bridgeMoveRight = keyboard.Action == "down";
            if (_bridgeMoveRight) transform.position += Vector3.right * 0.25f;
        }

        private void OnDisable()
        {
            // Resetting the hold flag stops a stale "down" from moving the transform after it is
            // re-enabled.
            if (_bridge != null) _bridge.InputObserved -= OnBridgeInput;
            _bridge = null;
            _bridgeMoveRight = false;
            _moveRight?.Dispose();
            _moveRight = null;
        }
    }
}
