// Stand-in for Unity's engine: MeshFilter, holds the mesh its MeshRenderer draws.
namespace UnityEngine
{
    public sealed partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
