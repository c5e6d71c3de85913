namespace Zalritor.QA
{
    /// <summary>
    /// Pure derivations for the local player's combat record: kill/death ratio and the
    /// "has anything recorded" test that gates the K/D badge. No Unity, no photon — the
    /// score math stays in <c>LuaScriptKit.LocalPlayerController</c>; this only covers
    /// how those raw counters are turned into what the lobby shows.
    /// </summary>
    public static class LobbyCombatStats
    {
        /// <summary>
        /// K/D rendered like the Scoreboard picker: <c>kills/deaths</c> with two decimal
        /// places, or null when the player has no recorded activity.
        /// deaths == 0 reads as a perfect <c>k.00</c> — matching Lua's
        /// <c>math.max(deaths, 1)</c> divisor in Scoreboard.lua.
        /// </summary>
        public static string FormatKd(int kills, int deaths)
        {
            if (kills < 0) kills = 0;
            if (deaths < 0) deaths = 0;
            if (kills == 0 && deaths == 0) return null;
            if (deaths == 0) return kills.ToString("0.00");
            return ((double)kills / deaths).ToString("0.00");
        }

        /// <summary>True once the player has at least one recorded kill, death, or flag capture.</summary>
        public static bool HasStats(int kills, int flagsCaptured, int deaths = 0)
        {
            return kills > 0 || flagsCaptured > 0 || deaths > 0;
        }
    }
}
