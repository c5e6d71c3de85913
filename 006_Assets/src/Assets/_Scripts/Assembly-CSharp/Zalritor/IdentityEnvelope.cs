using System.Text;
using UnityEngine;
using Zalritor.Core.Keys;

namespace Zalritor.Core
{
    /// <summary>
    /// The identity this install carries between sessions, sent with each login (playerLogin.php "syncState") so the
    /// server can tie a login to the device and to what the player last used: one JSON object.
    /// </summary>
    public static class IdentityEnvelope
    {
        public static string Build()
        {
            var json = new StringBuilder("{");
            Field(json, "platform", Application.platform.ToString());
            Field(json, "webId", WebIdForLogin.Get());
            Field(json, "savedLogin", PlayerPrefs.GetString(PlayerPrefsKeys.SavedLogin, ""));
            Field(json, "nickname", PlayerPrefs.GetString(PlayerPrefsKeys.Nickname, ""));
            Field(json, "crazyUserId", CrazyIdentityForLogin.GetCrazyUserIdForLoginForm());
            return json.Append('}').ToString();
        }

        static void Field(StringBuilder json, string name, string value)
        {
            if (json.Length > 1) json.Append(',');
            json.Append('"').Append(name).Append("\":\"");
            foreach (char c in value)
            {
                if (c == '"' || c == '\\') json.Append('\\').Append(c);
                else if (c < ' ') json.Append("\\u").Append(((int)c).ToString("x4"));
                else json.Append(c);
            }
            json.Append('"');
        }
    }
}
