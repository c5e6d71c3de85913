namespace Zalritor
{
    /// <summary>The local player's entity must not respawn while the player is leaving the room.</summary>
    public static class RespawnGuard
    {
        public static bool ShouldBlockRespawn(bool hasPlayer, bool isClient, bool leavingRoom)
        {
            return hasPlayer && isClient && leavingRoom;
        }
    }
}
