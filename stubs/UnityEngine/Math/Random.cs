// Part of the stand-in for Unity's engine: UnityEngine.Random.
namespace UnityEngine
{
    public static partial class Random
    {
        private static readonly System.Random s_Rng = new System.Random();

        private static double Next01Inclusive()
        {
            lock (s_Rng) return s_Rng.Next() / (double)(int.MaxValue - 1);
        }

        /// <summary>A random float in [0, 1], both ends included.</summary>
        public static float value => (float)Next01Inclusive();

        /// <summary>A random float in [min, max], both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            (float)(minInclusive + (maxInclusive - (double)minInclusive) * Next01Inclusive());

        /// <summary>A random int in [min, max); min when they are equal; in (max, min] when min is greater.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            long span = (long)maxExclusive - minInclusive;
            long r;
            lock (s_Rng) r = s_Rng.NextInt64(System.Math.Abs(span));
            return span > 0 ? (int)(minInclusive + r) : (int)(minInclusive - r);
        }

        /// <summary>A uniformly distributed random rotation.</summary>
        public static Quaternion rotation
        {
            get
            {
                double u1, u2, u3;
                lock (s_Rng)
                {
                    u1 = s_Rng.NextDouble();
                    u2 = s_Rng.NextDouble() * 2 * System.Math.PI;
                    u3 = s_Rng.NextDouble() * 2 * System.Math.PI;
                }
                double a = System.Math.Sqrt(1 - u1), b = System.Math.Sqrt(u1);
                return new Quaternion(
                    (float)(a * System.Math.Sin(u2)), (float)(a * System.Math.Cos(u2)),
                    (float)(b * System.Math.Sin(u3)), (float)(b * System.Math.Cos(u3)));
            }
        }
    }
}
