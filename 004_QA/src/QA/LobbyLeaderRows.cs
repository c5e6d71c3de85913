/*
 * Parses raw leaderboard strings into ranked rows, with XP scaled by a coefficient and level
 * derived from raw XP. ToJsonArray then writes those rows as a JSON array string.
 */
namespace Zalritor.QA
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Builds leaderboard JSON rows for the lobby Vue UI (parity with MonoBehaviourPun/Leaderboard.cs).
    /// </summary>
    public static class LobbyLeaderRows
    {
        /// <summary>
        /// The cap counts accepted rows only; skipped input strings don't use it up.
        /// </summary>
        public const int MaxRows = 199;

        public struct Row
        {
            public int Rank;
            public string Nickname;
            public string Flag;
            public int Xp;
            public string XpText;
            public int Level;
        }

        public static List<Row> Parse(IEnumerable<string> rawRows, float xpCoef, float calcLevelDivider)
        {
            var rows = new List<Row>();
            if (rawRows == null) return rows;

            foreach (string row in rawRows)
            {
                // The cap is checked before parsing, so at most MaxRows rows come back.
                if (rows.Count >= MaxRows) break;
                if (string.IsNullOrEmpty(row)) continue;

                // Expected shape is nickname,xp,flag. Fields past the third are ignored, and a
                // comma inside a nickname shifts every later field.
                string[] parts = row.Split(',');
                // Rows with fewer than three fields are skipped.
                if (parts.Length < 2 || parts.Length < 3) continue;

                // A row whose XP field is not an integer is skipped and consumes no rank number.
                if (!int.TryParse(parts[1], out int purchasedXp)) continue;

                // Example: xpCoef 1.5, raw XP 100 and divider 2 give xp 150, XpText "150" and
                // level floor(sqrt(100)/2) = 5. Level comes from the raw XP, not the scaled value.
                int xp = FloorToInt(xpCoef * purchasedXp);
                int level = CalcLevel(purchasedXp, calcLevelDivider);
                rows.Add(new Row
                {
                    Rank = rows.Count + 1,
                    Nickname = parts[0],
                    Flag = parts[2],
                    Xp = xp,
                    XpText = Commas(xp),
                    Level = level,
                });
            }

            return rows;
        }

        public static string ToJsonArray(List<Row> rows)
        {
            var sb = new StringBuilder();
            sb.Append('[');
            for (int i = 0; i < rows.Count; i++)
            {
                Row r = rows[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"rank\":").Append(r.Rank)
                  .Append(",\"nickname\":").Append(EscapeJson(r.Nickname))
                  .Append(",\"flag\":").Append(EscapeJson(r.Flag))
                  .Append(",\"xp\":").Append(r.Xp)
                  .Append(",\"xpText\":").Append(EscapeJson(r.XpText))
                  .Append(",\"level\":").Append(r.Level)
                  .Append('}');
            }
            sb.Append(']');
            return sb.ToString();
        }

        internal static int CalcLevel(int rawXp, float calcLevelDivider)
        {
            // A non-positive XP or divider yields level 0, avoiding the square root of a negative
            // and a division by zero.
            if (rawXp <= 0) return 0;
            if (calcLevelDivider <= 0f) return 0;
            return FloorToInt(Sqrt(rawXp) / calcLevelDivider);
        }

        internal static string Commas(int value)
        {
            if (value == 0) return "0";
            // Zero is special-cased because the "#,#" format renders 0 as an empty string.
            // Invariant culture gives 1234567 as "1,234,567" whatever the device locale.
            return value.ToString("#,#", CultureInfo.InvariantCulture);
        }

        static int FloorToInt(float f) => (int)Math.Floor(f);
        static float Sqrt(float f) => (float)Math.Sqrt(f);

        static string EscapeJson(string s)
        {
            // Null becomes the JSON null literal rather than an empty string.
            if (s == null) return "null";
            return "\"" + s
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r") + "\"";
        }
    }
}
