/*
 * Runs a JSON-RPC 2.0 render session over an injected page transport. Open creates a session id
 * and sends the create request, and SendBaseline, SendDiff, SendAsset and Close all pass through
 * Send, which wraps the request in an envelope, queues it and flushes the queue whenever the
 * transport is available. Page messages arrive through the transport's MessageReceived event into
 * HandleMessage. Input notifications there are strictly validated by ParseInput, ValidateInput and
 * ValidateKeys and then raised as InputReceived, while other messages update Diagnostics and
 * SessionAccepted. While closed, Send drops every request except session creation.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarivia.UnityContracts.V1;

namespace Brarivia.RendererBridge.Transport
{
  public sealed class RenderClient : IDisposable
  {
    public const string ContractVersion = "1.0.0";
    private readonly IRenderPageTransport _transport;
    /// <summary>
    /// Clamped to at least 1 by the constructor; Send throws once this many envelopes are waiting.
    /// </summary>
    private readonly int _maxQueue;
    /// <summary>
    /// Pre-incremented in Send, so the first envelope carries id 1.
    /// </summary>
    private long _requestId;
    private bool _open;
    /// <summary>
    /// Serialized envelopes wait here while the transport reports unavailable, and are sent in
    /// order by the next Flush.
    /// </summary>
    private readonly Queue<string> _outbound = new Queue<string>();
    /// <summary>
    /// Starts at -1 so that sequence 0 is accepted as the first input; Open resets it for each new
    /// session.
    /// </summary>
    private long _lastInputSequence = -1;
    public BridgeDiagnostics Diagnostics { get; } = new BridgeDiagnostics();
    public RenderClient(IRenderPageTransport transport, int maxQueue = 128)
    {
      _transport = transport ?? throw new ArgumentNullException(nameof(transport));
      // For example, a maxQueue of 0 or -5 becomes 1.
      _maxQueue = Math.Max(1, maxQueue);
      // Dispose removes this subscription before disposing the transport.
      _transport.MessageReceived += HandleMessage;
    }
    public string SessionId { get; private set; }
    public bool SessionAccepted { get; private set; }
    public event Action<UnityRenderInputEventRequest> InputReceived;
    public event Action<string> PageMessageReceived;
    public void Open(IReadOnlyList<string> requiredFeatures = null, string quality = "preview")
    {
      // A repeated Open, or one made while the transport is unavailable, does nothing and queues
      // nothing, so the caller must call Open again later.
      if (_open || !_transport.IsAvailable) return;
      SessionId = "render_" + Guid.NewGuid().ToString();
      _lastInputSequence = -1;
      _open = true;
      SessionAccepted = false;
      Diagnostics.State = "starting";
      // Matches case-insensitively and sends lowercase, so "High" becomes "high". Any other value,
      // including null, becomes "preview".
      var acceptedQuality = string.Equals(quality, "balanced", StringComparison.OrdinalIgnoreCase) || string.Equals(quality, "high", StringComparison.OrdinalIgnoreCase) ? quality.ToLowerInvariant() : "preview";
      // The feature list is copied into a new list, and null becomes an empty list.
      Send("unity.render.session.create", new UnityRenderSessionCreateRequest { SessionId = SessionId, ContractVersion = ContractVersion, Quality = acceptedQuality, RequiredFeatures = requiredFeatures == null ? new List<string>() : new List<string>(requiredFeatures) });
      Flush();
    }
    public void SendBaseline(UnityRenderSnapshotBaselineRequest request)
    {
      // Overwrites the caller's SessionId. If Send throws because the queue is full, the
      // diagnostics below are not updated.
      request.SessionId = SessionId;
      Send("unity.render.snapshot.baseline", request);
      Diagnostics.LastBaselineId = request.SnapshotId;
      Diagnostics.LastSequence = request.Sequence;
    }
    public void SendDiff(UnityRenderSnapshotDiffRequest request)
    {
      // An empty or null delta list sends nothing and leaves LastSequence unchanged.
      if (request.Deltas == null || request.Deltas.Count == 0) return;
      request.SessionId = SessionId;
      Send("unity.render.snapshot.diff", request);
      Diagnostics.LastSequence = request.Sequence;
    }
    /// <summary>
    /// The caller supplies the method name, and the request is subject to the same open check and
    /// queue limit as any other send.
    /// </summary>
    public void SendAsset(string method, object request) { Send(method, request); }
    public string Describe() { return _transport.Describe(); }
    public string GetDiagnostics() { return _transport.Diagnostics(); }
    public void ForceBaseline(string reason = "csharp-request") { _transport.ForceBaseline(reason); }
    /// <summary>
    /// Returns a compact JSON self-description. The byte limits in it are only reported, because
    /// Send checks the queue count alone.
    /// </summary>
    public string DescribeApi()
    {
      return JsonConvert.SerializeObject(new
      {
        type="RenderClient",
        contractVersion=ContractVersion,
        methods=new[] {"Open","SendBaseline","SendDiff","SendAsset","Describe","GetDiagnostics","ForceBaseline","Close"},
        models=new
        {
          createSession=new { method="unity.render.session.create", request=new { sessionId="render_<uuid-v4>", contractVersion=ContractVersion, quality="preview|balanced|high", requiredFeatures="string[]" }, response=new { sessionId="render_<uuid-v4>", state="starting|active|fallback", acceptedFeatures="string[]" } },
          baseline=new { method="unity.render.snapshot.baseline", request=new { snapshotId="non-negative integer", sequence="monotonic integer", activeCameraId="entity id or omitted", entities="UnityRenderEntity[] (max 50000)" }, response=new { accepted="boolean", state="bridge state" } },
          diff=new { method="unity.render.snapshot.diff", request=new { baselineId="current snapshot id", sequence="monotonic integer", diffId="previous + 1", deltas="typed union[] (max 5000)" }, response=new { accepted="boolean", state="bridge state" } },
          input=new { notification="unity.render.input.event", direction="page -> Unity notification", ordering="strictly increasing sequence", parameters="pointer|keyboard|focus|gamepad typed union" }
        },
        limits=new { queueItems=_maxQueue, bridgeMessageBytes=64*1024*1024, packetBytes=256*1024 },
        examples=new[] {"client.Open();","client.SendBaseline(snapshot); client.SendDiff(diff);","Debug.Log(client.GetDiagnostics());","client.ForceBaseline(\"scene-repair\");","client.Close();"}
      }, Formatting.None);
    }
    private void Send(string method, object parameters)
    {
      // Requests made while closed are dropped silently, with no error and no diagnostics change.
      if (!_open && method != "unity.render.session.create") return;
      // The id is consumed before the queue check, so a request rejected for a full queue still
      // uses up an id.
      var envelope=new JObject{["jsonrpc"]="2.0",["method"]=method,["params"]=JObject.FromObject(parameters),["id"]=++_requestId};
      var json=envelope.ToString(Formatting.None);
      // The queue only fills while flushing cannot drain it, for example when the transport stays
      // unavailable.
      if (_outbound.Count >= _maxQueue) { Diagnostics.QueueRejected++; throw new InvalidOperationException("Renderer bridge outbound queue is full."); }
      _outbound.Enqueue(json);
      Diagnostics.QueueDepth=_outbound.Count;
      Flush();
    }
    /// <summary>
    /// Leaves the queue and QueueDepth untouched while the transport is unavailable. Otherwise it
    /// drains the queue in first-in, first-out order.
    /// </summary>
    private void Flush() { if (!_transport.IsAvailable) return; while(_outbound.Count>0) _transport.Send(_outbound.Dequeue()); Diagnostics.QueueDepth=0; }
    private void HandleMessage(string json)
    {
      // Raised with the raw text before any parsing, so subscribers also see messages that later
      // fail validation.
      PageMessageReceived?.Invoke(json);
      // Every exception below, including those thrown by InputReceived handlers, is caught and
      // recorded in LastError instead of propagating.
      try
      {
        var message = JObject.Parse(json);
        if ((string)message["method"] == "unity.render.input.event")
        {
          // The notification must have exactly these three keys, so an envelope that carries an
          // "id" is rejected as an unknown field.
          ValidateKeys(message, "jsonrpc", "method", "params");
          if ((string)message["jsonrpc"] != "2.0" || !(message["params"] is JObject inputObject)) throw new JsonException("Renderer input notification envelope is invalid.");
          ValidateKeys(inputObject, "sessionId", "sequence", "timestampMs", "event");
          // ParseInput checks the JSON types and ValidateInput checks the session, ordering and
          // value bounds. The sequence is advanced only after both succeed, so a rejected message
          // does not move the ordering.
          var input = ParseInput(inputObject, inputObject["event"] as JObject);
          ValidateInput(input, inputObject["event"] as JObject);
          _lastInputSequence = input.Sequence;
          InputReceived?.Invoke(input);
          return;
        }
        // Any state outside the two listed groups updates Diagnostics.State but leaves
        // SessionAccepted as it was.
        if (message["result"] is JObject result && result["state"] != null) { var state = (string)result["state"]; Diagnostics.State = state; if (state == "starting" || state == "active" || state == "recovering") SessionAccepted = true; else if (state == "fallback" || state == "closed" || state == "disabled") SessionAccepted = false; }
        if (message["error"] != null) Diagnostics.LastError = message["error"].ToString(Formatting.None);
      }
      catch (Exception exception) { Diagnostics.LastError = exception.Message; }
    }
    private static UnityRenderInputEventRequest ParseInput(JObject inputObject, JObject eventObject)
    {
      // The sequence must be a JSON integer, while the timestamp may be an integer or a float.
      if (inputObject?["sessionId"]?.Type != JTokenType.String || inputObject["sequence"]?.Type != JTokenType.Integer || (inputObject["timestampMs"]?.Type != JTokenType.Integer && inputObject["timestampMs"]?.Type != JTokenType.Float) || eventObject?["kind"]?.Type != JTokenType.String) throw new JsonException("Renderer input notification types are invalid.");
      UnityRenderInput input;
      // The kind string picks the concrete input type. Serializer population then fills that type
      // from the same event object.
      switch ((string)eventObject["kind"]) {
        case "pointer": input=new UnityRenderPointerInput(); break;
        case "keyboard": input=new UnityRenderKeyboardInput(); break;
        case "focus": input=new UnityRenderFocusInput(); break;
        case "gamepad": input=new UnityRenderGamepadInput(); break;
        default: throw new JsonException("Renderer input kind is invalid.");
      }
      using (var reader=eventObject.CreateReader()) JsonSerializer.CreateDefault().Populate(reader, input);
      // The timestamp is read as a double whether the JSON held an integer or a float.
      return new UnityRenderInputEventRequest { SessionId=(string)inputObject["sessionId"], Sequence=(long)inputObject["sequence"], TimestampMs=(double)(double)inputObject["timestampMs"], Event=input };
    }
    private void ValidateInput(UnityRenderInputEventRequest input, JObject eventObject)
    {
      if (input == null || eventObject == null || input.SessionId != SessionId) throw new JsonException("Renderer input session does not match the active session.");
      // 9007199254740991 is 2^53−1, the largest integer a double holds exactly. The sequence must
      // strictly increase, but gaps are allowed: after 5, another 5 is rejected while 6 or 9 is
      // accepted.
      if (input.Sequence < 0 || input.Sequence > 9007199254740991 || input.Sequence <= _lastInputSequence) throw new JsonException("Renderer input sequence is invalid.");
      if (!double.IsFinite(input.TimestampMs) || input.TimestampMs < 0 || input.TimestampMs > 9007199254740991d) throw new JsonException("Renderer input timestamp is invalid.");
      switch (input.Event)
      {
        case UnityRenderPointerInput pointer:
          ValidateKeys(eventObject, "kind", "action", "pointerId", "x", "y", "button", "deltaX", "deltaY", "modifiers");
          // X and Y must lie in the normalized range [0, 1]. A button value of -1 is allowed, and
          // the wheel deltas are limited to ±100000.
          if ((pointer.Action != "move" && pointer.Action != "down" && pointer.Action != "up" && pointer.Action != "wheel") || pointer.PointerId < 0 || pointer.PointerId > 1024 || !FiniteRange(pointer.X, 0, 1) || !FiniteRange(pointer.Y, 0, 1) || pointer.Button < -1 || pointer.Button > 31 || !FiniteRange(pointer.DeltaX, -100000, 100000) || !FiniteRange(pointer.DeltaY, -100000, 100000) || pointer.Modifiers == null) throw new JsonException("Renderer pointer input is outside contract bounds.");
          // The modifiers object must contain exactly these four flags, no more and no fewer.
          ValidateKeys(eventObject["modifiers"] as JObject, "alt", "control", "meta", "shift");
          break;
        case UnityRenderKeyboardInput keyboard:
          ValidateKeys(eventObject, "kind", "action", "code", "key", "repeat", "modifiers");
          // Code must be non-empty, while Key may be empty but not null. Both are limited to 64
          // characters.
          if ((keyboard.Action != "down" && keyboard.Action != "up") || string.IsNullOrEmpty(keyboard.Code) || keyboard.Code.Length > 64 || keyboard.Key == null || keyboard.Key.Length > 64 || keyboard.Modifiers == null) throw new JsonException("Renderer keyboard input is outside contract bounds.");
          ValidateKeys(eventObject["modifiers"] as JObject, "alt", "control", "meta", "shift");
          break;
        case UnityRenderFocusInput _:
          ValidateKeys(eventObject, "kind", "focused");
          break;
        case UnityRenderGamepadInput gamepad:
          ValidateKeys(eventObject, "kind", "index", "connected", "axes", "buttons");
          // Axes must lie in [-1, 1] and buttons in [0, 1], with at most 16 axes and 32 buttons.
          // NaN in either list fails FiniteRange.
          if (gamepad.Index < 0 || gamepad.Index > 15 || gamepad.Axes == null || gamepad.Axes.Count > 16 || gamepad.Buttons == null || gamepad.Buttons.Count > 32 || gamepad.Axes.Exists(value=>!FiniteRange(value,-1,1)) || gamepad.Buttons.Exists(value=>!FiniteRange(value,0,1))) throw new JsonException("Renderer gamepad input is outside contract bounds.");
          break;
        default:
          throw new JsonException("Renderer input discriminator is unsupported.");
      }
    }
    /// <summary>
    /// Rejects NaN and the infinities, and keeps both bounds inclusive.
    /// </summary>
    private static bool FiniteRange(double value, double minimum, double maximum) { return double.IsFinite(value) && value >= minimum && value <= maximum; }
    /// <summary>
    /// Enforces an exact key set: any unknown property fails, and each allowed key must be present.
    /// A key given an explicit JSON null still counts as present, because the indexer returns a
    /// null token, not C# null.
    /// </summary>
    private static void ValidateKeys(JObject value, params string[] allowed) { if (value == null) throw new JsonException("Renderer message object is missing."); var names=new HashSet<string>(allowed, StringComparer.Ordinal); foreach(var property in value.Properties()) if (!names.Contains(property.Name)) throw new JsonException("Renderer message contains an unknown field."); foreach(var key in allowed) if (value[key]==null) throw new JsonException("Renderer message is missing a required field."); }
    public void Close()
    {
      if (!_open) return;
      // Sent while _open is still true, so the close request passes Send's open check.
      Send("unity.render.session.close", new UnityRenderSessionCloseRequest { SessionId=SessionId });
      _open=false;
      Diagnostics.State="closed";
    }
    public void Dispose()
    {
      // Close runs before unsubscribing, so the close request can still be sent through the
      // transport.
      Close();
      _transport.MessageReceived -= HandleMessage;
      _transport.Dispose();
    }
  }
}
