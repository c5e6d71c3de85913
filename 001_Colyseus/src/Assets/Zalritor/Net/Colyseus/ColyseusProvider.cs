/*
 * Implements a PUN-style networking API on top of a Colyseus room, translating each call into a
 * named room message and each incoming message back into PUN-style state and callbacks.
 * ConnectUsingSettings runs ConnectFlow, which creates the client, reports the connection and
 * starts polling the HTTP room list. A join goes through JoinInternal, is guarded by a
 * JoinSessionGate, and is completed by JoinFlow. JoinFlow waits on the matchmaking task with a
 * timeout, installs _room, registers the message handlers and starts serializer and ping
 * coroutines bound to that room instance. The handlers update _players, _viewsById and
 * _currentRoom and fan callbacks out with SendMessage to PhotonNetwork.SendMonoMessageTargets. A
 * local Instantiate creates its view at once under a negative id and rebinds it when the server's
 * spawn echo arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.Networking;
using Zalritor.SOA;
using Colyseus;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zalritor.Net.Colyseus.Wire;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Zalritor.Net.Colyseus
{
    /// <summary>
    /// Colyseus-backed implementation of <see cref="INetworkProvider"/>. Every operation is
    /// a typed JSON message defined in Wire/.
    /// </summary>
    public class ColyseusProvider : INetworkProvider
    {
        /// <summary>
        /// Prefixes the log output and is also the name of the hidden host GameObject that
        /// EnsureCoroutineHost creates.
        /// </summary>
        private const string TAG = "[ColyseusProvider]";
        /// <summary>
        /// JoinFlow measures this against realtimeSinceStartup, so Time.timeScale does not stretch
        /// it; after it expires the join is reported as failed and handed to AbandonLateJoin.
        /// </summary>
        private const float JoinMatchmakeTimeoutSecs = 30f;

        /// <summary>
        /// Base URL for the client and for the room-list request; RoomListPollLoop trims a trailing
        /// slash before appending the path.
        /// </summary>
        private readonly string _endpoint;
        /// <summary>
        /// May be null: Instantiate then falls back to Resources, while SpawnView skips the spawn.
        /// </summary>
        private readonly NetworkPrefabRegistry _prefabs;
        /// <summary>
        /// May be null or non-positive, in which case SerializeTickLoop uses 10 sends per second.
        /// </summary>
        private readonly IntVar _sendRateVar;

        /// <summary>
        /// Created once in ConnectFlow; Disconnect does not clear it, so a later join does not
        /// auto-connect again.
        /// </summary>
        private ColyseusClient _client;
        /// <summary>
        /// The installed room; non-null is what InRoom reports and what SendAsync requires. The
        /// serializer and ping loops compare against it by reference to know when to stop.
        /// </summary>
        private ColyseusRoom<global::Colyseus.NoState> _room;
        /// <summary>
        /// ConnectUsingSettings ignores calls while either flag is set; ConnectFlow clears
        /// _connecting and sets _connected in the same step.
        /// </summary>
        private bool _connecting;
        private bool _connected;

        /// <summary>
        /// Both defaults are replaced in ConnectFlow from the game version; an empty _gameKey makes
        /// BuildJoinOptionsDict omit the "game" option.
        /// </summary>
        private string _roomName = "zalritor";
        private string _gameKey = "";

        /// <summary>
        /// Stays 0 until the first welcome message; the next welcome overwrites it, and leaving
        /// does not reset it.
        /// </summary>
        private int _localActorId;
        /// <summary>
        /// Null until a welcome or roster names a master; while null, IsMasterClient is false.
        /// </summary>
        private int? _masterActorId;

        /// <summary>
        /// A single Room object reused across joins; CurrentRoom hands it out only while _room is
        /// set, and JoinFlow resets its name, properties and capacity on each install.
        /// </summary>
        private readonly Room _currentRoom = new Room("", 16);
        /// <summary>
        /// Keyed by actor id and rebuilt wholesale by UpdateRoster on every welcome or roster
        /// message.
        /// </summary>
        private readonly Dictionary<int, PhotonPlayer> _players = new Dictionary<int, PhotonPlayer>();
        /// <summary>
        /// Negative keys are pending local views from Instantiate; non-negative keys are the
        /// server-assigned ids that rpc, stream, despawn and ownership messages refer to.
        /// </summary>
        private readonly Dictionary<int, PhotonView> _viewsById = new Dictionary<int, PhotonView>();

        private readonly List<KeyValuePair<int, ViewBacklogEntry>> _pendingBacklog =
            new List<KeyValuePair<int, ViewBacklogEntry>>();

        // Counter for pending-local viewIDs; negated on use so pending views never collide
        // with server-assigned viewIds.
        private int _pendingLocalViewSeq = 1;

        // Live pending-locals: the temporary viewId and the prefab it was instantiated from.
        // Populated on Instantiate, drained on the matching `spawn` echo. Iteration order is spawn order.
        internal readonly struct PendingLocalView
        {
            public readonly int PendingViewId;
            public readonly string PrefabName;
            public PendingLocalView(int pendingViewId, string prefabName)
            {
                PendingViewId = pendingViewId;
                PrefabName = prefabName;
            }
        }
        /// <summary>
        /// TryRebindLocalView claims the first entry with a matching prefab. Two instantiates of
        /// the same prefab are therefore paired with their echoes in the order they were sent.
        /// </summary>
        private readonly List<PendingLocalView> _pendingLocalViews = new List<PendingLocalView>();

        /// <summary>
        /// Starts empty so GetRoomList never returns null; each successful parse replaces the whole
        /// array.
        /// </summary>
        private RoomInfo[] _roomListCache = Array.Empty<RoomInfo>();
        // Guards the join phase against a second join arriving while the first is still in flight.
        private readonly JoinSessionGate _joinGate = new JoinSessionGate();
        /// <summary>
        /// Created lazily by EnsureCoroutineHost; every coroutine in this class runs on it.
        /// </summary>
        private MonoBehaviour _coroutineHost;

        // Throttle store for "stream miss" warnings, keyed by viewId.
        private readonly Dictionary<int, double> _streamMissLastWarn = new Dictionary<int, double>();

        /// <summary>
        /// Prevents a second poll loop from starting when ConnectFlow runs again; the loop clears
        /// it when it exits.
        /// </summary>
        private bool _roomListPolling;
        /// <summary>
        /// Updated by OnPong; 0 until the first pong arrives.
        /// </summary>
        private int _lastPingMs;
        /// <summary>
        /// Overwritten by each ping PingLoop sends, so a pong is timed against the most recent
        /// ping.
        /// </summary>
        private double _lastPingSentAt;

        /// <summary>
        /// Only stores dependencies; no network activity happens until ConnectUsingSettings.
        /// </summary>
        public ColyseusProvider(string endpoint, NetworkPrefabRegistry prefabs, IntVar sendRateVar)
        {
            _endpoint = endpoint;
            _prefabs = prefabs;
            _sendRateVar = sendRateVar;
        }

        // ---------------------------------------------------------------------
        // Connection lifecycle
        // ---------------------------------------------------------------------

        public void ConnectUsingSettings(string gameVersion)
        {
            // Repeated calls while a connect is pending or already done return without effect.
            if (_connected || _connecting) return;
            _connecting = true;
            EnsureCoroutineHost();
            // ConnectFlow has no yield before setting up the client, so StartCoroutine runs it to
            // completion within this call.
            _coroutineHost.StartCoroutine(ConnectFlow(gameVersion));
        }

        /// <summary>
        /// Unlike LeaveRoom, this does not clear _room, the views or the roster here; it only sends
        /// the leave and drops the connection flags.
        /// </summary>
        public void Disconnect()
        {
            // A user-initiated disconnect invalidates any join still in flight.
            _joinGate.InvalidateSession();
            // Outside a room there is nothing to leave, but the disconnect callback below still
            // fires.
            if (_room != null)
            {
                _room.Leave();
            }
            // Clearing _connected also ends RoomListPollLoop the next time it checks the flag.
            _connected = false;
            _connecting = false;
            DispatchPunMessage("OnDisconnectedFromPhoton");
        }

        public bool IsConnected => _connected;
        /// <summary>
        /// No separate readiness phase exists, so this reports the same value as IsConnected.
        /// </summary>
        public bool IsConnectedAndReady => _connected;

        public ConnectionState ConnectionState
        {
            get
            {
                // While connecting returns Connecting; otherwise returns Disconnected.
                if (!_connected) return _connecting ? ConnectionState.Connecting : ConnectionState.Disconnected;
                return ConnectionState.Connected;
            }
        }

        public ClientState ConnectionStateDetailed
        {
            get
            {
                // Collapses to two states: Joined is reported whenever connected, even outside a
                // room.
                if (!_connected) return ClientState.Disconnected;
                return ClientState.Joined;
            }
        }

        // ---------------------------------------------------------------------
        // Room lifecycle
        // ---------------------------------------------------------------------

        public void CreateRoom(string roomName, RoomOptions options, TypedLobby lobby)
        {
            // The lobby argument is ignored here and in JoinOrCreateRoom.
            JoinInternal(JoinMode.Create, roomName, options);
        }

        public void JoinRoom(string roomName)
        {
            // With a null or empty name, JoinFlow's mode switch falls through to JoinOrCreate on
            // _roomName.
            JoinInternal(JoinMode.JoinById, roomName, null);
        }

        public void JoinRandomRoom()
        {
            // No options are passed, so BuildJoinOptions asks the server for 16 clients.
            JoinInternal(JoinMode.JoinOrCreate, null, null);
        }

        public void JoinOrCreateRoom(string roomName, RoomOptions options, TypedLobby lobby)
        {
            JoinInternal(JoinMode.JoinOrCreate, roomName, options);
        }

        private enum JoinMode { Create, JoinById, JoinOrCreate }

        /// <summary>
        /// Teardown runs synchronously: after it returns there is no room, no tracked view and no
        /// roster.
        /// </summary>
        public void LeaveRoom()
        {
            // Invalidate before anything else: a late join completing from now on must be
            // discarded and its connection closed, not installed as _room.
            _joinGate.InvalidateSession();
            if (_room != null)
            {
                // A failed leave send is only logged, so the local teardown below still happens.
                try { _room.Leave(); }
                catch (Exception ex) { Debug.LogWarning($"{TAG} LeaveRoom send failed: {ex.Message}"); }
            }
            // Clearing _room first makes SendAsync a no-op and ends the serializer and ping loops
            // bound to the old room at their next iteration.
            _room = null;
            // Views are destroyed before the pending list is cleared; the pending entries point at
            // views in the same table.
            DestroyAllViews();
            _pendingLocalViews.Clear();
            // The local and master actor ids are kept until the next welcome.
            _players.Clear();
            // Dispatched even when no room was joined.
            DispatchPunMessage("OnLeftRoom");
        }

        /// <summary>
        /// Tear down every tracked view. Used on `LeaveRoom` and on `room.OnLeave`.
        /// </summary>
        private void DestroyAllViews()
        {
            // Unity's Object.Destroy defers the actual destruction to the end of the frame, but
            // the table is emptied immediately below.
            foreach (KeyValuePair<int, PhotonView> kv in _viewsById)
            {
                PhotonView v = kv.Value;
                // Unity's overloaded null check skips views whose GameObject was already
                // destroyed.
                if (v != null && v.gameObject != null) UnityEngine.Object.Destroy(v.gameObject);
            }
            _viewsById.Clear();
        }

        // ---------------------------------------------------------------------
        // Query state
        // ---------------------------------------------------------------------

        public RoomInfo[] GetRoomList()
        {
            // Populated by RoomListPollLoop.
            return _roomListCache;
        }

        /// <summary>
        /// Returns null outside a room even though _currentRoom itself persists.
        /// </summary>
        public Room CurrentRoom => _room == null ? null : _currentRoom;

        public bool InRoom => _room != null;
        /// <summary>
        /// Compares ids, so this becomes true only after a welcome, roster or masterSwitched
        /// message names the local actor.
        /// </summary>
        public bool IsMasterClient => _masterActorId.HasValue && _masterActorId.Value == _localActorId;

        /// <summary>
        /// Null before the first welcome and after LeaveRoom clears the roster.
        /// </summary>
        public PhotonPlayer LocalPlayer => _players.TryGetValue(_localActorId, out var p) ? p : null;
        public PhotonPlayer[] OtherPlayers
        {
            get
            {
                var list = new List<PhotonPlayer>(_players.Count);
                // Builds a fresh array on each call; the order follows dictionary enumeration.
                foreach (var kv in _players) if (kv.Key != _localActorId) list.Add(kv.Value);
                return list.ToArray();
            }
        }
        public PhotonPlayer[] PlayerList
        {
            get
            {
                // Includes the local player; like OtherPlayers, each call allocates a new array.
                var arr = new PhotonPlayer[_players.Count];
                int i = 0;
                foreach (var kv in _players) arr[i++] = kv.Value;
                return arr;
            }
        }
        public PhotonPlayer GetPlayerById(int actorId)
            => _players.TryGetValue(actorId, out var p) ? p : null;

        /// <summary>
        /// Counts pending negative-id views as well as server-assigned ones.
        /// </summary>
        public int SpawnedViewCount => _viewsById.Count;

        // ---------------------------------------------------------------------
        // World object lifecycle
        // ---------------------------------------------------------------------

        public GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data)
        {
            // Optimistic local instantiate: GameObject exists THIS frame. Server broadcast + viewId rebind on echo.
            GameObject go = null;
            // The registry is tried first and Resources second; SpawnView uses only the registry.
            GameObject prefab = _prefabs != null ? _prefabs.Resolve(prefabName) : null;
            if (prefab == null) prefab = Resources.Load<GameObject>(prefabName);

            if (prefab != null)
            {
                go = UnityEngine.Object.Instantiate(prefab, position, rotation);
                var pv = go.GetComponent<PhotonView>();
                // Prefabs without a PhotonView get one added so the view can still be tracked and
                // rebound.
                if (pv == null) pv = go.AddComponent<PhotonView>();
                // Negative viewId marks this as pre-server; rebound on the echoed `spawn`.
                // A monotonic counter gives each pending view a unique key.
                int pendingViewId = -_pendingLocalViewSeq++;
                // Until the echo arrives, rpc and stream messages for this object carry the
                // negative id.
                pv.viewID = pendingViewId;
                // Views created in this client are owned by us, so SerializeTickLoop streams them.
                pv.ownerId = _localActorId;
                pv.instantiationData = data;
                // Tracked under the pending id so the serializer picks it up immediately.
                _viewsById[pendingViewId] = pv;
                // Remember pendingViewId → prefabName so the rebind can pair this view with
                // the next spawn echo for that prefab.
                _pendingLocalViews.Add(new PendingLocalView(pendingViewId, prefabName));
                // Fire OnPhotonInstantiate locally before the server round-trip lands.
                var localInfo = new PhotonMessageInfo(LocalPlayer, (double)ServerTimestamp, pv);
                // DontRequireReceiver lets prefabs with no handler instantiate silently.
                go.SendMessage("OnPhotonInstantiate", localInfo, SendMessageOptions.DontRequireReceiver);
            }
            else
            {
                // No object is created locally; the message below is still sent, so other clients
                // may still spawn it.
                Debug.LogWarning($"{TAG} prefab '{prefabName}' missing from registry AND Resources; server-spawn only.");
            }

            // Fire and forget; the server-assigned viewId arrives via the echoed `spawn` and rebinds.
            SendAsync("instantiate", new InstantiateOut
            {
                prefabName = prefabName,
                position = Vec3.From(position),
                rotation = Quat.From(rotation),
                data = data,
            });
            // go is null when neither lookup found the prefab. The instantiate message goes out
            // only while _room is set, because SendAsync drops sends outside a room.
            return go;
        }

        public void SendRpc(PhotonView view, string methodName, PhotonTargets target, object[] parameters)
        {
            // A null view is dropped before anything runs locally or is sent.
            if (view == null) return;
            // Buffered targets collapse to their unbuffered wire names; see TargetToWire.
            string targetWire = TargetToWire(target);
            // As in PUN, an RPC to All / AllBuffered also runs locally right away.
            if (target == PhotonTargets.All || target == PhotonTargets.AllBuffered)
            {
                // The local run uses the local actor id as sender and happens before the message
                // is queued.
                InvokeRpcLocal(view, methodName, parameters, _localActorId);
            }
            // A null parameter array is sent as an empty one so the receiver's AlignArgs sees zero
            // arguments.
            SendAsync("rpc", new RpcOut
            {
                viewId = view.viewID,
                methodName = methodName,
                target = targetWire,
                args = parameters ?? Array.Empty<object>(),
            });
        }

        /// <summary>
        /// Unlike SendRpc, nothing is invoked locally, even when the target is the local player.
        /// </summary>
        public void SendRpcToPlayer(PhotonView view, string methodName, PhotonPlayer target, object[] parameters)
        {
            // Both the view and the target player are required; otherwise nothing is sent.
            if (view == null || target == null) return;
            SendAsync("rpc", new RpcOut
            {
                viewId = view.viewID,
                methodName = methodName,
                target = "TargetActor",
                targetActorId = target.ID,
                args = parameters ?? Array.Empty<object>(),
            });
        }

        /// <summary>
        /// Only sends the request; the view's ownerId changes when the server's ownership message
        /// reaches OnOwnership.
        /// </summary>
        public void OnOwnershipTransferred(PhotonView view, int newOwnerId)
        {
            if (view == null) return;
            SendAsync("transferOwnership", new TransferOwnershipOut { viewId = view.viewID, newOwnerActorId = newOwnerId });
        }

        /// <summary>
        /// Keys are stringified by HashtableToDict, and _currentRoom is not updated here; the
        /// change shows up locally only through a roomState message.
        /// </summary>
        public void SetRoomProperties(Hashtable propsToSet)
            => SendAsync("setRoomProps", new SetRoomPropsOut { props = HashtableToDict(propsToSet) });

        /// <summary>
        /// The actor id is sent as given, so this can target any player, not just the local one.
        /// </summary>
        public void SetPlayerProperties(int actorId, Hashtable propsToSet)
            => SendAsync("setPlayerProps", new SetPlayerPropsOut { actorId = actorId, props = HashtableToDict(propsToSet) });

        /// <summary>
        /// The target travels as the enum member's name string.
        /// </summary>
        public void RaiseEvent(byte eventCode, object content, RaiseEventTarget target, bool cache)
            => SendAsync("raiseEvent", new RaiseEventOut { code = eventCode, content = content, target = target.ToString(), cache = cache });

        /// <summary>
        /// Environment.TickCount is milliseconds since the machine started, and it wraps to
        /// negative values after about 24.9 days of uptime.
        /// </summary>
        public int ServerTimestamp => Environment.TickCount;
        /// <summary>
        /// Unscaled time, so pausing via timeScale does not freeze it.
        /// </summary>
        public double Time => UnityEngine.Time.unscaledTimeAsDouble;

        /// <summary>
        /// Round-trip ping in ms, measured between the last <c>ping</c> sent and the
        /// following <c>pong</c>. Returns 0 until the first pair completes.
        /// </summary>
        public int GetPing() => _lastPingMs;

        // ---------------------------------------------------------------------
        // Connection internals
        // ---------------------------------------------------------------------

        private IEnumerator ConnectFlow(string gameVersion)
        {
            // Resolve the room name and game key, cached for join options and the room-list query.
            _roomName = ColyseusBootstrap.ResolveRoomName(gameVersion);
            // The game key is cached here and later sent as the "game" join option.
            _gameKey = RoomNamespace.ForGameVersion(gameVersion);
            Log($"connecting to {_endpoint} (gameVersion={gameVersion}, room={_roomName}, game={_gameKey})");
            // The connection is reported as established as soon as the client object exists; no
            // handshake is awaited before the callbacks below.
            _client = new ColyseusClient(_endpoint);
            _connecting = false;
            _connected = true;
            // Both callbacks fire back to back, since no separate master-server phase exists.
            DispatchPunMessage("OnConnectedToPhoton");
            DispatchPunMessage("OnConnectedToMaster");

            EnsureCoroutineHost();
            // Guards against starting a second poll loop when ConnectFlow runs again while one is
            // still alive.
            if (!_roomListPolling)
            {
                _roomListPolling = true;
                _coroutineHost.StartCoroutine(RoomListPollLoop());
            }
            // The coroutine completes in its first step; it exists only to run under the host.
            yield break;
        }

        /// <summary>
        /// Polls the server's room listing for <c>_roomName</c> every 2 s while connected.
        /// </summary>
        private IEnumerator RoomListPollLoop()
        {
            // Built once, so a later change to _roomName does not affect a running loop. Trimming
            // the trailing slash avoids a double slash before "rooms".
            string url = _endpoint.TrimEnd('/') + "/rooms?roomName=" + UnityWebRequest.EscapeURL(_roomName);
            // One WaitForSeconds instance is reused for every wait.
            var wait = new WaitForSeconds(2f);
            // _connected is checked only between polls, so a request already in flight still
            // completes.
            while (_connected)
            {
                // The using block disposes each request after its result is read.
                using (var req = UnityWebRequest.Get(url))
                {
                    yield return req.SendWebRequest();
                    // Failed requests are skipped silently, and the cache keeps the previous list.
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        TryParseRoomList(req.downloadHandler.text);
                    }
                }
                yield return wait;
            }
            // Cleared only after the loop ends, so a reconnect during the final wait will not
            // start a parallel loop.
            _roomListPolling = false;
        }

        private void TryParseRoomList(string json)
        {
            try
            {
                // Expects a top-level JSON array; anything else throws and is caught below,
                // leaving the cache unchanged.
                var arr = JArray.Parse(json);
                var roomList = new List<RoomInfo>(arr.Count);
                foreach (JToken entry in arr)
                {
                    // Rooms reporting zero clients, or no clients field, are left out of the list
                    // entirely.
                    if ((((int?)entry["clients"]) ?? 0) <= 0) continue;
                    // Name prefers roomId over name, MaxPlayers defaults to 16 and IsOpen is the
                    // inverse of locked, which defaults to false.
                    var ri = new RoomInfo
                    {
                        Name = (string)(entry["roomId"] ?? entry["name"]) ?? "",
                        PlayerCount = ((int?)entry["clients"]) ?? 0,
                        MaxPlayers = ((int?)entry["maxClients"]) ?? 16,
                        IsOpen = !((bool?)entry["locked"] ?? false),
                        IsVisible = true,
                    };
                    // Room metadata becomes the listed room's custom properties, which lobby code
                    // can filter on.
                    JObject meta = entry["metadata"] as JObject;
                    if (meta != null)
                    {
                        foreach (JProperty prop in meta.Properties())
                        {
                            // JSON nulls are skipped rather than stored as null entries.
                            if (prop.Value == null || prop.Value.Type == JTokenType.Null) continue;
                            // Scalars are unwrapped to their raw values, arrays become object[]
                            // and objects become Hashtable.
                            object v = prop.Value is JValue jv ? jv.Value : prop.Value is JArray ? prop.Value.ToObject<object[]>() : prop.Value.ToObject<Hashtable>();
                            // Newtonsoft yields integers as long; in-range values are narrowed, so
                            // 42L becomes 42, while 5000000000 stays a long.
                            if (v is long lv && lv >= int.MinValue && lv <= int.MaxValue) v = (int)lv;
                            ri.CustomProperties[prop.Name] = v;
                        }
                    }
                    roomList.Add(ri);
                }
                // The array is swapped whole, so readers of GetRoomList never see a half-built
                // list.
                _roomListCache = roomList.ToArray();
                DispatchPunMessage("OnReceivedRoomListUpdate");
            }
            catch (Exception ex) { LogWarn("room-list parse failed: " + ex.Message); }
        }

        // ---------------------------------------------------------------------
        // Join
        // ---------------------------------------------------------------------

        private void JoinInternal(JoinMode mode, string roomId, RoomOptions options)
        {
            // The gate rejects a second join while one is in flight; a rejected call gets no
            // failure callback.
            if (!_joinGate.TryBeginJoin())
            {
                LogWarn($"join already in flight — duplicate {mode} request ignored");
                return;
            }
            // The old room's teardown runs before JoinFlow captures its epoch, so the invalidation
            // it performs affects only earlier joins, not this one.
            if (_room != null)
            {
                // PUN behavior is "leave then join new".
                LogWarn("JoinInternal while still in a room — leaving the old room first");
                LeaveRoom();
            }
            // ConnectFlow runs synchronously within ConnectUsingSettings, so _client is set before
            // JoinFlow starts. Game version "0" decides the room name and game key.
            if (_client == null)
            {
                LogWarn("JoinOrCreate before ConnectUsingSettings; auto-connecting");
                ConnectUsingSettings("0");
            }
            EnsureCoroutineHost();
            // JoinFlow runs up to its first yield inside this call, capturing the session epoch
            // immediately.
            _coroutineHost.StartCoroutine(JoinFlow(mode, roomId, options));
        }

        private IEnumerator JoinFlow(JoinMode mode, string roomId, RoomOptions options)
        {
            // The finally block releases the gate with EndJoin on normal completion and on each
            // yield break.
            try
            {
                // Captured before any waiting; LeaveRoom and Disconnect bump the epoch, which
                // ShouldInstall checks once the task finishes.
                int epochAtStart = _joinGate.SessionEpoch;
                var joinOptions = BuildJoinOptions(options);
                // JoinById with an empty id falls to the default arm and behaves like
                // JoinOrCreate.
                Task<ColyseusRoom<global::Colyseus.NoState>> joinTask = mode switch
                {
                    JoinMode.Create => _client.Create<global::Colyseus.NoState>(_roomName, joinOptions),
                    JoinMode.JoinById when !string.IsNullOrEmpty(roomId) => _client.JoinById<global::Colyseus.NoState>(roomId, joinOptions),
                    _ => _client.JoinOrCreate<global::Colyseus.NoState>(_roomName, joinOptions),
                };

                // Matchmake must terminate; on timeout the attempt is abandoned and, if the
                // response lands later, its connection is closed instead of being installed.
                float deadline = UnityEngine.Time.realtimeSinceStartup + JoinMatchmakeTimeoutSecs;
                // Polls once per frame rather than awaiting, so all later state changes happen on
                // Unity's main thread.
                while (!joinTask.IsCompleted && UnityEngine.Time.realtimeSinceStartup < deadline)
                    yield return null;
                // The task is not cancelled on timeout; AbandonLateJoin keeps watching it and
                // leaves the room if it eventually connects.
                if (!joinTask.IsCompleted)
                {
                    LogWarn($"join matchmake timed out after {JoinMatchmakeTimeoutSecs}s — abandoning attempt");
                    _coroutineHost.StartCoroutine(AbandonLateJoin(joinTask));
                    // A timeout and a faulted join are reported to listeners through the same
                    // callback and cause.
                    DispatchPunMessage("OnFailedToConnectToPhoton", DisconnectCause.ExceptionOnConnect);
                    yield break;
                }
                // A join that failed or produced no room is reported and never installed.
                if (joinTask.IsFaulted || joinTask.Result == null)
                {
                    // GetBaseException unwraps the AggregateException to the underlying error
                    // message.
                    LogWarn($"JoinOrCreate failed: {joinTask.Exception?.GetBaseException().Message}");
                    DispatchPunMessage("OnFailedToConnectToPhoton", DisconnectCause.ExceptionOnConnect);
                    yield break;
                }

                // If the session moved on while the task was running, the result is discarded even
                // though the join itself succeeded.
                if (!_joinGate.ShouldInstall(epochAtStart))
                {
                    // Left/disconnected while the join response was in flight: close the
                    // connection explicitly so the player doesn't linger in that room.
                    LogWarn($"join completed after the session moved on — leaving stale room {joinTask.Result.RoomId}");
                    joinTask.Result.Leave();
                    yield break;
                }

                // From here on SendAsync works, so the room-property mirror below can actually be
                // sent.
                _room = joinTask.Result;
                _currentRoom.Name = _room.Name;
                // Properties from a previous room are cleared so they don't leak into this one.
                _currentRoom.CustomProperties.Clear();
                // Provisional; OnWelcome overwrites it with the server's maxPlayers.
                _currentRoom.MaxPlayers = options?.MaxPlayers ?? 16;
                // Seed properties are applied locally and then sent to the server straight away.
                if (options?.CustomRoomProperties != null)
                {
                    foreach (DictionaryEntry de in options.CustomRoomProperties)
                    {
                        _currentRoom.CustomProperties[de.Key] = de.Value;
                    }
                    // Mirror the seed properties to the server's room props.
                    SetRoomProperties(options.CustomRoomProperties);
                }
                // Registered after _room is assigned, so the OnLeave handler's reference check
                // matches this room.
                WireRoomCallbacks(_room);
                // Both loops are bound to this room instance and stop once _room no longer refers
                // to it.
                _coroutineHost.StartCoroutine(SerializeTickLoop(_room));
                _coroutineHost.StartCoroutine(PingLoop(_room));
            }
            finally
            {
                // Released on every exit path so a failed/timed-out join never wedges the provider.
                _joinGate.EndJoin();
            }
        }

        /// <summary>
        /// Polls each frame until the abandoned task finishes; only a successful connection needs
        /// cleaning up.
        /// </summary>
        private IEnumerator AbandonLateJoin(Task<ColyseusRoom<global::Colyseus.NoState>> joinTask)
        {
            while (!joinTask.IsCompleted) yield return null;
            // A faulted or null result has no connection to close.
            if (joinTask.Status == TaskStatus.RanToCompletion && joinTask.Result != null)
            {
                LogWarn($"abandoned join completed late — leaving room {joinTask.Result.RoomId}");
                joinTask.Result.Leave();
            }
        }

        // ---------------------------------------------------------------------
        // Local identity → join options
        // ---------------------------------------------------------------------

        /// <summary>
        /// Optional callback that supplies the local player's identity (nickname, login,
        /// chat-ban flag) to <see cref="BuildJoinOptions"/>.
        /// </summary>
        private static Func<(string nickname, string login, bool chatBanned)> _localIdentityProvider;
        /// <summary>
        /// Static, so one callback serves every provider instance; passing null removes it.
        /// </summary>
        public static void SetLocalIdentityProvider(Func<(string nickname, string login, bool chatBanned)> provider)
            => _localIdentityProvider = provider;

        /// <summary>
        /// Build the Colyseus join options dictionary from a PUN-style <see cref="RoomOptions"/>
        /// and the output of <see cref="SetLocalIdentityProvider"/>'s callback.
        /// </summary>
        private Dictionary<string, object> BuildJoinOptions(RoomOptions options)
        {
            // A missing options object yields 0 here, which BuildJoinOptionsDict turns into 16.
            var maxPlayers = options?.MaxPlayers ?? 0;
            string nickname = null, login = null;
            bool chatBanned = false;
            // Without a provider, the join goes out with no nickname or login.
            if (_localIdentityProvider != null)
            {
                try
                {
                    // An exception from the callback is logged and the join proceeds without
                    // identity fields.
                    var ident = _localIdentityProvider();
                    nickname = ident.nickname;
                    login = ident.login;
                    chatBanned = ident.chatBanned;
                }
                catch (Exception ex) { LogWarn("local identity provider threw: " + ex.Message); }
            }
            // _gameKey is the value cached by ConnectFlow, or empty before any connect.
            return BuildJoinOptionsDict(maxPlayers, nickname, login, chatBanned, _gameKey);
        }

        /// <summary>
        /// Pure mapping from identity fields to the wire dictionary. Empty / null values are
        /// dropped; <c>chatBanned</c> is only emitted when true.
        /// </summary>
        internal static Dictionary<string, object> BuildJoinOptionsDict(int maxPlayers, string nickname, string login, bool chatBanned, string game)
        {
            // For example, maxPlayers 8 gives maxClients 8, while 0 or -3 gives 16.
            var dict = new Dictionary<string, object> { ["maxClients"] = maxPlayers > 0 ? maxPlayers : 16 };
            if (!string.IsNullOrEmpty(nickname)) dict["nickname"] = nickname;
            if (!string.IsNullOrEmpty(login)) dict["login"] = login;
            // A false chatBanned is omitted rather than sent as false.
            if (chatBanned) dict["chatBanned"] = true;
            if (!string.IsNullOrEmpty(game)) dict["game"] = game;
            return dict;
        }

        // ---------------------------------------------------------------------
        // Server → client message handlers
        // ---------------------------------------------------------------------

        private void WireRoomCallbacks(ColyseusRoom<global::Colyseus.NoState> room)
        {
            // Message bodies arrive as dictionaries and are converted to typed Wire.* classes.
            room.OnMessage<Dictionary<string, object>>("welcome",    dict => OnWelcome(dict));
            // All handlers take a plain dictionary and convert it themselves; each runs whenever
            // the client library delivers a message of that name.
            room.OnMessage<Dictionary<string, object>>("roster",     dict => OnRoster(dict));
            room.OnMessage<Dictionary<string, object>>("roomState",  dict => OnRoomState(dict));
            room.OnMessage<Dictionary<string, object>>("spawn",      dict => OnSpawn(dict));
            room.OnMessage<Dictionary<string, object>>("despawn",    dict => OnDespawn(dict));
            room.OnMessage<Dictionary<string, object>>("rpc",        dict => OnRpc(dict));
            room.OnMessage<Dictionary<string, object>>("stream",     dict => OnStream(dict));
            room.OnMessage<Dictionary<string, object>>("event",      dict => OnEvent(dict));
            room.OnMessage<Dictionary<string, object>>("ownership",  dict => OnOwnership(dict));
            room.OnMessage<Dictionary<string, object>>("masterSwitched", dict => OnMasterSwitched(dict));
            room.OnMessage<Dictionary<string, object>>("pong",       dict => OnPong(dict));
            room.OnMessage<Dictionary<string, object>>("matchResult",dict => OnMatchResult(dict));

            // Handlers stay attached to rooms left earlier, so each event must check which room it
            // came from.
            room.OnLeave += (code) =>
            {
                // A late leave from a replaced room is ignored and does not tear down the current
                // room's views.
                if (!ReferenceEquals(_room, room))
                {
                    Log($"room.OnLeave code={code} for a stale room — ignored");
                    return;
                }
                Log($"room.OnLeave code={code}");
                // Unlike LeaveRoom, _players and _connected are left as they are here, while
                // listeners receive both the left and disconnected callbacks.
                _room = null;
                DestroyAllViews();
                _pendingLocalViews.Clear();
                DispatchPunMessage("OnLeftRoom");
                DispatchPunMessage("OnDisconnectedFromPhoton");
            };
            // Room errors are only logged; they neither tear down the room nor raise a callback.
            room.OnError += (code, msg) => LogWarn($"room.OnError code={code} msg={msg}");
        }

        private void OnWelcome(Dictionary<string, object> dict)
        {
            // The dictionary is round-tripped through a JObject so Newtonsoft can bind it to the
            // typed class.
            var w = JObject.FromObject(dict).ToObject<WelcomeIn>();
            // Must be set before UpdateRoster so the local player's isLocal flag and LocalPlayer
            // lookup resolve.
            _localActorId = w.actorNumber;
            _masterActorId = w.master;
            // suppressCallbacks: the initial roster is exposed through OnJoinedRoom below.
            UpdateRoster(w.roster, w.master, suppressCallbacks: true);
            // Runs after _masterActorId is set, so a client welcomed as master skips adopting the
            // server's properties.
            ApplyRoomProps(w.roomProps);
            // Replaces the provisional capacity set in JoinFlow.
            _currentRoom.MaxPlayers = w.maxPlayers;

            // Replay cached events into the same handler path the live ones take.
            if (w.cachedEvents != null)
            {
                // Cached events reach listeners before the backlog views are spawned and before
                // OnJoinedRoom.
                foreach (var ev in w.cachedEvents) DispatchEvent((byte)ev.code, ev.content, ev.senderActorId);
            }

            // Backlog: existing world objects, in spawn order.
            if (w.viewBacklog != null)
            {
                // Backlog entries owned by the local actor go through SpawnView's rebind path like
                // live spawns.
                foreach (var entry in w.viewBacklog) SpawnViewFromBacklog(entry);
            }

            Log($"welcome actor={_localActorId} master={_masterActorId} roster={w.roster?.Length ?? 0}");
            // Fired last, so listeners see the roster, properties and existing views already in
            // place.
            DispatchPunMessage("OnJoinedRoom");
        }

        private void OnRoster(Dictionary<string, object> dict)
        {
            // The previous master is captured before UpdateRoster overwrites _masterActorId.
            var r = JObject.FromObject(dict).ToObject<RosterIn>();
            int? oldMaster = _masterActorId;
            UpdateRoster(r.players, r.master);
            // For example, a master change from 3 to 5 fires the callback, while an absent master
            // does not; join and leave callbacks from UpdateRoster fire first.
            if (r.master.HasValue && r.master != oldMaster)
            {
                DispatchPunMessage("OnMasterClientSwitched", GetPlayerById(r.master.Value));
            }
        }

        private void OnRoomState(Dictionary<string, object> dict)
        {
            var r = JObject.FromObject(dict).ToObject<RoomStateIn>();
            // A master client skips adopting the properties but still receives the changed
            // callback with its own values.
            ApplyRoomProps(r.props);
            DispatchPunMessage("OnPhotonCustomRoomPropertiesChanged", _currentRoom.CustomProperties);
        }

        private void OnSpawn(Dictionary<string, object> dict)
        {
            var s = JObject.FromObject(dict).ToObject<SpawnIn>();
            // Wire vector and quaternion types are converted to Unity types before spawning.
            SpawnView(s.viewId, s.ownerActorId, s.prefabName, s.position.ToUnity(), s.rotation.ToUnity(), s.data);
        }

        private void OnDespawn(Dictionary<string, object> dict)
        {
            var d = JObject.FromObject(dict).ToObject<DespawnIn>();
            // Unknown ids are ignored, so a despawn that arrives before its spawn has no effect.
            if (_viewsById.TryGetValue(d.viewId, out var pv) && pv != null)
            {
                UnityEngine.Object.Destroy(pv.gameObject);
                _viewsById.Remove(d.viewId);
            }
        }

        private void OnRpc(Dictionary<string, object> dict)
        {
            var r = JObject.FromObject(dict).ToObject<RpcIn>();
            // An RPC for a view not yet spawned or already removed is dropped, not queued.
            if (!_viewsById.TryGetValue(r.viewId, out var pv) || pv == null)
            {
                LogWarn($"rpc miss viewId={r.viewId} method={r.methodName} (likely race; dropping)");
                return;
            }
            InvokeRpcLocal(pv, r.methodName, r.args, r.senderActorId);
        }

        private void OnStream(Dictionary<string, object> dict)
        {
            // Each stream message carries one view's encoded payload.
            var s = JObject.FromObject(dict).ToObject<StreamIn>();
            if (!_viewsById.TryGetValue(s.viewId, out var pv) || pv == null)
            {
                // Missing views are warned about at a throttled rate, since streams arrive many
                // times per second.
                WarnStreamMiss(s.viewId);
                return;
            }
            // The read-mode stream hands the decoded values to observers in the order the sender
            // wrote them.
            object[] payload = StreamSerializer.Decode(s.payload);
            var stream = new PhotonStream(false, payload);
            var info = new PhotonMessageInfo(GetPlayerById(s.senderActorId), (double)ServerTimestamp, pv);
            // The sender is looked up in the roster and may be null if the actor is not listed.
            MonoBehaviour[] observed = pv.ObservedComponents;
            if (observed == null) return;
            foreach (var m in observed)
            {
                if (m == null) continue;
                // The method is looked up by reflection on every message; components without it
                // are skipped.
                var meth = m.GetType().GetMethod("OnPhotonSerializeView", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (meth == null) continue;
                // One observer throwing does not stop the rest from reading the same stream.
                try { meth.Invoke(m, new object[] { stream, info }); }
                catch (Exception ex) { LogWarn($"OnPhotonSerializeView throw {m.GetType().Name}: {ex.Message}"); }
            }
        }

        private void OnEvent(Dictionary<string, object> dict)
        {
            var e = JObject.FromObject(dict).ToObject<EventIn>();
            // The cast to byte keeps only the low 8 bits of the code.
            DispatchEvent((byte)e.code, e.content, e.senderActorId);
        }

        private void OnOwnership(Dictionary<string, object> dict)
        {
            var o = JObject.FromObject(dict).ToObject<OwnershipIn>();
            // Ownership messages for unknown views are dropped without a callback.
            if (_viewsById.TryGetValue(o.viewId, out var pv) && pv != null)
            {
                pv.ownerId = o.newOwnerActorId;
                DispatchPunMessage("OnOwnershipTransfered", pv);
            }
        }

        private void OnMasterSwitched(Dictionary<string, object> dict)
        {
            var m = JObject.FromObject(dict).ToObject<MasterSwitchedIn>();
            _masterActorId = m.newMasterActorId;
            // Flags are updated in place on the existing player objects; the roster is not
            // rebuilt.
            foreach (var p in _players.Values) p.IsMasterClient = p.ID == m.newMasterActorId;
            DispatchPunMessage("OnMasterClientSwitched", GetPlayerById(m.newMasterActorId));
        }

        private void OnPong(Dictionary<string, object> dict)
        {
            // For example, a ping sent at 10.000 s and a pong at 10.085 s give 85 ms.
            _lastPingMs = (int)((UnityEngine.Time.unscaledTimeAsDouble - _lastPingSentAt) * 1000.0);
        }

        private void OnMatchResult(Dictionary<string, object> dict)
        {
            // The raw dictionary is forwarded unconverted to listeners.
            DispatchPunMessage("OnMatchResultColyseus", dict);
        }

        // ---------------------------------------------------------------------
        // View spawn / rebind
        // ---------------------------------------------------------------------

        private void SpawnView(int viewId, int ownerActorId, string prefabName, Vector3 pos, Quaternion rot, object data)
        {
            // Already known (e.g. already rebound from an optimistic local instantiate).
            if (_viewsById.ContainsKey(viewId)) return;

            // Only the local actor's spawns can claim a pending view; if no pending view matches,
            // a fresh object is spawned below.
            if (ownerActorId == _localActorId && TryRebindLocalView(viewId, prefabName)) return;

            // Don't create a second view for an actor that already owns a live one.
            if (ViewDedup.IsDuplicateRemoteSpawn(EnumerateViewInfos(), viewId, ownerActorId))
            {
                LogWarn($"spawn skipped: actor {ownerActorId} already owns a live view (incoming viewId={viewId} is a duplicate)");
                return;
            }

            // Resolve from the prefab registry only; a missing prefab surfaces via the warning below.
            GameObject prefab = _prefabs != null ? _prefabs.Resolve(prefabName) : null;
            // There is no Resources fallback here, unlike Instantiate.
            if (prefab == null)
            {
                LogWarn($"spawn skipped: no prefab '{prefabName}' in registry (viewId={viewId})");
                return;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            var pv = go.GetComponent<PhotonView>();
            if (pv == null) pv = go.AddComponent<PhotonView>();
            // The server id is set before the object is tracked or receives OnPhotonInstantiate.
            pv.viewID = viewId;
            pv.ownerId = ownerActorId;
            // An object[] is kept as is, a single value is wrapped (5 becomes [5]) and null stays
            // null.
            pv.instantiationData = data as object[] ?? (data != null ? new object[]{ data } : null);
            // Key by the server's cross-client-stable viewId.
            _viewsById[viewId] = pv;
            // Remote spawns are registered as callback targets so they receive DispatchPunMessage
            // broadcasts; local instantiates are not registered here.
            if (PhotonNetwork.SendMonoMessageTargets != null) PhotonNetwork.SendMonoMessageTargets.Add(go);
            // The sender reported to OnPhotonInstantiate is the owning actor, not the server.
            var info = new PhotonMessageInfo(GetPlayerById(ownerActorId), (double)ServerTimestamp, pv);
            go.SendMessage("OnPhotonInstantiate", info, SendMessageOptions.DontRequireReceiver);
        }

        /// <summary>
        /// Live <c>viewId → ownerActorId</c> snapshot of <c>_viewsById</c> for the
        /// <see cref="ViewDedup"/> policy. Skips entries whose PhotonView was destroyed.
        /// </summary>
        private IEnumerable<ViewDedup.ViewInfo> EnumerateViewInfos()
        {
            // Lazily yields entries as they are read, so the table must not change while a
            // consumer is still enumerating.
            foreach (var kv in _viewsById)
            {
                var pv = kv.Value;
                // Views whose object was destroyed are skipped, so they do not count as live
                // owners.
                if (pv == null) continue;
                yield return new ViewDedup.ViewInfo(kv.Key, pv.ownerId);
            }
        }

        /// <summary>
        /// Destroys and forgets every view the given actor owns. Called when that actor leaves the roster.
        /// </summary>
        private void DespawnViewsOwnedByActor(int actorId)
        {
            // Runs when an actor leaves the roster, so its objects vanish on this client too.
            foreach (int viewId in ViewDedup.ViewIdsOwnedByActor(EnumerateViewInfos(), actorId))
            {
                if (_viewsById.TryGetValue(viewId, out var pv) && pv != null)
                    UnityEngine.Object.Destroy(pv.gameObject);
                // The id is removed even if its object was already destroyed, keeping the table
                // free of dead entries.
                _viewsById.Remove(viewId);
            }
        }

        /// <summary>
        /// Match an incoming spawn against a pending locally-instantiated view for the same
        /// prefab and rebind it to the server's viewId.
        /// </summary>
        private bool TryRebindLocalView(int realViewId, string prefabName)
        {
            // Matches by prefab name only, since the spawn echo does not carry the pending id.
            int idx = SelectPendingLocalViewIndex(_pendingLocalViews, prefabName);
            if (idx < 0) return false;
            var pending = _pendingLocalViews[idx];
            // The entry is dropped before the view check, so a destroyed pending view cannot block
            // later matches.
            _pendingLocalViews.RemoveAt(idx);
            // When the pending object is gone, false is returned and SpawnView creates a fresh
            // object for the echo.
            if (!_viewsById.TryGetValue(pending.PendingViewId, out var pv) || pv == null)
            {
                _viewsById.Remove(pending.PendingViewId);
                return false;
            }

            // The view is re-keyed, so rpc and stream messages using the server id find it from
            // now on.
            _viewsById.Remove(pending.PendingViewId);
            pv.viewID = realViewId;
            _viewsById[realViewId] = pv;
            // Components can listen for this message to update anything that cached the negative
            // id.
            pv.gameObject.SendMessage("OnPhotonViewIdRebound", realViewId, SendMessageOptions.DontRequireReceiver);
            return true;
        }

        /// <summary>
        /// Index into <paramref name="pending"/> of the entry that should claim an incoming
        /// server spawn for <paramref name="prefabName"/>: the first entry with a matching
        /// prefab, or -1.
        /// </summary>
        internal static int SelectPendingLocalViewIndex(IReadOnlyList<PendingLocalView> pending, string prefabName)
        {
            // For example, with pending entries (-1, "Car"), (-2, "Ghost") and (-3, "Car"), a
            // "Car" spawn picks index 0.
            if (pending == null) return -1;
            for (int i = 0; i < pending.Count; i++)
            {
                // Ordinal string equality; names that differ in case do not match.
                if (pending[i].PrefabName == prefabName) return i;
            }
            return -1;
        }

        /// <summary>
        /// Backlog entries use the same spawn path as live spawn messages, including dedup and
        /// rebind.
        /// </summary>
        private void SpawnViewFromBacklog(ViewBacklogEntry entry)
            => SpawnView(entry.viewId, entry.ownerActorId, entry.prefabName,
                entry.position.ToUnity(), entry.rotation.ToUnity(), entry.data);

        /// <summary>
        /// Throttle-log a stream-for-unknown-view event, at most once per viewId every 2 s.
        /// </summary>
        private void WarnStreamMiss(int viewId)
        {
            double now = UnityEngine.Time.unscaledTimeAsDouble;
            // For example, a warning at 10.0 s suppresses another at 11.5 s, and the next one logs
            // at 12.1 s or later.
            if (_streamMissLastWarn.TryGetValue(viewId, out double last) && now - last < 2.0) return;
            // One timestamp is kept per view id; entries are not removed.
            _streamMissLastWarn[viewId] = now;
            LogWarn($"stream miss viewId={viewId} — not in _viewsById; remote object won't move. " +
                    $"known ids=[{string.Join(",", _viewsById.Keys)}]");
        }

        // ---------------------------------------------------------------------
        // Serializer
        // ---------------------------------------------------------------------

        // Periodically walks the view set and emits a `stream` op for each owned view whose
        // observed components wrote something. Rate comes from _sendRateVar (default 10/s).
        private IEnumerator SerializeTickLoop(ColyseusRoom<global::Colyseus.NoState> boundRoom)
        {
            // Stops once the room it was started for is no longer current, so a reconnect
            // doesn't leave two serializers running.
            while (ReferenceEquals(_room, boundRoom))
            {
                // Re-read each tick so a change to the variable takes effect at once: 20 gives an
                // interval of 0.05 s, and 0 or a null variable gives 0.1 s.
                int sendRate = _sendRateVar != null && _sendRateVar.Value > 0 ? _sendRateVar.Value : 10;
                float interval = 1f / sendRate;
                if (_room != null)
                {
                    // For each owned view, ask each observed component to write its current state.
                    foreach (var kv in _viewsById)
                    {
                        var pv = kv.Value;
                        // Only locally owned views are written, including pending ones, which
                        // stream under their negative id.
                        if (pv == null || pv.ownerId != _localActorId) continue;
                        if (pv.ObservedComponents == null || pv.ObservedComponents.Length == 0) continue;

                        // A write-mode stream is created per view; all observed components of the
                        // view append to it.
                        var stream = new PhotonStream(true, null);
                        var info = new PhotonMessageInfo(LocalPlayer, (double)ServerTimestamp, pv);
                        foreach (var m in pv.ObservedComponents)
                        {
                            if (m == null) continue;
                            // The same reflection lookup as OnStream, here in write mode.
                            var meth = m.GetType().GetMethod("OnPhotonSerializeView", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            if (meth == null) continue;
                            try { meth.Invoke(m, new object[] { stream, info }); }
                            catch (Exception ex) { LogWarn($"OnPhotonSerializeView write throw {m.GetType().Name}: {ex.Message}"); }
                        }
                        // Views whose observers wrote nothing produce no message this tick.
                        var arr = stream.ToArray();
                        if (arr == null || arr.Length == 0) continue;
                        // Each owned view gets its own message per tick.
                        SendAsync("stream", new StreamOut
                        {
                            viewId = pv.viewID,
                            payload = StreamSerializer.Encode(arr),
                        });
                    }
                }
                // A new wait is created each tick because the interval may change; the real period
                // is rounded up to the next frame.
                yield return new WaitForSeconds(interval);
            }
        }

        private IEnumerator PingLoop(ColyseusRoom<global::Colyseus.NoState> boundRoom)
        {
            // Pings go out every 2 s for as long as this room is current.
            var wait = new WaitForSeconds(2f);
            while (ReferenceEquals(_room, boundRoom))
            {
                // Stamped before sending so the pong's arrival time can be compared against it.
                _lastPingSentAt = UnityEngine.Time.unscaledTimeAsDouble;
                SendAsync("ping", new Wire.PingOut { });
                yield return wait;
            }
        }

        // ---------------------------------------------------------------------
        // Roster / property / event helpers
        // ---------------------------------------------------------------------

        private void UpdateRoster(RosterEntry[] roster, int? master, bool suppressCallbacks = false)
        {
            // Rebuild the player table, then fire OnPhotonPlayerConnected / OnPhotonPlayerDisconnected
            // for actors that joined or left since the previous roster.
            var previous = new Dictionary<int, PhotonPlayer>(_players);
            // The previous table is copied first because the diff below needs the old players and
            // their objects.
            _players.Clear();
            if (roster != null)
            {
                foreach (var e in roster)
                {
                    // A missing nickname becomes an empty string; the local flag relies on
                    // _localActorId already being set.
                    var p = new PhotonPlayer(e.actorId, e.nickname ?? "", e.actorId == _localActorId)
                    {
                        IsMasterClient = master.HasValue && e.actorId == master.Value,
                    };
                    if (e.props != null)
                    {
                        // Each player's properties are copied from the roster entry, replacing
                        // anything the old player object held.
                        foreach (var kv in e.props) p.CustomProperties[kv.Key] = kv.Value;
                    }
                    _players[e.actorId] = p;
                }
            }
            // Overwrites the master even with null, which makes IsMasterClient false.
            _masterActorId = master;

            // Keep Room.PlayerCount in sync with the actual roster size.
            _currentRoom.PlayerCount = _players.Count;

            // The welcome path returns here, so joining a room does not fire a connect callback
            // for each existing player.
            if (suppressCallbacks) return;

            int? localActorId = _localActorId;
            // Diffed on keys only; a player whose properties changed is neither added nor removed.
            DiffRoster(previous.Keys, _players.Keys, out var added, out var removed);
            foreach (int removedActor in removed)
            {
                // Skip the local player; local departure goes through OnLeftRoom.
                if (removedActor == localActorId) continue;
                var player = previous.TryGetValue(removedActor, out var p) ? p : new PhotonPlayer(removedActor, "", false);
                DispatchPunMessage("OnPhotonPlayerDisconnected", player);
                // Despawning follows the disconnect callback, so listeners can still reach the
                // departing player's objects.
                DespawnViewsOwnedByActor(removedActor);
            }
            foreach (int addedActor in added)
            {
                if (addedActor == localActorId) continue;
                // Newly joined players are looked up in the rebuilt table, which holds their
                // current properties.
                DispatchPunMessage("OnPhotonPlayerConnected", _players[addedActor]);
            }
        }

        /// <summary>
        /// Compute the joined/left actors between two actor-key sets without mutating either.
        /// </summary>
        public static void DiffRoster(IEnumerable<int> previous, IEnumerable<int> current, out List<int> added, out List<int> removed)
        {
            // A null input counts as an empty set, so both lists come back non-null.
            var preset = previous == null ? new HashSet<int>() : new HashSet<int>(previous);
            var curset = current == null ? new HashSet<int>() : new HashSet<int>(current);
            added = new List<int>();
            foreach (int a in curset) if (!preset.Contains(a)) added.Add(a);
            removed = new List<int>();
            // For example, previous {1,2,3} and current {2,3,4} give added [4] and removed [1];
            // order follows HashSet enumeration.
            foreach (int r in preset) if (!curset.Contains(r)) removed.Add(r);
        }

        private void ApplyRoomProps(Dictionary<string, object> props)
        {
            // A message without properties changes nothing.
            if (props == null) return;
            // The master client is the single writer of room properties and doesn't adopt them back.
            if (this.IsMasterClient) return;
            foreach (var kv in props)
            {
                // Existing keys are overwritten and keys absent from the message are kept.
                _currentRoom.CustomProperties[kv.Key] = NormalizePropValue(kv.Key, kv.Value);
            }
        }

        private object NormalizePropValue(string key, object incoming)
        {
            // Unwrap Newtonsoft JTokens to their raw values.
            if (incoming == null) return null;
            // Newtonsoft leaves nested values as tokens; they are unwrapped the same way
            // TryParseRoomList does.
            if (incoming is JToken jt)
            {
                if (jt.Type == JTokenType.Null) return null;
                // Arrays become object[] and objects become Hashtable.
                incoming = jt is JValue jv ? jv.Value : jt is JArray ? jt.ToObject<object[]>() : jt.ToObject<Hashtable>();
                if (incoming == null) return null;
            }
            // Keep the existing property's primitive type when one is already stored.
            if (_currentRoom.CustomProperties.ContainsKey(key))
            {
                object existing = _currentRoom.CustomProperties[key];
                // A stored type wins, so 2.7 arriving for an int key is stored as 3, because
                // Convert rounds instead of truncating.
                if (existing is int)    return Convert.ToInt32(incoming);
                if (existing is float)  return Convert.ToSingle(incoming);
                if (existing is double) return Convert.ToDouble(incoming);
                // A bool is kept only when both values are bools; otherwise the value falls
                // through to the rules below.
                if (existing is bool && incoming is bool) return incoming;
            }
            // Timer keys are always stored as double.
            if (key == "curTimeLeft" || key == "countdownToRace" ||
                key == "startTimeRaceCountdown" || key == "timeOfDay" ||
                key == "startTime")
            {
                // For example, a timer value of 45 arriving as a long is stored as 45.0.
                return incoming is IConvertible ? Convert.ToDouble(incoming) : incoming;
            }
            // With no stored value to follow and no timer key, numbers are narrowed to int.
            switch (incoming)
            {
                case int _: return incoming;
                case long l: return (int)l;
                case short s: return (int)s;
                case ushort us: return (int)us;
                case byte b: return (int)b;
                case sbyte sb: return (int)sb;
                case uint ui: return (int)ui;
                case ulong ul: return (int)ul;
                case bool _: return incoming;
                // Casts truncate toward zero, so 3.9 becomes 3 and -3.9 becomes -3.
                case float f: return (int)f;
                case double d: return (int)d;
                // Strings, arrays and hashtables pass through unchanged.
                default: return incoming;
            }
        }

        private void DispatchEvent(byte code, object content, int senderActorId)
        {
            // Listeners receive a single object[] of code, content and sender actor id.
            DispatchPunMessage("OnEvent", new object[] { code, content, senderActorId });
        }

        private void InvokeRpcLocal(PhotonView view, string methodName, object[] args, int senderActorId)
        {
            if (view == null) return;
            // Reading the property triggers the view's lazy initialisation of its observed components.
            _ = view.ObservedComponents;
            // The sender is looked up in the roster and may be null for an unlisted actor.
            var info = new PhotonMessageInfo(GetPlayerById(senderActorId), (double)ServerTimestamp, view);
            // Walk the GameObject's entire subtree, not just components attached to the root.
            var targets = view.GetComponentsInChildren<MonoBehaviour>(true);
            int argc = args?.Length ?? 0;
            bool dispatched = false;
            foreach (var m in targets)
            {
                if (m == null) continue;
                // Each component picks its own overload; every component declaring a matching RPC
                // method is invoked.
                var best = SelectRpcOverload(m.GetType(), methodName, argc);
                if (best == null) continue;
                // The argument array is built separately for each overload, so different overloads
                // each get args shaped to their own parameters.
                object[] invokeArgs = AlignArgs(best.GetParameters(), args, info);
                // The dispatched flag is set only when an invoke succeeds, so a single throwing
                // handler leads to the warning below.
                try { best.Invoke(m, invokeArgs); dispatched = true; }
                catch (Exception ex) { LogWarn($"RPC throw {m.GetType().Name}.{methodName}: {ex.GetBaseException().Message}"); }
            }
            if (!dispatched)
            {
                LogWarn($"RPC '{methodName}' on view={view.viewID}: no [PunRPC] method matched");
            }
        }

        /// <summary>
        /// Pick the overload of <paramref name="methodName"/> an RPC should invoke on
        /// <paramref name="type"/>, given the called argument count. Selection rule: exact
        /// arg-count match (ignoring a trailing PhotonMessageInfo param, which the caller
        /// injects); else the overload with the fewest parameters above the count; else the
        /// overload declaring the most parameters, so <see cref="AlignArgs"/> pads with defaults.
        /// </summary>
        public static MethodInfo SelectRpcOverload(Type type, string methodName, int argCount)
        {
            // A null type has no methods to select.
            if (type == null) return null;
            MethodInfo exact = null, nearestMore = null, mostParams = null;
            int nearestMoreParams = int.MaxValue, mostParamsCount = -1;
            // Covers public and non-public instance methods; other names and untagged methods are
            // skipped.
            foreach (var cand in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (cand.Name != methodName || !IsPunRpc(cand)) continue;
                var ps = cand.GetParameters();
                // A trailing PhotonMessageInfo parameter does not count toward the arity.
                int declared = ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo)
                    ? ps.Length - 1 : ps.Length;
                // The first exact match found wins among exact matches.
                if (declared == argCount && exact == null) exact = cand;
                // The strict comparison keeps the first candidate among overloads of equal size.
                if (declared >= argCount && declared < nearestMoreParams) { nearestMoreParams = declared; nearestMore = cand; }
                if (declared > mostParamsCount) { mostParamsCount = declared; mostParams = cand; }
            }
            // For Foo(int) and Foo(int, string, PhotonMessageInfo): one arg selects Foo(int), two
            // select the second overload, and three fall to the most-params overload, which takes
            // the first two.
            return exact ?? nearestMore ?? mostParams;
        }

        private static bool IsPunRpc(MethodInfo m)
        {
            // Accept both PunRPC and RPC attributes by attribute type name.
            foreach (var attr in m.GetCustomAttributes(true))
            {
                // Matched by type name, so any attribute class with one of these names counts,
                // whatever its namespace.
                string n = attr.GetType().Name;
                if (n == "PunRPCAttribute" || n == "RPCAttribute" || n == "PunRPC" || n == "RPC") return true;
            }
            return false;
        }

        /// <summary>
        /// Match sender-supplied args to the receiver's parameter shape, passing available args
        /// and the trailing PhotonMessageInfo if declared. Missing positions get null/default.
        /// </summary>
        private static object[] AlignArgs(ParameterInfo[] parms, object[] args, PhotonMessageInfo info)
        {
            object[] wire = args ?? Array.Empty<object>();
            // The message info parameter is recognised only in the last position.
            bool hasInfo = parms.Length > 0 && parms[parms.Length - 1].ParameterType == typeof(PhotonMessageInfo);
            // Surplus wire args beyond the declared parameters are ignored.
            int sourceParams = hasInfo ? parms.Length - 1 : parms.Length;
            var result = new object[parms.Length];
            for (int i = 0; i < sourceParams; i++)
            {
                // For parameters (int, string, PhotonMessageInfo) and args [7], the result is [7,
                // null, info].
                object src = i < wire.Length ? wire[i] : null;
                result[i] = CoerceArg(src, parms[i].ParameterType);
            }
            if (hasInfo) result[parms.Length - 1] = info;
            return result;
        }

        /// <summary>
        /// Convert an RPC arg to the declared parameter type: JTokens via
        /// <c>ToObject</c>, otherwise via <see cref="Convert.ChangeType(object, Type)"/>.
        /// </summary>
        private static object CoerceArg(object src, Type targetType)
        {
            // A missing value-type argument becomes its default, such as 0 for int.
            if (src == null)
                return targetType.IsValueType ? Activator.CreateInstance(targetType) : (object)null;
            // Args that already have the right type pass through without conversion.
            if (targetType.IsInstanceOfType(src)) return src;

            if (src is JToken jt)
            {
                // A JToken is converted with Newtonsoft first; if that throws, Convert is tried.
                try { return jt.ToObject(targetType); }
                catch { /* fall through to Convert.ChangeType */ }
            }

            // For example, a long 5 bound to an int parameter becomes 5, and 2 bound to an enum
            // parameter becomes that enum's member with value 2.
            try { return targetType.IsEnum ? Enum.ToObject(targetType, src) : Convert.ChangeType(src, targetType); }   // an enum arrives as its number
            catch { return src; /* let the caller's Invoke throw with its own context */ }
        }

        /// <summary>
        /// Buffered targets map to their unbuffered names, and any target not listed is sent as
        /// "All".
        /// </summary>
        private string TargetToWire(PhotonTargets t) => t switch
        {
            PhotonTargets.All          => "All",
            PhotonTargets.AllBuffered  => "All",
            PhotonTargets.Others       => "Others",
            PhotonTargets.OthersBuffered => "Others",
            PhotonTargets.AllViaServer => "AllViaServer",
            PhotonTargets.AllBufferedViaServer => "AllViaServer",
            PhotonTargets.MasterClient => "MasterClient",
            _ => "All",
        };

        private static Dictionary<string, object> HashtableToDict(Hashtable t)
        {
            var d = new Dictionary<string, object>();
            if (t == null) return d;
            // Keys are stringified, so 1 and "1" end up under one key, and the one enumerated
            // later wins.
            foreach (DictionaryEntry de in t) d[de.Key.ToString()] = de.Value;
            return d;
        }

        private Task SendAsync(string type, object payload)
        {
            // Outside a room nothing is sent and the caller gets a completed task.
            if (_room == null) return Task.CompletedTask;
            // Only a synchronous throw is caught here; callers in this class discard the returned
            // task.
            try { return _room.Send(type, payload); }
            catch (Exception ex) { LogWarn($"send '{type}' threw: {ex.Message}"); return Task.CompletedTask; }
        }

        private void DispatchPunMessage(string method, object arg = null)
        {
            // Fan out to every GameObject registered in PhotonNetwork.SendMonoMessageTargets.
            // The set is snapshotted into a fresh list so a callback that mutates it, or
            // dispatches again, doesn't break the iteration.
            var src = PhotonNetwork.SendMonoMessageTargets;
            // Without a registered target set, no callbacks are delivered.
            if (src == null) return;

            foreach (var go in new List<GameObject>(src))
            {
                // Targets destroyed since registration are skipped by Unity's null check.
                if (go == null) continue;
                // A null argument selects the parameterless SendMessage overload.
                if (arg == null) go.SendMessage(method, SendMessageOptions.DontRequireReceiver);
                else             go.SendMessage(method, arg, SendMessageOptions.DontRequireReceiver);
            }
        }

        private void EnsureCoroutineHost()
        {
            // Only one host object is created per provider.
            if (_coroutineHost != null) return;
            var go = new GameObject(TAG);
            // The host survives scene loads, so connection, join and serializer coroutines keep
            // running.
            UnityEngine.Object.DontDestroyOnLoad(go);
            // The host component exists only to run coroutines.
            _coroutineHost = go.AddComponent<ColyseusProviderHost>();
        }

        /// <summary>
        /// Both helpers add TAG to the message before writing it to Unity's console.
        /// </summary>
        private static void Log(string m) => Debug.Log(TAG + " " + m);
        private static void LogWarn(string m) => Debug.LogWarning(TAG + " " + m);
    }
}
