/*
 * Turns the round's result rows into JSON text by hand. ToJsonArray writes each non-null row as
 * one object and hands every key and value to AppendField. AppendField picks a JSON form from the
 * value's runtime type and quotes strings through UiBridgeBase.EscapeJson.
 */
using System.Collections;
using System.Globalization;
using System.Text;

namespace Zalritor.UI
{
    /// <summary>The round's result rows (GameManager's Hashtables) as a JSON array for the overlay.</summary>
    public static class ResultsRows
    {
        static readonly string[] Keys = { "playerId", "rank", "name", "flags", "kills", "deaths", "goals", "xp", "xpEarned", "total", "level", "teamName", "isClient" };

        /// <summary>"[]" for no rows; each row an object of its keys in the order above, then any others.</summary>
        public static string ToJsonArray(Hashtable[] rows)
        {
            var sb = new StringBuilder("[");
            if (rows != null)
            {
                bool firstRow = true;
                foreach (Hashtable row in rows)
                {
                    // A null row is skipped without a comma, because firstRow only flips once a
                    // row is written.
                    if (row == null) continue;
                    if (!firstRow) sb.Append(',');
                    firstRow = false;
                    sb.Append('{');
                    bool first = true;
                    // For example, {kills:3, name:"Ann"} becomes {"name":"Ann","kills":3}. A key a
                    // row lacks is left out, not written as null.
                    foreach (string key in Keys)
                        if (row.ContainsKey(key)) AppendField(sb, key, row[key], ref first);
                    foreach (DictionaryEntry entry in row)
                        if (System.Array.IndexOf(Keys, entry.Key as string) < 0) AppendField(sb, entry.Key.ToString(), entry.Value, ref first);
                    sb.Append('}');
                }
            }
            return sb.Append(']').ToString();
        }

        static void AppendField(StringBuilder sb, string key, object value, ref bool first)
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append(UiBridgeBase.EscapeJson(key)).Append(':');
            switch (value)
            {
                case null: sb.Append("null"); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case string s: sb.Append(UiBridgeBase.EscapeJson(s)); break;
                case int _: case long _: case short _: case byte _: case float _: case double _: case decimal _:
                    // Invariant culture keeps the decimal point a '.', so 1.5f is written 1.5 on
                    // any locale.
                    sb.Append(System.Convert.ToString(value, CultureInfo.InvariantCulture)); break;
                // Any other type, such as an enum, is written as its quoted ToString().
                default: sb.Append(UiBridgeBase.EscapeJson(value.ToString())); break;
            }
        }
    }
}
