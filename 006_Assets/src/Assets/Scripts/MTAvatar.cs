using System;
using System.Globalization;
using UnityEngine;
using Zalritor.Core.Keys;

namespace Zalritor
{
    /// <summary>
    /// A player's avatar look, sent to the others in the "avatarConfig" player property: the colour
    /// ("RRGGBB") of the avatar's renderers. The local player's is kept in PlayerPrefs.
    /// </summary>
    public class MTAvatar : MonoBehaviour
    {
        public static string prefName = PlayerPrefsKeys.AvatarConfig;

        public Renderer[] renderers = new Renderer[0];
        string _avatarConfig = "";

        public string avatarConfig
        {
            get { return _avatarConfig; }
            set
            {
                _avatarConfig = value ?? "";
                if (!tryParseConfig(_avatarConfig, out Color color)) return;
                foreach (Renderer r in renderers.Length > 0 ? renderers : GetComponentsInChildren<Renderer>(true))
                    if (r) r.material.color = color;
            }
        }

        /// <summary>This player's saved look; a new random one (saved) the first time.</summary>
        public string getLocalAvatarConfig()
        {
            string config = PlayerPrefs.GetString(prefName, "");
            if (!tryParseConfig(config, out _))
            {
                config = getRndAvatarConfig();
                PlayerPrefs.SetString(prefName, config);
            }
            return config;
        }

        public static string getRndAvatarConfig()
        {
            return UnityEngine.Random.Range(0, 0x1000000).ToString("X6");
        }

        static bool tryParseConfig(string config, out Color color)
        {
            color = Color.white;
            if (config == null || config.Length != 6 || !int.TryParse(config, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
                return false;
            color = new Color((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f);
            return true;
        }
    }
}
