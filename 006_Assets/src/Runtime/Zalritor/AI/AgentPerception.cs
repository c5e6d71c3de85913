/*
 * Decides, at a fixed sweep rate, which living enemy tanks a tank can see, and reports each one to
 * a shared team belief store. SquadSweep is the entry point. When any squadmate's timer has
 * expired, it brackets one sweep of every squad member between the store's BeginSweep and Prune
 * calls. Configure must run first, because it supplies the tank itself, the store, the enemy list
 * and the occluder mask, and sets the first due time. The public counters record how many
 * candidates each gate rejected and are only read, never used to make decisions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zalritor.AI
{
    /// <summary>
    /// Publishes a tank's contacts into the team belief store.
    ///
    /// Each sweep checks every opposing tank against a range gate, a horizontal
    /// view arc and a line-of-sight raycast, and reports every visible enemy as
    /// an entry in the team belief table.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AgentPerception : MonoBehaviour
    {
        // ------------------------------------------------------------ tuning

        [Header("Sampling")]
        [Tooltip("Sight sweeps per second. Cost scales linearly; 5 Hz is ample because a tank cannot traverse meaningful cover in 200 ms.")]
        [Range(1f, 25f)] public float sampleHz = 5f;

        /// <summary>
        /// Checked as a squared distance between the two eye points, so 700 m becomes rangeSq =
        /// 490000.
        /// </summary>
        [Tooltip("Maximum sighting range in metres. Beyond this a contact is simply not noticed. Military Base's two bases sit further apart than this at 260 m, which produced a run with 270 sight sweeps and ZERO raycasts - every candidate was range-rejected before the occlusion test, so no squad ever acquired a contact.")]
        [Range(20f, 1200f)] public float maxSightRange = 700f;

        /// <summary>
        /// Halved into a cone either side of forward, so 200 gives ±100°. At 360 the half-arc is
        /// 180, which Vector3.Angle never exceeds, so no target is rejected for being outside the
        /// arc.
        /// </summary>
        [Tooltip("Total horizontal awareness arc in degrees, centred on the hull's forward axis.")]
        [Range(60f, 360f)] public float viewAngleDeg = 200f;

        /// <summary>
        /// The same height is added at both ends, so for tanks on level ground the ray runs
        /// parallel to the ground.
        /// </summary>
        [Tooltip("Metres above the tank origin that the sight ray is cast from and to. Keeps the ray off the ground plane and off the tank's own hull collider.")]
        [Range(0.5f, 5f)] public float eyeHeight = 2.2f;

        /// <summary>
        /// The decay constant is copied into the store only inside Configure, so editing it later
        /// has no effect until Configure runs again.
        /// </summary>
        [Header("Belief decay")]
        [Tooltip("Confidence decay constant in seconds. Larger = the squad trusts stale contacts longer.")]
        [Range(1f, 30f)] public float confidenceTauSec = 6f;

        // ------------------------------------------------------------ instrumented counters

        public int SweepCount => _sweeps;
        public int VisibleLastSweep { get; private set; }
        /// <summary>
        /// Reads -2 until the first sweep, -1 if a sweep finds no enemy list, and otherwise the
        /// list length.
        /// </summary>
        public int EnemyListCount { get; private set; } = -2;
        public int RejSelfDead { get; private set; }
        public int RejNoEnemyList { get; private set; }
        public int RejNoStore { get; private set; }
        public int LoopEntries { get; private set; }

        /// <summary>Total enemies seen by the flood loop across every sweep so far.</summary>
        public int CandidatesSeen { get; private set; }

        /// <summary>
        /// Why a candidate was not reported as a sighting, counted per rejection class.
        /// </summary>
        public int RejEnemyNull { get; private set; }
        public int RejEnemyDead { get; private set; }
        /// <summary>
        /// A candidate passes the gates in the order null, dead, range, arc, occlusion and stops at
        /// the first one it fails. So CandidatesSeen equals the sum of these rejections plus every
        /// sighting reported.
        /// </summary>
        public int RejRange { get; private set; }
        public int RejArc { get; private set; }
        public int RejOccluded { get; private set; }

        public float MaxArcSeen { get; private set; }
        /// <summary>
        /// Measured before the range gate, so out-of-range enemies count too. It stays at MaxValue
        /// until a live enemy has been measured.
        /// </summary>
        public float MinDistSeen { get; private set; } = float.MaxValue;
        /// <summary>
        /// The name of the first hit in the buffer that belongs to neither the observer nor the
        /// target.
        /// </summary>
        public string LastBlockerName { get; private set; }

        // ------------------------------------------------------------ lifecycle

        private AgentTankDriver _self;
        private TeamBeliefStore _store;
        private List<AgentTankDriver> _enemies;
        private LayerMask _occluderMask;

        /// <summary>
        /// Sim-time at which the next sight sweep is due.
        /// </summary>
        private float _nextSweepSimTime;
        private int _castsThisMatch;
        private int _sweeps;
        /// <summary>
        /// RaycastNonAlloc fills at most 16 entries, and any further hits are dropped.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[16];

        public int CastCount => _castsThisMatch;

        public void Configure(AgentTankDriver self, TeamBeliefStore store, List<AgentTankDriver> enemies, LayerMask occluderMask, int squadIndex)
        {
            _self = self;
            _store = store;
            _enemies = enemies;
            _occluderMask = occluderMask;
            if (_store != null) _store.TauSec = confidenceTauSec;
            // Three phase-offset slots spread the first sweeps of different squads across one sweep interval.
            _nextSweepSimTime = Time.time + (1f / Mathf.Max(0.01f, sampleHz)) * (squadIndex % 3) / 3f;
        }

        public bool DueToSweep(float nowSimTime) => nowSimTime >= _nextSweepSimTime;

        /// <summary>
        /// The one place squad perception sweeps are triggered. Once any squadmate is due,
        /// every squadmate sweeps in the same interval, so the relative geometry is identical
        /// for all of them.
        /// </summary>
        public static void SquadSweep(List<AgentTankDriver> squad, TeamBeliefStore store, float nowSimTime)
        {
            if (store == null || squad == null) return;

            bool anyDue = false;
            for (int i = 0; i < squad.Count; i++)
            {
                AgentPerception p = squad[i] != null ? squad[i].Perception : null;
                if (p != null && p.DueToSweep(nowSimTime)) { anyDue = true; break; }
            }
            // One due member is enough. Every other member then sweeps as well and resets its own
            // timer, so after this the squad's timers move in step.
            if (!anyDue) return;

            store.BeginSweep();
            for (int i = 0; i < squad.Count; i++)
            {
                AgentPerception p = squad[i] != null ? squad[i].Perception : null;
                if (p != null) p.Sweep(nowSimTime);
            }
            store.Prune(nowSimTime);
        }

        /// <summary>
        /// Publish this tank's contacts.
        /// </summary>
        public void Sweep(float nowSimTime)
        {
            // Scheduled from the current time rather than the old due time, so a late call does
            // not cause extra catch-up sweeps. The Max guard keeps a zero rate from dividing by
            // zero.
            _nextSweepSimTime = nowSimTime + 1f / Mathf.Max(0.01f, sampleHz);
            _sweeps++;

            VisibleLastSweep = 0;
            // These resets come before the guards, so a dead tank's VisibleLastSweep reads 0.
            EnemyListCount = _enemies == null ? -1 : _enemies.Count;

            if (_self == null || !_self.IsAlive) { RejSelfDead++; return; }
            if (_enemies == null) { RejNoEnemyList++; return; }
            if (_store == null) { RejNoStore++; return; }
            LoopEntries++;

            Vector3 eyes = transform.position + Vector3.up * eyeHeight;
            Vector3 fwd = transform.forward;
            Transform selfRoot = transform.root;
            float halfArc = viewAngleDeg * 0.5f;
            float rangeSq = maxSightRange * maxSightRange;

            for (int i = 0; i < _enemies.Count; i++)
            {
                CandidatesSeen++;
                AgentTankDriver enemy = _enemies[i];
                if (enemy == null)                  { RejEnemyNull++; continue; }
                if (!enemy.IsAlive)                  { RejEnemyDead++; continue; }

                Vector3 toTarget = (enemy.transform.position + Vector3.up * eyeHeight) - eyes;
                float distSq = toTarget.sqrMagnitude;
                float dOuter = UnityEngine.Mathf.Sqrt(distSq);
                if (dOuter < MinDistSeen) MinDistSeen = dOuter;

                // Comparing squared values avoids one square root for the gate. The root computed
                // above is still needed for the ray length and MinDistSeen.
                if (distSq > rangeSq)                { RejRange++; continue; }

                Vector3 toTargetFlat = new Vector3(toTarget.x, 0f, toTarget.z);
                // If the horizontal offset is under 0.1 m, the enemy is almost directly above or
                // below, so the arc counts as 0 and the target passes.
                float arc = toTargetFlat.sqrMagnitude > 0.01f ? Vector3.Angle(fwd, toTargetFlat) : 0f;
                if (arc > MaxArcSeen) MaxArcSeen = arc;
                if (arc > halfArc)                   { RejArc++; continue; }

                _castsThisMatch++;
                Transform enemyRoot = enemy.transform.root;
                // Dividing by the distance normalizes the direction. The ray's length of dOuter
                // ends exactly at the enemy's eye point.
                int n = Physics.RaycastNonAlloc(eyes, toTarget / dOuter, _hits, dOuter, _occluderMask, QueryTriggerInteraction.Ignore);
                bool blocked = false;
                for (int h = 0; h < n; h++)
                {
                    Collider hit = _hits[h].collider;
                    if (hit == null) continue;
                    Transform hitRoot = hit.transform.root;
                    // Colliders under the observer's or the target's root transform are skipped,
                    // so neither hull can block the sight line.
                    if (hitRoot == selfRoot || hitRoot == enemyRoot) continue;
                    blocked = true;
                    LastBlockerName = hit.name;
                    break;
                }
                if (blocked) { RejOccluded++; continue; }
                VisibleLastSweep++;
                // Reports the enemy's origin position, not the raised eye point that was traced.
                _store.ReportSighting(enemy.AgentId, enemy.transform.position, enemy.Velocity, enemy.HeadingDeg, enemy.Health, nowSimTime);
            }
        }
    }
}
