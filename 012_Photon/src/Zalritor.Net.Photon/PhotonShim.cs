using System;
using System.Collections.Generic;
using UnityEngine;
using ExitGames.Client.Photon;

// Short-form extensions and convenience helpers layered on top of the network
// provider shim, so call-sites can keep using the familiar PhotonNetwork / PhotonView
// idioms. Things in here are convenience wrappers around INetworkProvider — none of
// them perform transport-level work themselves.

#region Attributes (PunRPC / RPC)

/// <summary>
/// [PunRPC] marks a MonoBehaviour method as callable via
/// PhotonView.RPC(name, target, params).
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public class PunRPC : Attribute { }

/// <summary>
/// SendRpc accepts this attribute the same way as PunRPC.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public class RPC : Attribute { }

#endregion

#region String / collection helpers

public static class PhotonSupportExtensions
{
    /// <summary>ToString helper that prints a dictionary as {key=value, ...} —
    /// useful for debugging event content.</summary>
    public static string ToStringFull(this System.Collections.IDictionary dict)
    {
        // Returns the text "null" rather than throwing, so this can go straight into log lines.
        if (dict == null) return "null";
        var sb = new System.Text.StringBuilder("{");
        bool first = true;
        foreach (System.Collections.DictionaryEntry e in dict)
        {
            if (!first) sb.Append(", ");
            // StringBuilder appends nothing for a null value, so a null entry prints as "key=".
            sb.Append(e.Key).Append('=').Append(e.Value);
            first = false;
        }
        return sb.Append('}').ToString();
    }
}

#endregion

#region PhotonNetwork adapter shim — server config object

/// <summary>
/// Minimal ServerSettings holder. Call sites use this at application boot to
/// override AppID / PreferredRegion / server address without touching provider plumbing.
/// </summary>
public class PhotonServerSettings
{
    public string AppID = "";
    public CloudRegionCode PreferredRegion = CloudRegionCode.us;
    public string ServerAddress = "";
    public int ServerPort = 0;
}

#endregion

#region NetworkProvider singleton

/// <summary>
/// Global holder for the active INetworkProvider. Static on purpose — mirrors Photon's
/// PhotonNetwork singleton pattern so call sites don't have to thread a provider reference
/// through every method.
/// </summary>
public static class NetworkProvider
{
    private static INetworkProvider _current;

    /// <summary>Active provider; never null. Defaults to NoOpProvider.</summary>
    public static INetworkProvider Current
    {
        get
        {
            // Created lazily on first read. Assigning null makes the next read create a new
            // NoOpProvider, so local player state such as NickName starts over.
            if (_current == null) _current = new NoOpProvider();
            return _current;
        }
        set { _current = value; }
    }
}

#endregion

#region NoOpProvider — offline-mode network provider

/// <summary>
/// Minimal INetworkProvider that accepts all calls as no-ops but keeps local state consistent.
/// Used in offline/dev mode when no other provider is explicitly installed.
/// </summary>
public class NoOpProvider : INetworkProvider
{
    private const string TAG = "[NoOpProvider]";
    /// <summary>
    /// ID 1 is the only id GetPlayerById resolves. Because this player is also in PlayerList with
    /// IsMasterClient set, PhotonNetwork.masterClient returns it.
    /// </summary>
    private readonly PhotonPlayer _local = new PhotonPlayer(1, "LocalNoOp", true) { IsMasterClient = true };

    private void Trace(string msg) => UnityEngine.Debug.Log($"{TAG} {msg}");

    public void ConnectUsingSettings(string gameVersion) => Trace($"ConnectUsingSettings(gameVersion={gameVersion})");

    public void Disconnect() => Trace("Disconnect()");

    public bool IsConnected => false;
    public bool IsConnectedAndReady => false;
    public ConnectionState ConnectionState => ConnectionState.Disconnected;
    public ClientState ConnectionStateDetailed => ClientState.Disconnected;

    public void CreateRoom(string roomName, RoomOptions options, TypedLobby lobby)
        => Trace($"CreateRoom({roomName}, max={options?.MaxPlayers}, lobby={lobby?.Name})");

    public void JoinRoom(string roomName) => Trace($"JoinRoom({roomName})");

    public void JoinRandomRoom() => Trace("JoinRandomRoom()");

    public void JoinOrCreateRoom(string roomName, RoomOptions options, TypedLobby lobby)
        => Trace($"JoinOrCreateRoom({roomName})");

    public void LeaveRoom() => Trace("LeaveRoom()");

    /// <summary>
    /// Array.Empty returns a shared zero-length array, so nothing is allocated per call.
    /// </summary>
    public RoomInfo[] GetRoomList() => Array.Empty<RoomInfo>();
    public Room CurrentRoom => null;
    public bool InRoom => false;
    /// <summary>
    /// Reports master even though InRoom is false, so master-only code also runs offline.
    /// </summary>
    public bool IsMasterClient => true;
    public PhotonPlayer LocalPlayer => _local;
    public PhotonPlayer[] OtherPlayers => Array.Empty<PhotonPlayer>();
    /// <summary>
    /// A fresh one-element array is built on each read.
    /// </summary>
    public PhotonPlayer[] PlayerList => new[] { _local };

    /// <summary>
    /// Any other id yields null, so PhotonView.owner is null for views whose ownerId is not 1.
    /// </summary>
    public PhotonPlayer GetPlayerById(int actorId) => actorId == _local.ID ? _local : null;

    public UnityEngine.GameObject Instantiate(string prefabName, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, byte group, object[] data)
    {
        Trace($"Instantiate({prefabName}, pos={position}, dataLen={data?.Length ?? 0})");
        // prefabName is a path relative to a Resources folder. A miss returns null after a
        // warning, so callers must check the result.
        var prefab = UnityEngine.Resources.Load<UnityEngine.GameObject>(prefabName);
        if (prefab == null)
        {
            UnityEngine.Debug.LogWarning($"{TAG} Resources.Load failed for '{prefabName}'");
            return null;
        }
        var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
        // The true argument also reaches inactive children. Every view is owned by the local
        // player, so isMine holds for all of them. All views share the same data array, which is
        // not copied.
        foreach (PhotonView pv in go.GetComponentsInChildren<PhotonView>(true)) { pv.ownerId = _local.ID; pv.instantiationData = data; }
        return go;
    }

    public int SpawnedViewCount => 0;

    /// <summary>As PUN's offline mode: an RPC for everybody or for the master client runs here at once (this player is
    /// both); one for the others reaches nobody.</summary>
    public void SendRpc(PhotonView view, string methodName, PhotonTargets target, object[] parameters)
    {
        Trace($"RPC view={view?.viewID} method={methodName} target={target} args={parameters?.Length ?? 0}");
        // Calls to Others or OthersBuffered reach nobody here, since this player is the only one.
        // A null view is dropped as well, because there are no components to search. All other
        // targets run locally.
        if (view == null || target == PhotonTargets.Others || target == PhotonTargets.OthersBuffered) return;
        object[] args = parameters ?? Array.Empty<object>();
        // This is plain reflection on every call, with no cache. Cost grows with the number of
        // components and methods under the view.
        foreach (UnityEngine.MonoBehaviour mb in view.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true))
            foreach (System.Reflection.MethodInfo m in mb.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                System.Reflection.ParameterInfo[] ps = m.GetParameters();
                // Example: RPC("Hit", All, 5) against Hit(int, PhotonMessageInfo) gives
                // args.Length 1 and ps.Length 2, so withInfo is true. The && short-circuit means
                // ps[ps.Length - 1] is only read when ps has at least one entry.
                bool withInfo = ps.Length == args.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo);
                // A method matches only when all three hold: its name equals methodName, it
                // carries PunRPC or RPC, and it takes either exactly the sent arguments or those
                // plus one trailing PhotonMessageInfo. Because IsDefined is called with inherit
                // true, an override still matches when only the base method carries the attribute.
                if (m.Name != methodName || !(m.IsDefined(typeof(PunRPC), true) || m.IsDefined(typeof(RPC), true)) || (ps.Length != args.Length && !withInfo)) continue;
                // The sender is always the local player, and the timestamp is Time (unscaled
                // seconds). The caller's array is never appended to; a new array is built instead.
                object[] call = withInfo ? new List<object>(args) { new PhotonMessageInfo(_local, Time, view) }.ToArray() : args;
                try { m.Invoke(mb, call); }
                catch (System.Reflection.TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                // This leaves only the method loop, so each MonoBehaviour runs at most one
                // matching overload. Every component on the view and its children, inactive ones
                // included, still gets its turn.
                break;
            }
    }

    /// <summary>
    /// Only traces, even when the target is the local player, so RPCs sent to a specific player
    /// never run offline.
    /// </summary>
    public void SendRpcToPlayer(PhotonView view, string methodName, PhotonPlayer target, object[] parameters)
        => Trace($"RPC view={view?.viewID} method={methodName} player={target?.ID} args={parameters?.Length ?? 0}");

    public void OnOwnershipTransferred(PhotonView view, int newOwnerId)
        => Trace($"OwnershipTransfer view={view?.viewID} newOwner={newOwnerId}");

    public void SetRoomProperties(Hashtable propsToSet)
        => Trace($"SetRoomProperties(count={propsToSet?.Count ?? 0})");

    public void SetPlayerProperties(int actorId, Hashtable propsToSet)
        => Trace($"SetPlayerProperties(actor={actorId}, count={propsToSet?.Count ?? 0})");

    public void RaiseEvent(byte eventCode, object content, RaiseEventTarget target, bool cache)
        => Trace($"RaiseEvent(code={eventCode}, target={target}, cache={cache})");

    /// <summary>
    /// Environment.TickCount counts milliseconds since system start. It wraps to negative values
    /// after about 24.9 days, so compare timestamps by difference.
    /// </summary>
    public int ServerTimestamp => Environment.TickCount;
    /// <summary>
    /// Unscaled time keeps counting while Time.timeScale is 0.
    /// </summary>
    public double Time => UnityEngine.Time.unscaledTimeAsDouble;

    public int GetPing() => 0;
}

#endregion

#region PhotonMessageInfo — RPC sender metadata

/// <summary>
/// Mirrors PhotonMessageInfo. Each method that carries this struct as a
/// parameter receives info about who sent the RPC and when.
/// </summary>
public struct PhotonMessageInfo
{
    public PhotonPlayer sender;
    public double timestamp;
    public PhotonView photonView;

    public PhotonMessageInfo(PhotonPlayer sender, double timestamp, PhotonView view)
    {
        this.sender = sender;
        this.timestamp = timestamp;
        this.photonView = view;
    }
}

#endregion

#region PhotonNetwork — singleton facade

/// <summary>
/// Static facade that mirrors Photon's PhotonNetwork singleton. Forwards calls to
/// NetworkProvider.Current.
/// </summary>
public static class PhotonNetwork
{
    #region Connection state

    /// <summary>True when the provider reports a connection.
    /// Mirrors PhotonNetwork.connected.</summary>
    public static bool connected => NetworkProvider.Current.IsConnected;

    /// <summary>True when the provider reports it is connected and ready.
    /// Mirrors PhotonNetwork.connectedAndReady.</summary>
    public static bool connectedAndReady => NetworkProvider.Current.IsConnectedAndReady;

    /// <summary>Mirrors PhotonNetwork.connectionState.</summary>
    public static ConnectionState connectionState => NetworkProvider.Current.ConnectionState;

    /// <summary>Mirrors PhotonNetwork.connectionStateDetailed.</summary>
    public static ClientState connectionStateDetailed => NetworkProvider.Current.ConnectionStateDetailed;

    #endregion

    #region Room & player queries

    /// <summary>Current room as reported by the provider.
    /// Mirrors PhotonNetwork.room.</summary>
    public static Room room => NetworkProvider.Current.CurrentRoom;

    /// <summary>True when the provider reports this client is in a room.
    /// Mirrors PhotonNetwork.inRoom.</summary>
    public static bool inRoom => NetworkProvider.Current.InRoom;

    /// <summary>True when this client is the current master client of the room.
    /// Mirrors PhotonNetwork.isMasterClient.</summary>
    public static bool isMasterClient => NetworkProvider.Current.IsMasterClient;

    /// <summary>Local player record.
    /// Mirrors PhotonNetwork.player.</summary>
    public static PhotonPlayer player => NetworkProvider.Current.LocalPlayer;

    /// <summary>Other players (excludes local).
    /// Mirrors PhotonNetwork.otherPlayers.</summary>
    public static PhotonPlayer[] otherPlayers => NetworkProvider.Current.OtherPlayers;

    /// <summary>All players including local.
    /// Mirrors PhotonNetwork.playerList.</summary>
    public static PhotonPlayer[] playerList => NetworkProvider.Current.PlayerList;

    /// <summary>Server timestamp — useful for synchronized timestamps across clients.
    /// Wraps NetworkProvider.Current.ServerTimestamp.</summary>
    public static int ServerTimestamp => NetworkProvider.Current.ServerTimestamp;

    /// <summary>Provider time.
    /// Wraps NetworkProvider.Current.Time.</summary>
    public static double time => NetworkProvider.Current.Time;

    /// <summary>Round-trip ping as reported by the provider.
    /// Mirrors PhotonNetwork.GetPing().</summary>
    public static int GetPing() => NetworkProvider.Current.GetPing();

    #endregion

    /// <summary>Master client player (or null). Convenience accessor.</summary>
    public static PhotonPlayer masterClient
    {
        get
        {
            foreach (var p in NetworkProvider.Current.PlayerList)
                if (p != null && p.IsMasterClient) return p;
            return null;
        }
    }

    /// <summary>Local player's nickname (read-write via LocalPlayer.NickName).</summary>
    public static string playerName
    {
        get => NetworkProvider.Current.LocalPlayer?.NickName ?? "";
        // Assigning null stores "", which keeps the getter's "" fallback and stored values
        // consistent.
        set { var p = NetworkProvider.Current.LocalPlayer; if (p != null) p.NickName = value ?? ""; }
    }

    /// <summary>Number of players in the provider's player list.</summary>
    public static int countOfPlayers => NetworkProvider.Current.PlayerList?.Length ?? 0;

    #region Connection & room lifecycle (Photon-named aliases)

    /// <summary>Connect using the app settings (Photon style).</summary>
    public static void ConnectUsingSettings(string gameVersion) =>
        NetworkProvider.Current.ConnectUsingSettings(gameVersion);

    /// <summary>Disconnect from the server.</summary>
    public static void Disconnect() => NetworkProvider.Current.Disconnect();

    /// <summary>Create a room. Always returns true once the request is handed to the provider.</summary>
    public static bool CreateRoom(string roomName, RoomOptions options, TypedLobby lobby)
    {
        // The result is always true. Success or failure of the room request is known only through
        // the provider.
        NetworkProvider.Current.CreateRoom(roomName, options, lobby);
        return true;
    }

    /// <summary>Join an existing room by name. Always returns true once the request is handed to the provider.</summary>
    public static bool JoinRoom(string roomName)
    {
        NetworkProvider.Current.JoinRoom(roomName);
        return true;
    }

    /// <summary>Join a random available room.</summary>
    public static bool JoinRandomRoom()
    {
        NetworkProvider.Current.JoinRandomRoom();
        return true;
    }

    /// <summary>Join a room or create it if it does not exist.</summary>
    public static bool JoinOrCreateRoom(string roomName, RoomOptions options, TypedLobby lobby)
    {
        NetworkProvider.Current.JoinOrCreateRoom(roomName, options, lobby);
        return true;
    }

    /// <summary>Leave the current room.</summary>
    public static bool LeaveRoom()
    {
        NetworkProvider.Current.LeaveRoom();
        return true;
    }

    /// <summary>List rooms in the current lobby.</summary>
    public static RoomInfo[] GetRoomList() => NetworkProvider.Current.GetRoomList();

    #endregion

    #region Spawn — Photon.Instantiate style alias

    /// <summary>Instantiate a prefab on the network. Mirrors PhotonNetwork.Instantiate.
    /// Lives in Photon's static facade so call sites don't have to reach into the provider.</summary>
    public static UnityEngine.GameObject Instantiate(
        string prefabName,
        UnityEngine.Vector3 position,
        UnityEngine.Quaternion rotation,
        byte group = 0,
        object[] data = null) =>
        NetworkProvider.Current.Instantiate(prefabName, position, rotation, group, data);

    #endregion

    #region Convenience collections (debug / telemetry)

    /// <summary>Set of GameObjects registered for broadcast messages.</summary>
    public static HashSet<UnityEngine.GameObject> SendMonoMessageTargets { get; set; } = new HashSet<UnityEngine.GameObject>();

    #endregion

    /// <summary>Default send cadence — 10 per second.</summary>
    public static int sendRate { get; set; } = 10;
    /// <summary>
    /// Separate setting from sendRate, also 10 by default, and not read anywhere in this file.
    /// </summary>
    public static int sendRateOnSerialize { get; set; } = 10;

    /// <summary>Server settings used when connecting. Mirrors PhotonNetwork.PhotonServerSettings.</summary>
    public static PhotonServerSettings PhotonServerSettings { get; } = new PhotonServerSettings();
}

#endregion

#region PhotonPlayer — player record

/// <summary>
/// Mirrors PhotonPlayer: ID, NickName, IsMasterClient, IsLocal, CustomProperties (Hashtable), UserId.
/// </summary>
public class PhotonPlayer
{
    public int ID;
    public string NickName = "";
    public string UserId = "";
    public bool IsMasterClient;
    public bool IsLocal;
    public Hashtable CustomProperties = new Hashtable();

    /// <summary>Mirrors PhotonPlayer.customProperties (lowercase getter).</summary>
    public Hashtable customProperties => CustomProperties;

    /// <summary>Mirrors PhotonPlayer.name — alias for NickName.</summary>
    public string name { get => NickName; set => NickName = value; }

    public PhotonPlayer() { }

    public PhotonPlayer(int id, string nickname, bool isLocal = false)
    {
        ID = id;
        // A null nickname is stored as "", matching the field's default.
        NickName = nickname ?? "";
        IsLocal = isLocal;
    }

    /// <summary>Merge custom properties locally — mirrors PhotonPlayer.SetCustomProperties.
    /// The changes are also forwarded to the provider.</summary>
    public void SetCustomProperties(Hashtable propsToSet)
    {
        if (propsToSet == null) return;
        // Merges key by key and never removes. A null value is stored as a null entry rather than
        // deleting the key.
        foreach (System.Collections.DictionaryEntry kvp in propsToSet)
            CustomProperties[kvp.Key] = kvp.Value;
        // Forwarded with the player's ID. NoOpProvider only traces this, so offline the local
        // merge is the whole effect.
        NetworkProvider.Current?.SetPlayerProperties(ID, propsToSet);
    }

    public override string ToString() =>
        $"PhotonPlayer({ID}:{NickName}{(IsMasterClient ? ":master" : "")}{(IsLocal ? ":local" : "")})";
}

#endregion

#region PhotonStream — incremental sync helpers

/// <summary>
/// Mirrors PhotonStream. Call sites use SendNext / ReceiveNext / PeekNext to
/// append / pull sequential values into the same stream.
/// </summary>
public class PhotonStream
{
    private readonly List<object> _buffer;
    /// <summary>
    /// Only ReceiveNext advances this, and PeekNext leaves it unchanged. Past the end both return
    /// null, which looks the same as a null that was actually sent. Example: after SendNext(3), the
    /// reader gets 3, then null on every further call.
    /// </summary>
    private int _readIndex;

    /// <summary>True when the stream is in send (writing) mode — i.e. we're driving the
    /// outbound payload and will not read.</summary>
    public bool isWriting { get; private set; }

    /// <summary>True when the stream is in read (receiving) mode — i.e. remote data and
    /// we're pulling values out sequentially.</summary>
    public bool isReading => !isWriting;

    /// <summary>Create a stream pre-populated for writing (empty) or with remote data for reading.</summary>
    public PhotonStream(bool writing, object[] incoming)
    {
        isWriting = writing;
        // The incoming array is copied, so later changes to it do not affect reads. In write mode
        // incoming is ignored.
        _buffer = writing ? new List<object>() : new List<object>(incoming ?? Array.Empty<object>());
    }

    /// <summary>Append an outbound value (only valid while isWriting == true).</summary>
    public void SendNext(object obj) { if (!isWriting) return; _buffer.Add(obj); }

    /// <summary>Pull the next inbound value (only valid while isReading == true).</summary>
    public object ReceiveNext() { if (isWriting || _readIndex >= _buffer.Count) return null; return _buffer[_readIndex++]; }

    /// <summary>Peek at the next value without advancing (read mode only).</summary>
    public object PeekNext() { if (isWriting || _readIndex >= _buffer.Count) return null; return _buffer[_readIndex]; }

    /// <summary>Buffered values as an array.</summary>
    public object[] ToArray() => _buffer.ToArray();
}

#endregion

#region PhotonView — network identity component

/// <summary>
/// MonoBehaviour mirroring PhotonView. Carries the network identity of an object
/// plus the observed-components array. RPCs and ownership changes are handed to the
/// active network provider.
/// </summary>
[UnityEngine.AddComponentMenu("Zalritor/Net/PhotonView (shim)")]
public class PhotonView : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// These are serialized so ids set in scenes or prefabs survive loading.
    /// </summary>
    [SerializeField] private int _viewID;
    [SerializeField] private int _ownerId;

    // Map the legacy `ObservedComponents` name onto `_observed` so existing
    // serialized data keeps loading across the rename.
    [SerializeField] [UnityEngine.Serialization.FormerlySerializedAs("ObservedComponents")]
    private MonoBehaviour[] _observed;

    /// <summary>Mirrors PhotonView.viewID.</summary>
    public int viewID { get => _viewID; set => _viewID = value; }

    /// <summary>Mirrors PhotonView.ownerId.</summary>
    public int ownerId { get => _ownerId; set => _ownerId = value; }

    /// <summary>Mirrors PhotonView.owner (resolves to provider player record).</summary>
    public PhotonPlayer owner => NetworkProvider.Current.GetPlayerById(_ownerId);

    /// <summary>True when local player is the owner.</summary>
    public bool isMine
    {
        // False whenever there is no local player. This compares ids only, so ownerId 0 never
        // matches the NoOp local player, whose id is 1.
        get { var lp = NetworkProvider.Current.LocalPlayer; return lp != null && lp.ID == _ownerId; }
    }

    /// <summary>MonoBehaviours observed for network sync, as serialized on the component.</summary>
    public MonoBehaviour[] ObservedComponents => _observed;

    /// <summary>Optional parameters passed to the spawner.</summary>
    public object[] instantiationData;

    /// <summary>Send an RPC via the provider. Mirrors PhotonView.RPC(methodName, target, params).</summary>
    public void RPC(string methodName, PhotonTargets target, params object[] parameters)
        => NetworkProvider.Current.SendRpc(this, methodName, target, parameters);

    /// <summary>Send an RPC to a specific player. Mirrors PhotonView.RPC(methodName, PhotonPlayer, params).</summary>
    public void RPC(string methodName, PhotonPlayer targetPlayer, params object[] parameters)
        => NetworkProvider.Current.SendRpcToPlayer(this, methodName, targetPlayer, parameters);

    /// <summary>Transfer ownership to another player and notify the provider.</summary>
    public void TransferOwnership(int newOwnerId)
    {
        // The field is set before the provider is told, so the provider sees the new owner when it
        // reads the view.
        _ownerId = newOwnerId;
        NetworkProvider.Current.OnOwnershipTransferred(this, newOwnerId);
    }
}

/// <summary>
/// Lookup helpers for PhotonView components.
/// </summary>
public static class PhotonViewExtensions
{
    /// <summary>Returns the PhotonView bound to <paramref name="c"/>'s GameObject, or null.</summary>
    public static PhotonView GetPhotonView(this Component c) => c == null ? null : c.GetComponent<PhotonView>();

    /// <summary>Returns the PhotonView bound to <paramref name="go"/>, or null.</summary>
    public static PhotonView GetPhotonView(this GameObject go) => go == null ? null : go.GetComponent<PhotonView>();

    /// <summary>True when the GameObject exists and is active in the hierarchy.</summary>
    public static bool GetActive(this GameObject go) => go != null && go.activeInHierarchy;
}

#endregion

#region RoomInfo / Room — room descriptions

/// <summary>
/// Mirrors RoomInfo. Returned by PhotonNetwork.GetRoomList() for the
/// current lobby. Carries metadata about the room (Name, PlayerCount, MaxPlayers,
/// IsVisible, IsOpen, CustomProperties).
/// </summary>
public class RoomInfo
{
    public string Name = "";
    public int PlayerCount;
    public int MaxPlayers;
    public bool IsOpen = true;
    public bool IsVisible = true;
    public Hashtable CustomProperties = new Hashtable();
}

/// <summary>
/// Mirrors Room — extends RoomInfo with lowercase accessors and SetCustomProperties.
/// </summary>
public class Room : RoomInfo
{
    public Room() { }
    public Room(string name, int maxPlayers) { Name = name; MaxPlayers = maxPlayers; }

    /// <summary>Alias for Name.</summary>
    public string name { get => Name; set => Name = value; }
    /// <summary>Alias for PlayerCount.</summary>
    public int playerCount => PlayerCount;
    /// <summary>Alias for MaxPlayers.</summary>
    public int maxPlayers { get => MaxPlayers; set => MaxPlayers = value; }
    /// <summary>Alias for CustomProperties.</summary>
    public Hashtable customProperties => CustomProperties;

    /// <summary>Mirrors Room.SetCustomProperties — updates the local cache immediately so
    /// call sites that read room.customProperties right after the call see fresh values.</summary>
    public void SetCustomProperties(Hashtable propsToSet)
    {
        if (propsToSet == null) return;
        // Entries are copied out before any writes. When propsToSet is this room's own
        // CustomProperties, writing while enumerating it would throw "collection was modified".
        var keys = new List<System.Collections.DictionaryEntry>(propsToSet.Count);
        foreach (System.Collections.DictionaryEntry kvp in propsToSet) keys.Add(kvp);
        foreach (var kvp in keys) CustomProperties[kvp.Key] = kvp.Value;
        // The local cache is already updated before this call. A provider that drops the request,
        // like NoOpProvider, still leaves the new values visible locally.
        NetworkProvider.Current?.SetRoomProperties(propsToSet);
    }
}

#endregion

#region RoomOptions / TypedLobby — room management config

/// <summary>
/// Mirrors RoomOptions — passed when calling PhotonNetwork.CreateRoom
/// or JoinOrCreateRoom; describes the max player count, room visibility, etc.
/// Only the provider reads these fields; call sites just need to populate them.
/// </summary>
public class RoomOptions
{
    /// <summary>Max player count for this room when created.</summary>
    public byte MaxPlayers;

    /// <summary>Whether the room appears in room lists.</summary>
    public bool IsVisible = true;

    /// <summary>Whether clients can join.</summary>
    public bool IsOpen = true;

    /// <summary>Custom room properties.</summary>
    public Hashtable CustomRoomProperties = new Hashtable();

    /// <summary>Names of custom room properties to advertise in the lobby.</summary>
    public string[] CustomRoomPropertiesForLobby = Array.Empty<string>();

    public bool CleanupCacheOnLeave = true;
}

/// <summary>
/// Mirrors TypedLobby — identifies a lobby by name + type.
/// </summary>
public class TypedLobby
{
    /// <summary>
    /// Null after the parameterless constructor, unlike Default, whose name is "".
    /// </summary>
    public string Name;
    public LobbyType Type;

    /// <summary>Default lobby — equivalent to TypedLobby("", LobbyType.Default).</summary>
    public static readonly TypedLobby Default = new TypedLobby("", LobbyType.Default);

    public TypedLobby() { }
    public TypedLobby(string name, LobbyType type) { Name = name; Type = type; }
}

#endregion
