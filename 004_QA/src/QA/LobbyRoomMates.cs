namespace Zalritor.QA
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Counts in-room human players who are the player's Nakama friends.
    /// Nicknames are trimmed and compared case-insensitively.
    /// </summary>
    public static class LobbyRoomMates
    {
        /// <summary>Trimmed friend nicknames from server-authoritative friend rows.</summary>
        public static HashSet<string> BuildFriendSet(IReadOnlyList<LobbyFriendRows.Row> friends)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (friends == null) return set;
            foreach (LobbyFriendRows.Row f in friends)
            {
                if (string.IsNullOrEmpty(f.Nickname)) continue;
                set.Add(f.Nickname.Trim());
            }
            return set;
        }

        /// <summary>Distinct friend nicknames present in <paramref name="roomNicknames"/>.</summary>
        public static int Count(IReadOnlyList<string> roomNicknames, HashSet<string> friendNicknames)
        {
            if (roomNicknames == null || friendNicknames == null || friendNicknames.Count == 0) return 0;
            var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string n in roomNicknames)
            {
                if (string.IsNullOrEmpty(n)) continue;
                string t = n.Trim();
                if (t.Length == 0) continue;
                if (friendNicknames.Contains(t)) matched.Add(t);
            }
            return matched.Count;
        }

        /// <summary>
        /// Count from bridge <c>roomMates</c> string, e.g. <c>Alpha,Bravo,Charlie</c>
        /// (comma-joined nicknames of in-room humans).
        /// </summary>
        public static int CountFromCsv(string commaJoinedNicknames, HashSet<string> friendNicknames)
        {
            if (string.IsNullOrEmpty(commaJoinedNicknames)) return 0;
            string[] parts = commaJoinedNicknames.Split(',');
            return Count(parts, friendNicknames);
        }
    }
}
