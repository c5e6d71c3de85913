using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalritor.UI
{
    /// <summary>
    /// A parsed JSON object as the UI bridges read page commands: string, number, bool
    /// and nested-object lookups by key, null when the key is absent or of another kind.
    /// </summary>
    public sealed class SimpleJson
    {
        private readonly JObject _obj;

        private SimpleJson(JObject obj)
        {
            _obj = obj;
        }

        /// <summary>The object in <paramref name="json"/>; null for empty text or a non-object value. Malformed JSON throws.</summary>
        public static SimpleJson Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            JToken token;
            // Date-like strings stay strings.
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                token = JToken.ReadFrom(reader);
            return token is JObject obj ? new SimpleJson(obj) : null;
        }

        /// <summary>A string value as is; a number, bool, object or array as its JSON text; null when absent or null.</summary>
        public string GetString(string key)
        {
            JToken t = _obj[key];
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined) return null;
            if (t.Type == JTokenType.String) return (string)t;
            if (t is JValue v && v.Value is System.IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return t.ToString(Formatting.None);
        }

        public SimpleJson GetObject(string key)
        {
            return _obj[key] is JObject obj ? new SimpleJson(obj) : null;
        }

        /// <summary>A number, or a string holding one.</summary>
        public float? GetFloat(string key)
        {
            JToken t = _obj[key];
            if (t == null) return null;
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) return (float)t;
            if (t.Type == JTokenType.String
                && float.TryParse((string)t, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return f;
            return null;
        }

        /// <summary>A bool, or a string "true"/"false".</summary>
        public bool? GetBool(string key)
        {
            JToken t = _obj[key];
            if (t == null) return null;
            if (t.Type == JTokenType.Boolean) return (bool)t;
            if (t.Type == JTokenType.String && bool.TryParse((string)t, out bool b)) return b;
            return null;
        }
    }
}
