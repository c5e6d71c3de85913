/// <summary>
/// Options describe how advanced lobbies as well as how players are matched by the server.
/// </summary>
public enum LobbyType : byte {
    Default = 0,

    SqlLobby = 2,
    AsyncRandomLobby = 3,
}
