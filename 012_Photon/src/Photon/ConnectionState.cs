/// <summary>
/// Byte-sized connection states, numbered 0 to 4 in declaration order.
/// </summary>
public enum ConnectionState : byte {
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    InitializingApplication,
}
