using System;
using UnityEngine;

namespace Zalritor.AI
{
    /// <summary>
    /// How a human of some skill drives and shoots: the noise, latency and limits an agent tank applies to
    /// its otherwise exact inputs.
    /// </summary>
    [Serializable]
    public sealed class HumanProfile
    {
        public string profileName = "regular";
        /// <summary>0..1: how readily it closes on and engages remembered contacts.</summary>
        public float aggression = 0.5f;

        [Header("Driving")]
        public float routeNoiseMeters = 2f;
        public float throttleJitter = 0.08f;
        public float steerJitter = 0.06f;
        /// <summary>Throttle positions it can hold; 0 = analogue, 1 = on/off like a key.</summary>
        public int throttleSteps;
        /// <summary>Time constant, in seconds, of how fast its steering follows the wanted steer.</summary>
        public float steerSmoothing = 0.15f;

        [Header("Gunnery")]
        public float reactionMeanSec = 0.45f;
        public float reactionSpreadSec = 0.12f;
        public float targetSwitchPenaltySec = 0.3f;
        public float leadErrorFraction = 0.15f;
        public float leadErrorAngularScale = 2f;
        /// <summary>0..1: chance of firing at a remembered, unseen position.</summary>
        public float suppressiveFireChance = 0.2f;
        public float aimOvershoot = 0.2f;
        public float aimSettleTimeSec = 0.5f;
        public float aimTurnRateDegPerSec = 90f;
        public float baseMissRate = 0.15f;
        /// <summary>Added miss rate per m/s of its own speed.</summary>
        public float missPerSpeed = 0.01f;
        /// <summary>Added miss rate per point of damage taken in the last few seconds.</summary>
        public float missPerDamage = 0.004f;
        public float missSpreadDeg = 3f;
        public float fireIntervalJitterFraction = 0.4f;

        public static float NextFloat(System.Random rng, float min, float max)
        {
            return min + (float)rng.NextDouble() * (max - min);
        }

        /// <summary>A reaction time drawn around the mean (normal), never under 0.1 s.</summary>
        public float SampleReactionLatency(System.Random rng)
        {
            double u1 = 1.0 - rng.NextDouble(), u2 = rng.NextDouble();
            double normal = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
            return Mathf.Max(0.1f, reactionMeanSec + (float)normal * reactionSpreadSec);
        }

        public float QuantizeThrottle(float throttle)
        {
            if (throttleSteps <= 0)
                return throttle;
            return Mathf.RoundToInt(throttle * throttleSteps) / (float)throttleSteps;
        }

        /// <summary>Chance that a shot goes astray, growing with its own speed and recent damage.</summary>
        public float ComputeMissRate(float speed, float recentDamage)
        {
            return Mathf.Clamp01(baseMissRate + missPerSpeed * speed + missPerDamage * recentDamage);
        }
    }
}
