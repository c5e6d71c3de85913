/// <summary>
/// Byte-sized reasons numbered 0 to 10, passed to the failure callbacks OnFailedToConnectToPhoton
/// and OnConnectionFail in PhotonMonoBehaviour.
/// </summary>
public enum DisconnectCause : byte {
    DisconnectByServerUserLimit,
    ExceptionOnConnect,
    DisconnectByServer,
    TimeoutDisconnect,
    DisconnectByServerLogic,
    Exception,
    InvalidAuthentication,
    MaxCcuReached,
    InvalidRegion,
    OperationNotAllowedInCurrentState,
    AuthenticationTicketExpired,
}
