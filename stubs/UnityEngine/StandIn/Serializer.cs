// Stand-in for Unity's engine: what Unity's serializer does to scripts — fills null serialized fields on
// creation, and copies serialized state (remapping inner references) when an object is instantiated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine.StandIn
{
    internal static class Serializer
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Assembly EngineAssembly = typeof(Object).Assembly;

        public static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Flags))
                    if (!f.IsLiteral && !f.IsStatic) yield return f;
        }

        public static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsNotSerialized) return false;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) return false;
            return IsSerializableType(f.FieldType);
        }

        public static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsValueType && t.Assembly == EngineAssembly) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsElementType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsElementType(t.GetGenericArguments()[0]);
            return IsUserSerializable(t);
        }

        private static bool IsElementType(Type t) => !t.IsArray && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) && IsSerializableType(t);

        private static bool IsUserSerializable(Type t)
        {
            if (t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t) || t.IsGenericTypeDefinition) return false;
            if (!t.IsDefined(typeof(SerializableAttribute), false)) return false;
            string ns = t.Namespace ?? "";
            return !(ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal) || ns.StartsWith("Newtonsoft", StringComparison.Ordinal) || t.Assembly == typeof(object).Assembly);
        }

        /// <summary>Like Unity's serializer on a new script: null strings become "", arrays and lists empty,
        /// [Serializable] classes and UnityEvents new. Engine references stay null.</summary>
        public static void FillDefaults(object obj, int depth = 0)
        {
            // A nested class reached at depth 8 is created but its own null fields stay null,
            // while Unity's serializer goes ten levels deep before it stops.
            if (obj == null || depth > 7 || obj.GetType().Assembly == EngineAssembly && !(obj is UnityEventBase)) return;
            foreach (FieldInfo f in AllFields(obj.GetType()))
            {
                if (!IsSerialized(f) || f.GetValue(obj) != null) continue;
                object value = NewDefault(f.FieldType, depth);
                if (value != null) f.SetValue(obj, value);
            }
        }

        private static object NewDefault(Type t, int depth)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            if (typeof(Object).IsAssignableFrom(t) || t.IsValueType) return null;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(t);
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return null;
            object o = Activator.CreateInstance(t, true);
            FillDefaults(o, depth + 1);
            return o;
        }

        /// <summary>Copies the serialized state of <paramref name="source"/> into <paramref name="target"/> (same type).
        /// Engine components copy all their state; scripts only what Unity serializes.</summary>
        public static void CopyState(object source, object target, IDictionary<Object, Object> map)
        {
            bool engineType = source.GetType().Assembly == EngineAssembly;
            foreach (FieldInfo f in AllFields(source.GetType()))
            {
                if (f.DeclaringType == typeof(Object) || f.DeclaringType == typeof(Component) || f.DeclaringType == typeof(GameObject)
                    || f.DeclaringType == typeof(MonoBehaviour) || f.DeclaringType == typeof(Transform)) continue;
                if (f.IsInitOnly) continue;
                if (!engineType && !IsSerialized(f) && f.DeclaringType != typeof(Behaviour)) continue;
                f.SetValue(target, CopyValue(f.GetValue(source), map, 0));
            }
        }

        public static object CopyValue(object value, IDictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
                case UnityEventBase e: return e.CopyWithListeners();
                case Array a:
                    Array copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                    return copy;
            }
            Type t = value.GetType();
            // A struct is returned as a copy of its value, so Object references inside a
            // [Serializable] struct still point at the source's objects; Unity's Instantiate
            // remaps such references into the copy as it does for fields of classes.
            if (t.IsValueType) return value;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)value) list.Add(CopyValue(item, map, depth + 1));
                return list;
            }
            if (depth > 7 || !IsUserSerializable(t)) return value;
            object clone = Activator.CreateInstance(t, true);
            foreach (FieldInfo f in AllFields(t))
                if (IsSerialized(f)) f.SetValue(clone, CopyValue(f.GetValue(value), map, depth + 1));
            return clone;
        }
    }
}
