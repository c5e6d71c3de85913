/// <summary>
/// Who receives an RPC sent with PhotonView.RPC (PUN values; All is 0).
/// </summary>
public enum PhotonTargets {
    All = 0,
    Others = 1,
    MasterClient = 2,
    AllBuffered = 3,
    OthersBuffered = 4,
    AllViaServer = 5,
    AllBufferedViaServer = 6,
}
