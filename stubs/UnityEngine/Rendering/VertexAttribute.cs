// Stand-in for Unity's engine: the vertex attributes a mesh can carry (Unity's values).
namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position = 0, Normal = 1, TexCoord0 = 4 }
}
