// Stand-in for Unity's engine: Resources, answered from the assets and prefabs the host registered by path.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
        internal static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>();

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null || !s_Assets.TryGetValue(Normalize(path), out Object asset) || !asset) return null;
            return Match(asset, systemTypeInstance);
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string prefix = Normalize(path);
            // Keys are matched only under path + "/", so a path that names a single asset returns
            // nothing here. Unity's LoadAll also returns the asset at that exact path.
            prefix = prefix.Length == 0 ? "" : prefix + "/";
            return s_Assets.Where(kv => kv.Key.StartsWith(prefix, StringComparison.Ordinal) && kv.Value)
                .Select(kv => Match(kv.Value, typeof(T))).OfType<T>().ToArray();
        }

        /// <summary>Unity's built-in assets (e.g. the legacy font): a blank asset of that name.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = "builtin:" + path;
            if (!s_Assets.TryGetValue(key, out Object asset) || !asset)
                s_Assets[key] = asset = (Object)Activator.CreateInstance(typeof(T), true);
            asset.name = System.IO.Path.GetFileNameWithoutExtension(path);
            return (T)asset;
        }

        internal static string Normalize(string path) => path.Replace('\\', '/').Trim('/');

        private static Object Match(Object asset, Type type)
        {
            if (type.IsInstanceOfType(asset)) return asset;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return null;
        }
    }
}
