// Stand-in for Unity's engine: NavMesh queries on the baked areas (see Engine.BakeNavMesh); paths are straight lines.
using UnityEngine.StandIn;

namespace UnityEngine.AI
{
    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>How far off the mesh a path's start may be and still count as on it.</summary>
        private const float OnMeshTolerance = 0.5f;

        /// <summary>The nearest point of the NavMesh within maxDistance of the source position.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = maxDistance * maxDistance;
            bool found = false;
            foreach (Bounds area in Engine.NavMeshAreas)
            {
                Vector3 p = area.ClosestPoint(sourcePosition);
                float d = (p - sourcePosition).sqrMagnitude;
                if (d > best) continue;
                best = d;
                hit.position = p;
                found = true;
            }
            return found;
        }

        /// <summary>A straight path: complete when the target is on the mesh, else partial up to the start area's
        /// nearest point to it; false (invalid) when the start is off the mesh.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.Set(NavMeshPathStatus.PathInvalid);
            Bounds? start = AreaAt(sourcePosition);
            if (start == null) return false;
            if (AreaAt(targetPosition) != null)
                path.Set(NavMeshPathStatus.PathComplete, sourcePosition, targetPosition);
            else
                path.Set(NavMeshPathStatus.PathPartial, sourcePosition, start.Value.ClosestPoint(targetPosition));
            return true;
        }

        private static Bounds? AreaAt(Vector3 position)
        {
            foreach (Bounds area in Engine.NavMeshAreas)
                if (area.SqrDistance(position) <= OnMeshTolerance * OnMeshTolerance) return area;
            return null;
        }
    }
}
