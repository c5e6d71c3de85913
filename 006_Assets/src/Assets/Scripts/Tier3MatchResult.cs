using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zalritor
{
    /// <summary>
    /// The room server's own result of a round for this client (the Colyseus "matchResult" message:
    /// matchId, actorNumber, team, xpDelta, kills, deaths, flags, goals). Staged here until the
    /// client's score is saved, which then reports these numbers with the matchId.
    /// </summary>
    public static class Tier3MatchResult
    {
        public static string MatchId { get; private set; }
        public static int ActorNumber { get; private set; }
        public static string Team { get; private set; }
        public static int XpDelta { get; private set; }
        public static int Kills { get; private set; }
        public static int Deaths { get; private set; }
        public static int Flags { get; private set; }
        public static int Goals { get; private set; }

        /// <summary>Stages the message when every field is present and well-formed; leaves the
        /// previous result staged and returns false otherwise.</summary>
        public static bool TryParseStore(Dictionary<string, object> dict)
        {
            if (dict == null) return false;
            string matchId = dict.TryGetValue("matchId", out object m) ? m as string : null;
            if (string.IsNullOrEmpty(matchId) || !dict.TryGetValue("team", out object team)) return false;
            if (!TryInt(dict, "actorNumber", out int actor) || !TryInt(dict, "xpDelta", out int xp) || !TryInt(dict, "kills", out int kills)
                || !TryInt(dict, "deaths", out int deaths) || !TryInt(dict, "flags", out int flags) || !TryInt(dict, "goals", out int goals))
                return false;
            if (actor <= 0 || kills < 0 || deaths < 0 || flags < 0 || goals < 0) return false;
            MatchId = matchId;
            ActorNumber = actor;
            Team = team as string ?? "";
            XpDelta = xp;
            Kills = kills;
            Deaths = deaths;
            Flags = flags;
            Goals = goals;
            return true;
        }

        static bool TryInt(Dictionary<string, object> dict, string key, out int value)
        {
            value = 0;
            if (!dict.TryGetValue(key, out object raw) || raw == null || raw is bool) return false;
            if (raw is IConvertible && !(raw is string))
            {
                double d = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
                if (d != Math.Floor(d) || d < int.MinValue || d > int.MaxValue) return false;
                value = (int)d;
                return true;
            }
            return int.TryParse(raw.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }
}
