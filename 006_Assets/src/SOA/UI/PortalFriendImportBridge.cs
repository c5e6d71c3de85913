using System;
using System.Collections.Generic;
using UnityEngine;
using Zalritor.Net.Nakama;

namespace Zalritor.UI
{
    /// <summary>
    /// Keeps friends the player removed or blocked from coming back through the portal friend import:
    /// each suppressed identity (user id and name, case-insensitive) is kept in PlayerPrefs and handed
    /// to the social provider's import sync as suppressed.
    /// </summary>
    public static class PortalFriendImportBridge
    {
        private const string PrefsKey = "PortalFriendImportSuppressed";

        public static void Suppress(string userId, string nickname)
        {
            var suppressed = new List<string>(
                PlayerPrefs.GetString(PrefsKey, "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            bool added = false;
            foreach (string id in new[] { userId, nickname })
            {
                string key = id?.Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(key) || suppressed.Contains(key)) continue;
                suppressed.Add(key);
                added = true;
            }
            if (!added) return;
            PlayerPrefs.SetString(PrefsKey, string.Join("\n", suppressed));
            SocialProvider.Current.SyncImportedFriends(Array.Empty<string>(), suppressed);
        }
    }
}
