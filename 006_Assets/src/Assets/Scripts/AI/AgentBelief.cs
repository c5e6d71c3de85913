using UnityEngine;

namespace Zalritor.AI
{
    /// <summary>What a team knows about one enemy tank: where and how it was last seen, and whether it is in sight now.</summary>
    public struct AgentBelief
    {
        public string enemyId;
        public bool currentlyVisible;
        public Vector3 lastSeenPos;
        public Vector3 lastSeenVel;
        public float lastSeenHeadingDeg;
        public float lastSeenHealth;
        public float lastSeenTime;

        /// <summary>Dead reckoning from the last sighting, for at most <paramref name="maxSec"/> seconds.</summary>
        public Vector3 ExtrapolatedPos(float now, float maxSec)
        {
            float dt = Mathf.Clamp(now - lastSeenTime, 0f, maxSec);
            return lastSeenPos + lastSeenVel * dt;
        }

        /// <summary>1 while in sight, then decaying as exp(-age / tau).</summary>
        public float Confidence(float now, float tauSec)
        {
            if (currentlyVisible)
                return 1f;
            return Mathf.Exp(-Mathf.Max(0f, now - lastSeenTime) / Mathf.Max(0.01f, tauSec));
        }
    }
}
