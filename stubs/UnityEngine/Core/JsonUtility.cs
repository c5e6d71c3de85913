// Stand-in for Unity's engine: JsonUtility.FromJson with the serializer's rules — the fields Unity serializes
// (public or [SerializeField], of serializable types) are read by name; fields the JSON lacks keep their defaults
// (null strings "", arrays and lists empty, as Unity's serializer leaves a new object); invalid JSON throws.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException) { throw new ArgumentException("JSON parse error: Invalid value."); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must represent an object type.");
                // A type derived from UnityEngine.Object is not refused here, unlike Unity's
                // FromJson, which throws an ArgumentException for MonoBehaviour and
                // ScriptableObject types.
                object obj = Activator.CreateInstance(typeof(T), true);
                Fill(obj, doc.RootElement);
                return (T)obj;
            }
        }

        private static void Fill(object obj, JsonElement json)
        {
            Serializer.FillDefaults(obj);
            foreach (FieldInfo f in Serializer.AllFields(obj.GetType()))
            {
                if (!Serializer.IsSerialized(f) || !json.TryGetProperty(f.Name, out JsonElement value)) continue;
                if (TryRead(value, f.FieldType, out object read)) f.SetValue(obj, read);
            }
        }

        private static bool TryRead(JsonElement value, Type type, out object read)
        {
            read = null;
            switch (value.ValueKind)
            {
                case JsonValueKind.String when type == typeof(string):
                    read = value.GetString();
                    return true;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    if (type != typeof(bool)) return false;
                    read = value.GetBoolean();
                    return true;
                case JsonValueKind.Number when type.IsEnum:
                    read = Enum.ToObject(type, value.TryGetInt64(out long e) ? e : (long)value.GetDouble());
                    return true;
                case JsonValueKind.Number when type.IsPrimitive && type != typeof(bool) && type != typeof(char):
                    read = Convert.ChangeType(value.TryGetInt64(out long l) && type != typeof(float) && type != typeof(double)
                        ? (object)l : value.GetDouble(), type, System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                case JsonValueKind.Array when type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>):
                    Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    var items = new List<object>();
                    foreach (JsonElement item in value.EnumerateArray())
                        items.Add(TryRead(item, element, out object r) ? r : (element.IsValueType ? Activator.CreateInstance(element) : null));
                    if (type.IsArray)
                    {
                        Array array = Array.CreateInstance(element, items.Count);
                        for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                        read = array;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(type);
                        foreach (object item in items) list.Add(item);
                        read = list;
                    }
                    return true;
                case JsonValueKind.Object when !typeof(Object).IsAssignableFrom(type) && Serializer.IsSerializableType(type) && !type.IsPrimitive:
                    read = Activator.CreateInstance(type, true);
                    Fill(read, value);
                    return true;
            }
            return false;
        }
    }
}
