using System;
using UnityEngine;

namespace Zalritor.Core
{
    /// <summary>This install's browser/device id sent with each login (playerLogin.php "webId"): made once, kept in PlayerPrefs.</summary>
    public static class WebIdForLogin
    {
        const string PrefKey = "webId";

        public static string Get()
        {
            string id = PlayerPrefs.GetString(PrefKey, "");
            if (id.Length == 0)
            {
                id = Guid.NewGuid().ToString("N");
                PlayerPrefs.SetString(PrefKey, id);
            }
            return id;
        }
    }
}
