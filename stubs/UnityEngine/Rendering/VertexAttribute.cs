// Stand-in for Unity's engine: the vertex attributes a mesh can carry and the formats they are stored in (Unity's values).
namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position = 0, Normal = 1, TexCoord0 = 4 }

    public enum VertexAttributeFormat { Float32 = 0 }
}
