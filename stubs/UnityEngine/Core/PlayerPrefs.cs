// Stand-in for Unity's engine: PlayerPrefs, a dictionary saved as JSON under the persistent data path.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static partial class PlayerPrefs
    {
        private static Dictionary<string, string> s_Values;   // "i:5", "f:1.5", "s:text"
        private static bool s_Dirty;
        internal static string s_FilePath;

        private static Dictionary<string, string> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, string>();
                if (s_FilePath != null && File.Exists(s_FilePath))
                    s_Values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(s_FilePath)) ?? s_Values;
                return s_Values;
            }
        }

        internal static void Reload() { s_Values = null; s_Dirty = false; }

        internal static void Flush()
        {
            // With no file path set, values live only in memory here, while Unity writes them to a
            // platform store, such as the registry on Windows or a plist on macOS.
            if (!s_Dirty || s_FilePath == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(s_FilePath));
            File.WriteAllText(s_FilePath, JsonSerializer.Serialize(Values));
            s_Dirty = false;
        }

        private static void Set(string key, string typed)
        {
            Values[key] = typed;
            s_Dirty = true;
        }

        private static string Get(string key, char type) => Values.TryGetValue(key, out string v) && v.Length > 1 && v[0] == type ? v.Substring(2) : null;

        public static void SetInt(string key, int value) => Set(key, "i:" + value.ToString(CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => Set(key, "f:" + value.ToString("R", CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => Set(key, "s:" + value);

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Get(key, 'i') is string v ? int.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Get(key, 'f') is string v ? float.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Get(key, 's') ?? defaultValue;
    }
}
