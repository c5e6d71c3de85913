// Stand-in for Unity's engine: CapsuleCollider, standing along its local y axis (its bounds are the capsule's box).
namespace UnityEngine
{
    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        internal override Bounds LocalBounds => new Bounds(center, new Vector3(2f * radius, Mathf.Max(height, 2f * radius), 2f * radius));
    }
}
