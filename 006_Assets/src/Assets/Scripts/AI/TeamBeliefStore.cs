using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Zalritor.AI
{
    /// <summary>
    /// One team's shared picture of the enemy, fed by its tanks' perception sweeps: a sweep clears the
    /// "in sight" marks, each sighting refreshes a belief, and beliefs whose confidence has decayed away are pruned.
    /// </summary>
    public sealed class TeamBeliefStore
    {
        /// <summary>Beliefs below this confidence are forgotten.</summary>
        public const float ForgetBelowConfidence = 0.05f;

        public readonly string TeamId;

        /// <summary>Confidence decay constant, in seconds.</summary>
        public float TauSec = 6f;

        private readonly Dictionary<string, AgentBelief> _beliefs = new Dictionary<string, AgentBelief>();

        public TeamBeliefStore(string teamId)
        {
            TeamId = teamId;
        }

        public int Count => _beliefs.Count;

        /// <summary>Enemies reported in sight during the latest sweep.</summary>
        public int SightingCount { get; private set; }

        public void BeginSweep()
        {
            SightingCount = 0;
            var ids = new List<string>(_beliefs.Keys);
            foreach (string id in ids)
            {
                AgentBelief b = _beliefs[id];
                b.currentlyVisible = false;
                _beliefs[id] = b;
            }
        }

        public void ReportSighting(string enemyId, Vector3 pos, Vector3 vel, float headingDeg, float health, float now)
        {
            AgentBelief b;
            if (_beliefs.TryGetValue(enemyId, out b) && b.currentlyVisible)
                return;   // another squad-mate already saw it this sweep
            SightingCount++;
            _beliefs[enemyId] = new AgentBelief
            {
                enemyId = enemyId,
                currentlyVisible = true,
                lastSeenPos = pos,
                lastSeenVel = vel,
                lastSeenHeadingDeg = headingDeg,
                lastSeenHealth = health,
                lastSeenTime = now,
            };
        }

        public void Prune(float now)
        {
            var stale = new List<string>();
            foreach (var kv in _beliefs)
                if (kv.Value.Confidence(now, TauSec) < ForgetBelowConfidence)
                    stale.Add(kv.Key);
            foreach (string id in stale)
                _beliefs.Remove(id);
        }

        /// <summary>The enemy the team is surest of: in sight first, then the freshest.</summary>
        public bool TryGetBest(float now, out AgentBelief best)
        {
            best = default;
            float bestConfidence = -1f;
            foreach (AgentBelief b in _beliefs.Values)
            {
                float c = b.Confidence(now, TauSec);
                if (c > bestConfidence)
                {
                    bestConfidence = c;
                    best = b;
                }
            }
            return bestConfidence >= 0f;
        }

        public bool TryGet(string id, out AgentBelief belief)
        {
            if (id != null && _beliefs.TryGetValue(id, out belief))
                return true;
            belief = default;
            return false;
        }

        /// <summary>Replaces the list's contents with the current beliefs.</summary>
        public void CopyTo(List<AgentBelief> into)
        {
            into.Clear();
            into.AddRange(_beliefs.Values);
        }

        /// <summary>The beliefs as a JSON array: id, last seen position and velocity, heading, health, in sight, age, confidence.</summary>
        public string ToJsonBody(float simT)
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder("[");
            bool first = true;
            foreach (AgentBelief b in _beliefs.Values)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"id\":\"").Append(b.enemyId).Append('"')
                  .Append(",\"pos\":").Append(Vec(b.lastSeenPos, inv))
                  .Append(",\"vel\":").Append(Vec(b.lastSeenVel, inv))
                  .Append(",\"heading\":").Append(b.lastSeenHeadingDeg.ToString("0.#", inv))
                  .Append(",\"health\":").Append(Mathf.RoundToInt(b.lastSeenHealth).ToString(inv))
                  .Append(",\"visible\":").Append(b.currentlyVisible ? "true" : "false")
                  .Append(",\"ageSec\":").Append(Mathf.Max(0f, simT - b.lastSeenTime).ToString("0.##", inv))
                  .Append(",\"confidence\":").Append(b.Confidence(simT, TauSec).ToString("0.###", inv))
                  .Append('}');
            }
            return sb.Append(']').ToString();
        }

        private static string Vec(Vector3 v, CultureInfo inv)
        {
            return "{\"x\":" + v.x.ToString("0.##", inv) + ",\"y\":" + v.y.ToString("0.##", inv) + ",\"z\":" + v.z.ToString("0.##", inv) + "}";
        }
    }
}
