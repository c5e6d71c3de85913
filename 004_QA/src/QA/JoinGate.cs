namespace Zalritor.QA
{
    /// <summary>
    /// Parity gate for picking a room from the room list — both the list tap in
    /// <c>LobbyController</c> and the <c>room.switch</c> bridge command route through
    /// <see cref="IsBlockedByLevel"/> so they can't drift on who's allowed into a
    /// level-gated room.
    ///
    /// The room's <c>minLevel</c> is registered as a room custom property at create
    /// time; rooms created before the level-gate rollout return 0 and stay permissive.
    /// </summary>
    public static class JoinGate
    {
        /// <param name="curLevel">Player's level (e.g. from <c>SessionData.CurPlayerLevel</c>).</param>
        /// <param name="roomMinLevel">Room's gate level, or 0 for ungated.</param>
        public static bool IsBlockedByLevel(int curLevel, int roomMinLevel)
        {
            return curLevel < roomMinLevel;
        }
    }
}
