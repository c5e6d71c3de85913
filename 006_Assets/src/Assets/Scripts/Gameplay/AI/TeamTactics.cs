using System.Collections.Generic;
using UnityEngine;

namespace Zalritor
{
    /// <summary>
    /// Team geometry for bots: where to hold off a target, and how to keep clear of team-mates.
    /// </summary>
    public static class TeamTactics
    {
        /// <summary>The point on the self-to-target line that lies <paramref name="standoff"/> from the target.</summary>
        public static Vector3 StandoffPoint(Vector3 self, Vector3 target, float standoff)
        {
            Vector3 away = self - target;
            if (away.sqrMagnitude < 1e-6f)
                return target;
            return target + away.normalized * standoff;
        }

        /// <summary>
        /// Push away from every other position inside <paramref name="radius"/>: each contributes
        /// <paramref name="strength"/> scaled by how deep inside the radius it is.
        /// </summary>
        public static Vector3 SeparationOffset(Vector3 self, List<Vector3> others, float radius, float strength)
        {
            Vector3 push = Vector3.zero;
            for (int i = 0; i < others.Count; i++)
            {
                Vector3 away = self - others[i];
                float d = away.magnitude;
                if (d >= radius || d < 1e-3f)
                    continue;
                push += away / d * (strength * (1f - d / radius));
            }
            return push;
        }
    }
}
