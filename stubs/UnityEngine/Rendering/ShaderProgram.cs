// Stand-in for Unity's engine: what a shader computes. Nothing compiles HLSL here, so the host gives a shader the
// program its source would run, in C# (ShaderPrograms.Create): CommandBuffer.Blit calls it for each texel of the target.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class Shader
    {
        internal static readonly Dictionary<int, Vector4> s_GlobalVectors = new Dictionary<int, Vector4>();
        internal ShaderProgram m_Program;
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>A shader's fragment program: the colour it writes to one texel.</summary>
    public delegate Vector4 ShaderProgram(ShaderInput input);
}
