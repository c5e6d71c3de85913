/*
 * Turns waiting-room occupant rows into a JSON array string, one object per row with a fixed field
 * order. Missing nicknames and locations get display defaults. Null ids, logins and room ids
 * become empty strings.
 */
namespace Zalritor.QA
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Waiting-room occupant rows for the Vue lobby (JSON matches the embedded
    /// <c>et_lobby_parts/panel-main-menu.php</c> expectations).
    /// </summary>
    public static class LobbyOccupantRows
    {
        public struct Row
        {
            public string UserId;
            public string Nickname;
            public string Login;
            public string Location;
            public string RoomId;
            public bool InLobby;
            public bool Full;
            public bool NoRoom;
            public bool IsFriend;
        }

        public static string ToJsonArray(IReadOnlyList<Row> occupants)
        {
            // Both a null and an empty list yield an empty JSON array.
            if (occupants == null || occupants.Count == 0) return "[]";

            var items = new List<string>(occupants.Count);
            foreach (Row o in occupants)
            {
                // Nickname and location test for null or empty, so an empty value is also replaced
                // by "Player" or "Lobby". The id fields only replace null.
                items.Add("{\"userId\":" + EscapeJson(o.UserId ?? "") +
                          ",\"nickname\":" + EscapeJson(string.IsNullOrEmpty(o.Nickname) ? "Player" : o.Nickname) +
                          ",\"login\":" + EscapeJson(o.Login ?? "") +
                          ",\"location\":" + EscapeJson(string.IsNullOrEmpty(o.Location) ? "Lobby" : o.Location) +
                          ",\"roomId\":" + EscapeJson(o.RoomId ?? "") +
                          ",\"inLobby\":" + (o.InLobby ? "true" : "false") +
                          ",\"full\":" + (o.Full ? "true" : "false") +
                          ",\"noRoom\":" + (o.NoRoom ? "true" : "false") +
                          ",\"isFriend\":" + (o.IsFriend ? "true" : "false") + "}");
            }

            return "[" + string.Join(",", items) + "]";
        }

        static string EscapeJson(string s)
        {
            // Null becomes an empty JSON string. Quote, backslash, newline, carriage return and
            // tab are escaped, and every other character is copied verbatim.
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
