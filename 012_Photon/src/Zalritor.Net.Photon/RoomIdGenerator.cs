using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zalritor.Net
{
    /// <summary>
    /// Client-side PIN assignment for room discovery. This class owns the
    /// "where does the PIN come from" concern so the create-room flow stays simple
    /// and deterministic-testable.
    /// </summary>
    public static class RoomIdGenerator
    {
        public const int Min = 1000;
        public const int MaxExclusive = 10000;   // range is [1000, 10000)
        private const int MaxRetries = 50;

        private static readonly Random Rng = new Random();

        /// <summary>
        /// Picks a 4-digit display id, avoiding values already in <paramref name="taken"/>.
        /// The retry loop is capped at 50 attempts so a saturated set terminates instead
        /// of spinning. Past the cap the last candidate is returned even if it collides.
        /// </summary>
        public static int PickDisplayId(ISet<int> taken) => PickDisplayId(taken, Rng);

        internal static int PickDisplayId(ISet<int> taken, Random rng)
        {
            int candidate = Min;
            for (int attempt = 0; attempt < MaxRetries; attempt++)
            {
                candidate = rng.Next(Min, MaxExclusive);
                if (taken == null || !taken.Contains(candidate)) return candidate;
            }
            return candidate;
        }

        /// <summary>
        /// Coerces a boxed value into an int displayId. Accepts boxed ints, longs,
        /// doubles and floats, and strings of digits. Returns null for anything else.
        /// </summary>
        public static int? CoerceDisplayId(object boxed)
        {
            switch (boxed)
            {
                case int i: return i;
                case long l: return (int)l;
                case double d: return (int)d;
                case float f: return (int)f;
                case string s when int.TryParse(s, NumberStyles.Integer,
                                                CultureInfo.InvariantCulture, out int out4):
                    return out4;
                default: return null;
            }
        }

        /// <summary>
        /// Returns the room identifier for lobby presentation: the advertised room name,
        /// or an empty string when there is none.
        /// </summary>
        public static string ResolveJoinId(RoomInfo room)
        {
            if (room == null || string.IsNullOrWhiteSpace(room.Name)) return string.Empty;
            return room.Name;
        }

        /// <summary>
        /// Resolves the map a joiner must instantiate from the advertised map, and reports
        /// whether it differs from the requested one.
        /// </summary>
        public static string ResolveAuthoritativeMap(string advertisedMap, string requestedMap, out bool payloadMismatch)
        {
            string authoritative = string.IsNullOrWhiteSpace(advertisedMap)
                ? string.Empty
                : advertisedMap;
            payloadMismatch = !string.Equals(authoritative, requestedMap ?? string.Empty, StringComparison.Ordinal);
            return authoritative;
        }
    }
}
