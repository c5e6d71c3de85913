namespace Zalritor.Net.Colyseus
{
    /// <summary>
    /// Which matchmaking namespace a game joins, derived from its name, so
    /// AirWars, MotorWars and WestOff each get their own room rather than
    /// sharing one "zalritor" pool.
    /// </summary>
    public static class RoomNamespace
    {
        /// <summary>The namespace for any game that is not recognised.</summary>
        public const string Default = "zalritor";

        /// <summary>
        /// Map a game's reported version/name string to its room namespace.
        /// Matching is case-insensitive. An unrecognised game falls back to
        /// <see cref="Default"/>.
        /// </summary>
        public static string ForGameVersion(string gameVersion)
        {
            var v = (gameVersion ?? string.Empty).ToLowerInvariant();
            if (v.Contains("air"))   return "airwars";
            if (v.Contains("motor")) return "motorwars";
            if (v.Contains("west"))  return "westoff";
            return Default;
        }
    }
}
