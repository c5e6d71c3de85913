// Stand-in for Unity's engine: the Material and Shader members scripts and renderers use — a material's property
// values held by name (colours, floats, vectors, textures, keywords), its copies (a renderer's own instances),
// and shaders found by name among the assets the host registered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Material
    {
        private readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();

        /// <summary>A copy of <paramref name="source"/>: its shader, name and every property value.</summary>
        public Material(Material source)
        {
            CopyFields(source, true);
            name = source.name;
        }

        /// <summary>The main colour ("_Color"); white until set.</summary>
        public Color color
        {
            get => m_Colors.TryGetValue("_Color", out Color c) ? c : Color.white;
            set => m_Colors["_Color"] = value;
        }

        /// <summary>The main texture ("_MainTex").</summary>
        public Texture mainTexture
        {
            get => m_Textures.TryGetValue("_MainTex", out Texture t) ? t : null;
            set => m_Textures["_MainTex"] = value;
        }

        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public Color GetColor(string name) => name == "_Color" ? color : m_Colors.TryGetValue(name, out Color c) ? c : default;
        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out float v) ? v : 0f;
        public void SetVector(string name, Vector4 value) => m_Vectors[name] = value;
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);

        /// <summary>The queue the material draws in (-1: its shader's).</summary>
        public int renderQueue { get; set; } = -1;

        /// <summary>Takes every property value of <paramref name="mat"/>; keeps this material's shader.</summary>
        public void CopyPropertiesFromMaterial(Material mat) => CopyFields(mat, false);

        // Copies the fields of every Material part (collections as new collections), so members added later come along.
        private void CopyFields(Material source, bool withShader)
        {
            foreach (FieldInfo f in typeof(Material).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (!withShader && f.FieldType == typeof(Shader)) continue;
                object value = f.GetValue(source);
                if (value is ICollection && value.GetType().IsGenericType)
                    value = Activator.CreateInstance(value.GetType(), value);
                f.SetValue(this, value);
            }
        }
    }

    public partial class Shader
    {
        private static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>();
        private static readonly HashSet<string> s_GlobalKeywords = new HashSet<string>();

        /// <summary>A shader the host registered (as a resource, under any path) with this name; null when the build has none.</summary>
        public static Shader Find(string name) => Resources.s_Assets.Values.OfType<Shader>().FirstOrDefault(s => s && s.name == name);

        public static int PropertyToID(string name)
        {
            lock (s_PropertyIds)
            {
                if (!s_PropertyIds.TryGetValue(name, out int id)) s_PropertyIds[name] = id = s_PropertyIds.Count + 1;
                return id;
            }
        }

        public static void DisableKeyword(string keyword) => s_GlobalKeywords.Remove(keyword);
    }
}
