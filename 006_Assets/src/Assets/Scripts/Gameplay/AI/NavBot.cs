/*
 * Each frame, unless waitForExplicitAssign is set, the target is re-read from the parent entity's
 * BotBrain. Every repathInterval seconds the bot's position is snapped onto the NavMesh (within
 * sampleMaxDistance) and a fresh path is computed. Corners already within cornerArriveRadius are
 * skipped, and the bearing to the next corner becomes desiredSteer. With no entity or no target,
 * desiredSteer is zero.
 */
using UnityEngine;
using UnityEngine.AI;

namespace Zalritor
{
    /// <summary>
    /// A bot's "NavBot" child: follows a NavMesh path from the bot to its target and gives the steer toward the
    /// next corner, on BotBrain's steer scale. It follows the brain's own target unless it waits for assignTarget().
    /// </summary>
    public class NavBot : MonoBehaviour
    {
        public bool waitForExplicitAssign;
        public float steerCoef = 10f;
        public float repathInterval = 0.5f;
        public float cornerArriveRadius = 6f;
        public float sampleMaxDistance = 12f;

        [System.NonSerialized] public float desiredSteer;

        PlayerEntity self;
        PlayerEntity target;
        NavMeshPath path;
        Vector3[] corners = new Vector3[0];
        int corner;
        float nextRepath;

        void Awake()
        {
            self = GetComponentInParent<PlayerEntity>();
            path = new NavMeshPath();
        }

        public void assignTarget(PlayerEntity newTarget)
        {
            target = newTarget;
            // Zeroing nextRepath forces a new path on the next Update instead of waiting out the
            // interval.
            nextRepath = 0;
        }

        void Update()
        {
            if (!waitForExplicitAssign && self != null && self.botBrain != null)
                target = self.botBrain.target;
            if (self == null || self.tf == null || target == null || target.tf == null)
            {
                desiredSteer = 0;
                return;
            }

            Vector3 from = self.tf.position;
            if (Time.time >= nextRepath)
            {
                nextRepath = Time.time + repathInterval;
                NavMeshHit onMesh;
                bool ok = NavMesh.SamplePosition(from, out onMesh, sampleMaxDistance, NavMesh.AllAreas)
                          && NavMesh.CalculatePath(onMesh.position, target.tf.position, NavMesh.AllAreas, path);
                corners = ok ? path.corners : new Vector3[0];
                // Index 1 skips corners[0], which is the sampled start point itself.
                corner = 1;
            }

            // The loop never advances past the last corner, so the path's end always remains a
            // waypoint.
            while (corner < corners.Length - 1 && (corners[corner] - from).sqrMagnitude < cornerArriveRadius * cornerArriveRadius)
                corner++;
            // If sampling or path calculation failed, corners is empty and the bot steers straight
            // at the target.
            Vector3 waypoint = corner < corners.Length ? corners[corner] : target.tf.position;
            Vector3 local = self.tf.InverseTransformPoint(waypoint);
            // Atan2 gives the bearing in radians (-π..π), and dividing by π maps it to -1..1. A
            // waypoint due right (x=1, z=0) gives 0.5 × 10 = 5 with the default steerCoef.
            desiredSteer = Mathf.Atan2(local.x, local.z) / Mathf.PI * steerCoef;
        }
    }
}
