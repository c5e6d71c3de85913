// Stand-in for Unity's engine: calling script messages by name (most-derived method, any visibility).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class Messages
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly ConcurrentDictionary<(Type, string, int), MethodInfo> s_Cache = new ConcurrentDictionary<(Type, string, int), MethodInfo>();

        /// <summary>The most-derived instance method of that name with that many parameters (-1: any), or null.</summary>
        public static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            return s_Cache.GetOrAdd((type, name, parameterCount), key =>
            {
                for (Type t = key.Item1; t != null && t != typeof(object); t = t.BaseType)
                    foreach (MethodInfo m in t.GetMethods(Flags))
                        if (m.Name == key.Item2 && !m.IsGenericMethodDefinition && (key.Item3 < 0 || m.GetParameters().Length == key.Item3))
                            return m;
                return null;
            });
        }

        /// <summary>Calls a parameterless message if the object has it; a returned IEnumerator starts as a coroutine.</summary>
        public static bool Call(object target, string name)
        {
            MethodInfo m = FindMethod(target.GetType(), name, 0);
            if (m == null) return false;
            Run(target, m, null);
            return true;
        }

        /// <summary>SendMessage to every script on the object: a one-parameter method gets the value, a parameterless one is called as is.</summary>
        public static bool Send(GameObject go, string name, object value)
        {
            if (!go.activeInHierarchy) return false;
            bool any = false;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed || !(c is MonoBehaviour)) continue;
                MethodInfo one = FindMethod(c.GetType(), name, 1);
                MethodInfo m = one != null && (value == null || one.GetParameters()[0].ParameterType.IsInstanceOfType(value)) ? one : FindMethod(c.GetType(), name, 0);
                if (m == null) continue;
                any = true;
                object[] args = m.GetParameters().Length == 1 ? new[] { value ?? DefaultOf(m.GetParameters()[0].ParameterType) } : null;
                Run(c, m, args);
            }
            return any;
        }

        public static object Run(object target, MethodInfo m, object[] args)
        {
            try
            {
                object result = m.Invoke(target, args);
                if (result is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
                return result;
            }
            catch (TargetInvocationException ex)
            {
                Engine.ReportException(ex.InnerException ?? ex);
                return null;
            }
        }

        private static object DefaultOf(Type t) => t.IsValueType ? Activator.CreateInstance(t) : null;
    }
}
