using UnityEngine;

namespace Zalritor.Core.Math
{
    /// <summary>
    /// Aim solution for a projectile under constant gravity and linear drag against a target moving
    /// with constant acceleration. Flight times are searched numerically: for a time t the launch
    /// velocity that reaches the target's position at t is exact, and a solution is a t whose launch
    /// speed equals the muzzle speed (the low arc is the first such t, the high arc the second).
    /// </summary>
    public static class BallisticSolver
    {
        private const int ScanSteps = 256;
        private const int RefineSteps = 40;
        private const float DefaultMaxTime = 30f;

        public static BallisticAimResult Solve(ref BallisticQuery q)
        {
            var result = new BallisticAimResult();
            if (q.muzzleSpeed <= 0f) return result;

            float maxTime = q.projectileLife > 0f ? q.projectileLife : DefaultMaxTime;
            float low = -1f, high = -1f;
            float prevT = 1e-4f;
            float prevF = LaunchVelocity(ref q, prevT).magnitude - q.muzzleSpeed;
            for (int i = 1; i <= ScanSteps; i++)
            {
                float t = maxTime * i / ScanSteps;
                float f = LaunchVelocity(ref q, t).magnitude - q.muzzleSpeed;
                if ((prevF > 0f) != (f > 0f))
                {
                    float root = Refine(ref q, prevT, t);
                    if (low < 0f) low = root;
                    else if (high < 0f) high = root;
                }
                prevT = t;
                prevF = f;
            }

            float first = q.preferLowArc ? low : high;
            float second = q.preferLowArc ? high : low;
            if (TryAccept(ref q, first, ref result) || TryAccept(ref q, second, ref result))
                result.isHighArc = result.timeOfFlight == high && high > 0f;
            return result;
        }

        private static bool TryAccept(ref BallisticQuery q, float t, ref BallisticAimResult result)
        {
            if (t <= 0f) return false;
            Vector3 v = LaunchVelocity(ref q, t);
            Vector3 up = q.gravity.sqrMagnitude > 0f ? -q.gravity.normalized : Vector3.up;
            float elevation = 90f - Vector3.Angle(up, v);
            if (q.maxElevationDeg > 0f && elevation > q.maxElevationDeg) return false;

            Vector3 target = TargetAt(ref q, t);
            result.canHit = true;
            result.timeOfFlight = t;
            result.aimDirection = v.normalized;
            result.launchElevationDeg = elevation;
            result.aimPoint = q.firePos + result.aimDirection * (target - q.firePos).magnitude;
            return true;
        }

        private static float Refine(ref BallisticQuery q, float a, float b)
        {
            float fa = LaunchVelocity(ref q, a).magnitude - q.muzzleSpeed;
            for (int i = 0; i < RefineSteps; i++)
            {
                float m = 0.5f * (a + b);
                float fm = LaunchVelocity(ref q, m).magnitude - q.muzzleSpeed;
                if ((fa > 0f) == (fm > 0f)) { a = m; fa = fm; }
                else b = m;
            }
            return 0.5f * (a + b);
        }

        private static Vector3 TargetAt(ref BallisticQuery q, float t)
        {
            return q.targetPos + q.targetVel * t + 0.5f * t * t * q.targetAccel;
        }

        /// <summary>The launch velocity that puts the projectile on the target after time t.</summary>
        private static Vector3 LaunchVelocity(ref BallisticQuery q, float t)
        {
            Vector3 delta = TargetAt(ref q, t) - q.firePos;
            float k = q.linearDrag;
            if (k <= 1e-5f)
                return (delta - 0.5f * t * t * q.gravity) / t;
            // dv/dt = g - k v  =>  p(t) = p0 + (v0 - g/k)(1 - e^-kt)/k + g t / k
            float decay = (1f - Mathf.Exp(-k * t)) / k;
            return (delta - q.gravity * (t / k)) / decay + q.gravity / k;
        }
    }
}
