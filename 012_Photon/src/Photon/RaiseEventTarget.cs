/// <summary>
/// Aside from sending messages to all players or only others, those events can also target the Master Client.
/// </summary>
public enum RaiseEventTarget : int {
    /// <summary>Default value. Sends messages to all players</summary>
    All = 0,

    /// <summary>Sends messages to other players but not this one</summary>
    Others = 1,

    /// <summary>Sends messages only to the Master Client.</summary>
    MasterClient = 2,
}
