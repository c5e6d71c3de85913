/*
 * Declares the set of networking operations that game code can call without binding to one
 * backend: connecting, finding and joining rooms, querying players, spawning networked objects,
 * sending RPCs and events, setting shared properties and reading network time.
 */
using UnityEngine;

public interface INetworkProvider {
    void ConnectUsingSettings(string gameVersion);
    void Disconnect();
    bool IsConnected { get; }
    bool IsConnectedAndReady { get; }
    ConnectionState ConnectionState { get; }
    ClientState ConnectionStateDetailed { get; }
    void CreateRoom(string roomName, RoomOptions options, TypedLobby lobby);
    void JoinRoom(string roomName);
    void JoinRandomRoom();
    void JoinOrCreateRoom(string roomName, RoomOptions options, TypedLobby lobby);
    void LeaveRoom();
    RoomInfo[] GetRoomList();
    Room CurrentRoom { get; }
    bool InRoom { get; }
    bool IsMasterClient { get; }
    PhotonPlayer LocalPlayer { get; }
    PhotonPlayer[] OtherPlayers { get; }
    PhotonPlayer[] PlayerList { get; }
    /// <summary>
    /// Players are identified by their integer actor id here, as in SetPlayerProperties and
    /// OnOwnershipTransferred.
    /// </summary>
    PhotonPlayer GetPlayerById(int actorId);
    GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data);
    int SpawnedViewCount { get; }
    void SendRpc(PhotonView view, string methodName, PhotonTargets target, object[] parameters);
    void SendRpcToPlayer(PhotonView view, string methodName, PhotonPlayer target, object[] parameters);
    void OnOwnershipTransferred(PhotonView view, int newOwnerId);
    void SetRoomProperties(ExitGames.Client.Photon.Hashtable propsToSet);
    void SetPlayerProperties(int actorId, ExitGames.Client.Photon.Hashtable propsToSet);
    /// <summary>
    /// The target uses RaiseEventTarget, so unlike SendRpc it can address only the Master Client.
    /// </summary>
    void RaiseEvent(byte eventCode, object content, RaiseEventTarget target, bool cache);
    int ServerTimestamp { get; }
    double Time { get; }
    int GetPing();
}
