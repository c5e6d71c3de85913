// Stand-in for Unity's engine: MeshCollider. Its bounds are those of the mesh it was made for
// (CreatePrimitive sets the primitive's); no mesh is tested, only the box.
namespace UnityEngine
{
    public partial class MeshCollider : Collider
    {
        internal Bounds m_MeshBounds;

        internal override Bounds LocalBounds => m_MeshBounds;
    }
}
