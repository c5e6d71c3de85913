/// <summary>
/// Detailed client state, as PhotonNetwork.connectionStateDetailed reports it (the PUN names the providers report).
/// </summary>
public enum ClientState {
    Joined,
    Disconnected,
}
