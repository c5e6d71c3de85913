// Stand-in for Unity's engine: Physics — gravity and the queries (rays, sphere casts, overlaps) against the
// colliders' world bounds (AABB), with layer masks and trigger filtering.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        internal static readonly Vector3 DefaultGravity = new Vector3(0f, -9.81f, 0f);
        internal static readonly HashSet<(Collider, Collider)> s_Ignored = new HashSet<(Collider, Collider)>();

        public static Vector3 gravity { get; set; } = DefaultGravity;

        /// <summary>Contacts between the two colliders stop (or start again).</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { s_Ignored.Add((collider1, collider2)); s_Ignored.Add((collider2, collider1)); }
            else { s_Ignored.Remove((collider1, collider2)); s_Ignored.Remove((collider2, collider1)); }
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = Cast(ray.origin, ray.direction, radius, maxDistance, layerMask, queryTriggerInteraction).OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = Colliders(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius);
            return Fill(found, results);
        }

        private const int AllLayers = ~0;

        private static long s_LiveAt = -1;
        private static Collider[] s_Live;

        /// <summary>The live colliders (measured again only after <see cref="Engine.s_Structure"/> has changed) on the mask's layers.</summary>
        internal static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction query)
        {
            if (s_LiveAt != Engine.s_Structure)
            {
                Collider.s_All.RemoveAll(c => c.m_Destroyed);
                s_Live = Collider.s_All.Where(c => c.IsLive).ToArray();
                s_LiveAt = Engine.s_Structure;
            }
            // UseGlobal always counts triggers here, while in Unity it follows
            // Physics.queriesHitTriggers, which is true by default, so results differ only once
            // that setting is off.
            return s_Live
                .Where(c => (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore));
        }

        /// <summary>A ray (radius 0) or a sphere swept along it against each collider's bounds grown by the radius. Like Unity,
        /// a collider the ray starts in (or the sphere starts overlapping) is not hit.</summary>
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            var ray = new Ray(origin, direction.normalized);
            foreach (Collider c in Colliders(layerMask, query))
            {
                Bounds b = c.bounds;
                // Growing the box by the radius keeps square edges and corners. A sphere passing
                // close to a corner can therefore hit here where Unity, sweeping a true sphere,
                // misses. Such hits also get a single axis normal instead of the direction from
                // the contact to the sphere's centre.
                b.extents += Vector3.one * radius;
                if (!b.IntersectRay(ray, out float distance) || distance < 0f || distance > maxDistance) continue;
                Vector3 center = ray.GetPoint(distance), normal = FaceNormal(b, center);
                hits.Add(new RaycastHit { point = center - normal * radius, normal = normal, distance = distance, collider = c });
            }
            return hits;
        }

        /// <summary>The outward normal of the box face a surface point lies on.</summary>
        private static Vector3 FaceNormal(Bounds b, Vector3 p)
        {
            int axis = 0;
            float best = float.MaxValue, sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                float toMin = Mathf.Abs(p[i] - b.min[i]), toMax = Mathf.Abs(b.max[i] - p[i]);
                if (toMin < best) { best = toMin; axis = i; sign = -1f; }
                if (toMax < best) { best = toMax; axis = i; sign = 1f; }
            }
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            return n;
        }

        private static int Fill<T>(IEnumerable<T> found, T[] results)
        {
            int n = 0;
            foreach (T item in found)
            {
                if (n == results.Length) break;
                results[n++] = item;
            }
            return n;
        }
    }
}
