// Stand-in for Unity's engine: BoxCollider (a box of size around center, in the object's space).
namespace UnityEngine
{
    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBounds => new Bounds(center, size);
    }
}
