// Stand-in for Unity's engine: the host's way to make a shader asset with its program (see ShaderProgram).
namespace UnityEngine.StandIn
{
    public static class ShaderPrograms
    {
        /// <summary>A shader asset named <paramref name="name"/> (for Shader.Find once registered as a resource) running <paramref name="program"/>.</summary>
        public static Shader Create(string name, ShaderProgram program) => new Shader { name = name, m_Program = program };
    }
}
