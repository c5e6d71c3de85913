// Stand-in for Unity's engine: Shader and Material, data holders for shader properties (nothing is rendered).
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        /// <summary>The property names the shader declares (the host or a test names them).</summary>
        internal readonly HashSet<string> m_Properties = new HashSet<string>();
    }

    public partial class Material : Object
    {
        private readonly Dictionary<string, Vector2> m_TextureOffsets = new Dictionary<string, Vector2>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }

        public bool HasProperty(string name) => shader != null && shader.m_Properties.Contains(name);
        public void SetTextureOffset(string name, Vector2 value) => m_TextureOffsets[name] = value;
    }
}
