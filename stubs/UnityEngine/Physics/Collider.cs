// Stand-in for Unity's engine: Collider, the base of the collider shapes. Queries and contacts test the
// world bounds (AABB) only.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        /// <summary>Every collider made, for the queries and contacts (a walk of the whole hierarchy per ray was the tests' cost).</summary>
        internal static readonly List<Collider> s_All = new List<Collider>();
        public Collider() => s_All.Add(this);

        private bool m_Enabled = true;
        /// <summary>Switching a collider on or off changes its body's mass distribution (measured again at the next force).</summary>
        public bool enabled
        {
            get => m_Enabled;
            set { m_Enabled = value; Engine.s_Structure++; if (attachedRigidbody is Rigidbody rb) rb.m_ColliderMeasured = false; }
        }
        public bool isTrigger { get; set; }

        /// <summary>World-space axis-aligned bounds of the shape.</summary>
        public Bounds bounds => WorldBounds();

        private long m_BoundsAt = -1;
        private Bounds m_BoundsLocal, m_BoundsWorld;

        internal virtual Bounds WorldBounds()
        {
            Bounds local = LocalBounds;
            long at = transform.LastChange();
            if (at == m_BoundsAt && local.Equals(m_BoundsLocal)) return m_BoundsWorld;   // nothing moved since it was measured
            Bounds b = default;
            bool first = true;
            foreach (Vector3 corner in Corners(local))
            {
                Vector3 p = transform.TransformPoint(corner);
                if (first) { b = new Bounds(p, Vector3.zero); first = false; }
                else b.Encapsulate(p);
            }
            m_BoundsAt = at;
            m_BoundsLocal = local;
            return m_BoundsWorld = b;
        }

        /// <summary>The closest point on the collider's bounds (the point itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        internal Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>();

        /// <summary>Whether contacts and queries see it: enabled, on an active object, its body detecting collisions.</summary>
        internal bool IsLive => enabled && !m_Destroyed && gameObject.activeInHierarchy && !(this is WheelCollider)
            && (attachedRigidbody is Rigidbody rb ? rb.detectCollisions : true);

        /// <summary>The corners of the shape's box in its own transform's space.</summary>
        internal IEnumerable<Vector3> LocalCorners() => Corners(LocalBounds);

        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        internal static IEnumerable<Vector3> Corners(Bounds b)
        {
            Vector3 lo = b.min, hi = b.max;
            for (int i = 0; i < 8; i++)
                yield return new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z);
        }
    }
}
