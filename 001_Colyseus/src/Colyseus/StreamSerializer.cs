using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Zalritor.Net.Colyseus
{
    /// <summary>
    /// Serializes a PhotonStream buffer (a list of values: ints, floats,
    /// Vector3, Quaternion, strings, ...) into a single opaque base64 string
    /// so it can be shipped over Colyseus, and deserializes it back on the
    /// receiving client.
    ///
    /// Encoding format (UTF-8):
    ///   JSON array. Each element preserves its runtime type.
    ///   Element forms (the "t" tag determines type):
    ///     { "t":"i",  "v":3 }
    ///     { "t":"l",  "v":3 }        // long
    ///     { "t":"f",  "v":3.5 }      // float
    ///     { "t":"d",  "v":3.5 }      // double
    ///     { "t":"b",  "v":true }
    ///     { "t":"s",  "v":"hello" }
    ///     { "t":"v3", "x":1,"y":2,"z":3 }
    ///     { "t":"q",  "x":0,"y":0,"z":0,"w":1 }
    ///     { "t":"ba", "v":"base64..." }   // byte[]
    ///     { "t":"n" }                     // null
    /// </summary>
    public static class StreamSerializer
    {
        /// <summary>Encode a Read/Buffer array into an opaque payload.</summary>
        public static string Encode(object[] buffer)
        {
            if (buffer == null || buffer.Length == 0) return "";

            var arr = new JArray();
            foreach (var v in buffer)
            {
                arr.Add(EncodeOne(v));
            }
            var json = arr.ToString(Formatting.None);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        }

        /// <summary>Decode an opaque payload back into an object[] for PhotonStream Read/Buffer.</summary>
        public static object[] Decode(string base64)
        {
            if (string.IsNullOrEmpty(base64)) return Array.Empty<object>();

            string json;
            try
            {
                json = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            }
            catch (FormatException)
            {
                Debug.LogWarning("[StreamSerializer] payload was not valid base64; dropping.");
                return Array.Empty<object>();
            }

            JArray arr;
            try { arr = JArray.Parse(json); }
            catch (JsonException) { return Array.Empty<object>(); }

            var result = new object[arr.Count];
            for (int i = 0; i < arr.Count; i++)
            {
                result[i] = DecodeOne(arr[i]);
            }
            return result;
        }

        private static JObject EncodeOne(object v)
        {
            switch (v)
            {
                case null:
                    return new JObject { ["t"] = "n" };
                case int i:
                    return new JObject { ["t"] = "i", ["v"] = i };
                case long l:
                    return new JObject { ["t"] = "l", ["v"] = l };
                case float f:
                    return new JObject { ["t"] = "f", ["v"] = f };
                case double d:
                    return new JObject { ["t"] = "d", ["v"] = d };
                case bool b:
                    return new JObject { ["t"] = "b", ["v"] = b };
                case string s:
                    return new JObject { ["t"] = "s", ["v"] = s };
                case Vector3 v3:
                    return new JObject { ["t"] = "v3", ["x"] = v3.x, ["y"] = v3.y, ["z"] = v3.z };
                case Quaternion q:
                    return new JObject { ["t"] = "q", ["x"] = q.x, ["y"] = q.y, ["z"] = q.z, ["w"] = q.w };
                case byte[] ba:
                    return new JObject { ["t"] = "ba", ["v"] = Convert.ToBase64String(ba) };
                default:
                    // Unknown type: best-effort string fallback so the stream doesn't tear.
                    Debug.LogWarning($"[StreamSerializer] unsupported type {v.GetType()}; encoding as string.");
                    return new JObject { ["t"] = "s", ["v"] = v.ToString() };
            }
        }

        private static object DecodeOne(JToken t)
        {
            if (!(t is JObject o)) return null;
            var tag = (string)o["t"];
            switch (tag)
            {
                case "n":  return null;
                case "i":  return (int)o["v"];
                case "l":  return (long)o["v"];
                case "f":  return (float)o["v"];
                case "d":  return (double)o["v"];
                case "b":  return (bool)o["v"];
                case "s":  return (string)o["v"];
                case "v3": return new Vector3((float)o["x"], (float)o["y"], (float)o["z"]);
                case "q":  return new Quaternion((float)o["x"], (float)o["y"], (float)o["z"], (float)o["w"]);
                case "ba":
                {
                    var s = (string)o["v"];
                    return string.IsNullOrEmpty(s) ? Array.Empty<byte>() : Convert.FromBase64String(s);
                }
                default:
                    Debug.LogWarning($"[StreamSerializer] unknown tag '{tag}'; returning null.");
                    return null;
            }
        }
    }
}
