// Stand-in for Unity's engine: shader assets for the host to register as resources (Shader.Find finds them by name).
using System.Linq;

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        /// <summary>A shader asset named <paramref name="name"/> declaring <paramref name="properties"/> (what Material.HasProperty answers).</summary>
        public static Shader CreateShader(string name, params string[] properties)
        {
            var shader = new Shader { name = name };
            shader.m_Properties.UnionWith(properties ?? Enumerable.Empty<string>());
            return shader;
        }
    }
}
