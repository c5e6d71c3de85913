// Stand-in for Unity's engine: SphereCollider (its bounds are the sphere's box).
namespace UnityEngine
{
    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (2f * radius));

        // A sphere scales by its largest axis and its box doesn't grow when it turns.
        internal override Bounds WorldBounds()
        {
            Vector3 s = transform.lossyScale;
            float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * radius * scale));
        }
    }
}
