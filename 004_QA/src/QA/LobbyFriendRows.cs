/*
 * Merges friend rows with a fixed list of pinned logins taken from ChatCore, and turns rows into
 * the JSON array the bridge reads. MergePinnedStaff first emits one row per pinned login, skipping
 * the caller's own login. Each such row reuses the first unclaimed existing row that matches, or
 * is a new offline placeholder. Every unclaimed existing row then follows in its original order.
 * ToJsonArray fills defaults for missing fields, and DefaultEmptyMessage picks empty-list text by
 * provider id.
 */
namespace Zalritor.QA
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Zalritor.UI.Chat;

    /// <summary>
    /// Social Friends tab rows (Nakama + PHP providers). Pure logic for tests; JSON
    /// matches the bridge surface.
    /// </summary>
    public static class LobbyFriendRows
    {
        public struct Row
        {
            public string UserId;
            public string Nickname;
            public string Status;
            public bool Offline;
            public string Login;
            public bool Pinned;
            public string Role;
        }

        /// <summary>Keep pinned staff logins present so Nakama/PHP friend lists never empty them out.</summary>
        public static List<Row> MergePinnedStaff(IReadOnlyList<Row> existing, string selfLogin)
        {
            // A null list is treated as empty, so the result is then just the pinned placeholders.
            existing = existing ?? Array.Empty<Row>();
            // Holds the indices of existing rows already claimed by a pinned login, so one row
            // can't match two pinned logins and isn't appended again in the trailing pass.
            var used = new HashSet<int>();
            var merged = new List<Row>(existing.Count + ChatCore.PinnedFriendLogins.Length);

            foreach (string login in ChatCore.PinnedFriendLogins)
            {
                // The match is case-insensitive. A skipped self login gets no pinned row, but an
                // existing row for it still lands at the end as an ordinary row.
                if (string.Equals(login, selfLogin, StringComparison.OrdinalIgnoreCase)) continue;
                int foundIdx = -1;
                for (int i = 0; i < existing.Count; i++)
                {
                    if (used.Contains(i)) continue;
                    // The first unclaimed match in list order wins.
                    if (MatchesPinned(existing[i], login))
                    {
                        foundIdx = i;
                        break;
                    }
                }

                Row row;
                if (foundIdx >= 0)
                {
                    // Row is a struct, so this is a copy; changing it below leaves the caller's
                    // list untouched.
                    row = existing[foundIdx];
                    used.Add(foundIdx);
                }
                else
                {
                    // Placeholder for a pinned login with no matching row: its id is the login
                    // itself, it is marked offline, and its status is "staff".
                    row = new Row
                    {
                        UserId = login,
                        Nickname = ChatCore.PinnedFriendDisplayName(login),
                        Status = "staff",
                        Offline = true,
                    };
                }

                // These are overwritten even on a reused row, while its Status and Offline values
                // are kept as they came in.
                row.Login = login;
                row.Pinned = true;
                row.Role = ChatCore.StaffRole(login, false);
                // A row matched only by nickname may lack an id or name, so the blanks are filled
                // from the login.
                if (string.IsNullOrEmpty(row.UserId)) row.UserId = login;
                if (string.IsNullOrEmpty(row.Nickname))
                    row.Nickname = ChatCore.PinnedFriendDisplayName(login);
                merged.Add(row);
            }

            // Example: with pinned logins {a, b} and existing rows [X, row with UserId "A"], the
            // result is [A row (pinned), b placeholder, X].
            for (int i = 0; i < existing.Count; i++)
            {
                if (!used.Contains(i)) merged.Add(existing[i]);
            }

            return merged;
        }

        public static string ToJsonArray(IReadOnlyList<Row> friends)
        {
            if (friends == null || friends.Count == 0) return "[]";
            var items = new List<string>(friends.Count);
            foreach (Row f in friends)
            {
                // A row counts as staff if it is pinned or carries any non-empty role.
                bool isStaff = f.Pinned || !string.IsNullOrEmpty(f.Role);
                // A null nickname becomes "Player", but an empty one is emitted as empty. A null
                // or empty status becomes "offline".
                items.Add("{\"userId\":" + EscapeJson(f.UserId ?? "") +
                          ",\"nickname\":" + EscapeJson(f.Nickname ?? "Player") +
                          ",\"status\":" + EscapeJson(string.IsNullOrEmpty(f.Status) ? "offline" : f.Status) +
                          ",\"offline\":" + (f.Offline ? "true" : "false") +
                          ",\"login\":" + EscapeJson(f.Login ?? "") +
                          ",\"pinned\":" + (f.Pinned ? "true" : "false") +
                          ",\"role\":" + EscapeJson(f.Role ?? "") +
                          ",\"isStaff\":" + (isStaff ? "true" : "false") + "}");
            }

            return "[" + string.Join(",", items) + "]";
        }

        public static string DefaultEmptyMessage(string providerId)
        {
            // Provider ids are compared case-sensitively; any other id, including null, gets the
            // sign-in text.
            if (providerId == "php") return "Staff are always in your friends list.";
            if (providerId == "nakama") return "No friends online yet.";
            return "Sign in to see friends.";
        }

        /// <summary>
        /// Matches on id, login, nickname, or a nickname equal to the login's display name, all
        /// ignoring case.
        /// </summary>
        static bool MatchesPinned(Row row, string login)
        {
            if (string.Equals(row.UserId, login, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(row.Login, login, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(row.Nickname, login, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(row.Nickname, ChatCore.PinnedFriendDisplayName(login), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static string EscapeJson(string s)
        {
            // Null becomes an empty JSON string. Only quote, backslash, newline, carriage return
            // and tab are escaped; other characters pass through as they are.
            if (s == null) return "\"\"";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
