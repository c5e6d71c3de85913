/*
 * Background tasks do the connecting, sending and receiving, and report back only by queueing raw
 * message text or transport-error notes. Update drains that queue on the main thread, where Handle
 * parses each message, updates the counters and handshake state, and raises the events. Connect
 * must come first. SendDecisionRequest does nothing until a welcome has arrived. Disconnect, also
 * run from OnDestroy, cancels the background work and resets the handshake flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Zalritor.AI
{
    /// <summary>
    /// WebSocket client to the intent broker. It says hello (run id, teams), learns the broker's mode and decision
    /// interval from its welcome, sends each team's decision requests, and turns the replies into IntentAssignments,
    /// raised on the main thread: stale replies (a newer request of that team is out) and assignments naming another
    /// team's tank or an unknown intent are dropped and counted.
    /// </summary>
    public sealed class IntentBridge : MonoBehaviour
    {
        /// <summary>
        /// Raised from Update with the team id and the assignments that passed Translate; the array
        /// can be empty.
        /// </summary>
        public event Action<string, IntentAssignment[]> OnAssignments;
        /// <summary>
        /// Raised with the team id and a reason: the broker's own reason, "stale", or "error: "
        /// plus the message; the team id is null when the message carries none.
        /// </summary>
        public event Action<string, string> OnNoDecision;

        public bool IsConnected => _socket != null && _socket.State == WebSocketState.Open;
        /// <summary>
        /// Set only by a welcome; cleared by Disconnect and by any transport error, after which
        /// SendDecisionRequest returns null until the next welcome.
        /// </summary>
        public bool HandshakeComplete { get; private set; }
        /// <summary>The broker's mode ("async", or "sync-pause" when it wants the sim held while it decides).</summary>
        public string Mode { get; private set; }
        /// <summary>
        /// Taken from the welcome, 0 when the broker sends none.
        /// </summary>
        public float DecisionIntervalSec { get; private set; }

        /// <summary>
        /// ResponsesReceived counts assignments and no_decision replies, stale ones included;
        /// DecisionErrors counts unreadable, error and unknown-type messages.
        /// </summary>
        public int RequestsSent { get; private set; }
        public int ResponsesReceived { get; private set; }
        public int StaleIntents { get; private set; }
        public int DecisionErrors { get; private set; }
        public int RejectedAssignments { get; private set; }
        /// <summary>
        /// Keeps its text until the next transport or broker error replaces it.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// One item queued by a background task: a complete message text, or an error description
        /// when transportError is set.
        /// </summary>
        private struct Inbound
        {
            public string text;
            public bool transportError;
        }

        private ClientWebSocket _socket;
        private CancellationTokenSource _cts;
        /// <summary>
        /// The only hand-off from background tasks to the main thread; ConcurrentQueue lets them
        /// enqueue while Update dequeues.
        /// </summary>
        private readonly ConcurrentQueue<Inbound> _inbox = new ConcurrentQueue<Inbound>();
        /// <summary>
        /// Per team, the number of the newest request sent; IsStale compares reply numbers against
        /// it, on the main thread only.
        /// </summary>
        private readonly Dictionary<string, int> _latestRequest = new Dictionary<string, int>();
        /// <summary>
        /// Each send is chained after the previous one under this lock, so at most one SendAsync
        /// runs at a time, as ClientWebSocket requires, and messages leave in call order.
        /// </summary>
        private readonly object _sendLock = new object();
        private Task _sendChain = Task.CompletedTask;
        /// <summary>
        /// Shared by all teams, so numbers rise across them, e.g. red-1, blue-2, red-3.
        /// </summary>
        private int _nextRequest;

        public void Connect(string url, string runId, string[] teams)
        {
            // Drops any previous connection first, so a second Connect replaces rather than adds
            // one.
            Disconnect();
            // The locals pin this connection's socket and token, so the task keeps using them even
            // after a later Connect or Disconnect swaps the fields.
            var socket = _socket = new ClientWebSocket();
            var cts = _cts = new CancellationTokenSource();
            string hello = new JObject { ["type"] = "hello", ["runId"] = runId, ["teams"] = new JArray(teams) }.ToString(Formatting.None);
            Task.Run(async () =>
            {
                try
                {
                    await socket.ConnectAsync(new Uri(url), cts.Token);
                    // The hello is queued ahead of any decision request, because requests wait for
                    // the welcome it provokes.
                    Send(hello);
                    await ReceiveLoop(socket, cts.Token);
                }
                catch (Exception ex)
                {
                    // A cancelled token means Disconnect caused the failure, so it is not
                    // reported.
                    if (!cts.IsCancellationRequested)
                        _inbox.Enqueue(new Inbound { text = url + ": " + ex.Message, transportError = true });
                }
            });
        }

        /// <summary>Sends one team's request; the body is the request's fields without the outer braces.
        /// Returns the request's sequence id, or null when the handshake is not done.</summary>
        public string SendDecisionRequest(string teamId, int frame, float simT, string bodyFragment)
        {
            if (!HandshakeComplete || !IsConnected)
                return null;
            int n = ++_nextRequest;
            // Recorded before sending, so an older reply arriving later is judged stale against
            // this number.
            _latestRequest[teamId] = n;
            // Team "red" with n 7 gives "red-7".
            string seq = teamId + "-" + n;
            // bodyFragment is spliced in verbatim after a comma, so it must be well-formed JSON
            // members. simT has at most three decimals in invariant culture, so 12.34567 is
            // written as 12.346.
            Send("{\"type\":\"decision_request\",\"seq\":" + JsonConvert.ToString(seq) + ",\"teamId\":" + JsonConvert.ToString(teamId)
                 + ",\"frame\":" + frame.ToString(CultureInfo.InvariantCulture) + ",\"simT\":" + simT.ToString("0.###", CultureInfo.InvariantCulture)
                 + "," + bodyFragment + "}");
            RequestsSent++;
            return seq;
        }

        public void Disconnect()
        {
            // Cleared even when there is no socket, so a fresh Connect waits for a new welcome.
            HandshakeComplete = false;
            if (_socket == null)
                return;
            var socket = _socket;
            // Cancelling first stops the receive loop and pending sends, and the cancelled token
            // keeps their failures out of the inbox.
            _cts.Cancel();
            _socket = null;
            // Disposal waits for CloseOutputAsync to finish, so the close frame is not cut off.
            if (socket.State == WebSocketState.Open)
                socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None)
                      .ContinueWith(_ => socket.Dispose(), TaskScheduler.Default);
            else
                socket.Dispose();
        }

        private void OnDestroy()
        {
            Disconnect();
        }

        private void Update()
        {
            // Drains everything queued since the last frame, so events fire on the main thread in
            // arrival order.
            while (_inbox.TryDequeue(out Inbound m))
            {
                if (m.transportError)
                {
                    LastError = m.text;
                    // Any transport failure, the broker closing included, ends the handshake;
                    // nothing here reconnects.
                    HandshakeComplete = false;
                }
                else
                {
                    Handle(m.text);
                }
            }
        }

        private void Handle(string json)
        {
            JObject m;
            // Text that is not a JSON object counts as a decision error and is skipped.
            try { m = JObject.Parse(json); }
            catch (Exception ex)
            {
                DecisionErrors++;
                LastError = "unreadable broker message: " + ex.Message;
                return;
            }

            // Read once for every case; it is null when the message has no teamId.
            string teamId = (string)m["teamId"];
            switch ((string)m["type"])
            {
                case "welcome":
                    // A missing mode defaults to "async" and a missing interval to 0.
                    Mode = (string)m["mode"] ?? "async";
                    DecisionIntervalSec = (float?)m["decisionIntervalSec"] ?? 0f;
                    HandshakeComplete = true;
                    break;
                case "assignments":
                    ResponsesReceived++;
                    // Only assignments are checked for staleness; no_decision replies pass through
                    // whatever their seq.
                    if (IsStale(teamId, (string)m["seq"]))
                    {
                        StaleIntents++;
                        OnNoDecision?.Invoke(teamId, "stale");
                        break;
                    }
                    // as JArray yields null when assignments is missing or not an array, and
                    // Translate then returns an empty array.
                    OnAssignments?.Invoke(teamId, Translate(teamId, m["assignments"] as JArray));
                    break;
                case "no_decision":
                    ResponsesReceived++;
                    OnNoDecision?.Invoke(teamId, (string)m["reason"] ?? "no decision");
                    break;
                case "error":
                    DecisionErrors++;
                    LastError = (string)m["message"] ?? "broker error";
                    OnNoDecision?.Invoke(teamId, "error: " + LastError);
                    break;
                default:
                    DecisionErrors++;
                    LastError = "unknown broker message type " + (string)m["type"];
                    break;
            }
        }

        private bool IsStale(string teamId, string seq)
        {
            int latest, n;
            // An unknown team or a missing teamId or seq counts as not stale, so such replies
            // still go through.
            if (teamId == null || seq == null || !_latestRequest.TryGetValue(teamId, out latest)) return false;
            int dash = seq.LastIndexOf('-');
            // Only the number after the last dash is compared, so dashed team ids still parse:
            // "red-a-3" is stale when the latest is 5 and not when it is 3.
            return dash >= 0 && int.TryParse(seq.Substring(dash + 1), out n) && n < latest;
        }

        private IntentAssignment[] Translate(string teamId, JArray wire)
        {
            var list = new List<IntentAssignment>();
            if (wire == null)
                return list.ToArray();
            foreach (JToken t in wire)
            {
                string tankId = (string)t["tankId"];
                AgentIntent intent;
                // A tank belongs to the team only if its id starts with the team id and a dash:
                // team "red" accepts "red-2" but not "redx-2" or "blue-2". Intent strings unknown
                // to AgentIntents are rejected too.
                if (string.IsNullOrEmpty(tankId) || !tankId.StartsWith(teamId + "-", StringComparison.Ordinal)
                    || !AgentIntents.TryFromWire((string)t["intent"], out intent))
                {
                    RejectedAssignments++;
                    continue;
                }
                // appliedSimTime stays 0 here.
                list.Add(new IntentAssignment
                {
                    tankId = tankId,
                    intent = intent,
                    targetRef = (string)t["targetRef"],
                    rationale = (string)t["rationale"],
                    fromBroker = true,
                });
            }
            return list.ToArray();
        }

        private void Send(string json)
        {
            // Copied to locals, so the queued send keeps this connection even if the fields are
            // swapped before it runs.
            var socket = _socket;
            var cts = _cts;
            if (socket == null)
                return;
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            // Unwrap makes the chain wait for the async send itself, not just for the lambda to
            // hand back its task.
            lock (_sendLock)
                _sendChain = _sendChain.ContinueWith(async _ =>
                {
                    try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cts.Token); }
                    catch (Exception ex)
                    {
                        if (!cts.IsCancellationRequested)
                            _inbox.Enqueue(new Inbound { text = "send failed: " + ex.Message, transportError = true });
                    }
                }, TaskScheduler.Default).Unwrap();
        }

        private async Task ReceiveLoop(ClientWebSocket socket, CancellationToken ct)
        {
            // 16 KB per read; a longer message arrives in pieces that build up in the stream until
            // EndOfMessage.
            var buffer = new byte[16 * 1024];
            var message = new System.IO.MemoryStream();
            while (!ct.IsCancellationRequested)
            {
                // Throws on cancellation or socket failure; Connect's catch handles both.
                WebSocketReceiveResult r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    // A close frame is reported as a transport error and ends the loop.
                    _inbox.Enqueue(new Inbound { text = "broker closed the connection", transportError = true });
                    return;
                }
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage)
                    continue;
                // GetBuffer avoids a copy; the stream's length, not the buffer's capacity, bounds
                // the decode.
                _inbox.Enqueue(new Inbound { text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length) });
                // Reset so the next message starts empty while the same buffer is reused.
                message.SetLength(0);
            }
        }
    }
}
