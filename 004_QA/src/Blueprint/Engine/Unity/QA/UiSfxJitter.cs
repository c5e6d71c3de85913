using System;

namespace Zalritor.QA
{
    /// <summary>
    /// Pure, host-independent helper for an optional "micro pitch variation" on UI
    /// sounds: every UI sound riding an identical base pitch can read as mechanical.
    /// <para>
    /// This is just the numeric half; the caller passes in a <see cref="Random"/> (or
    /// constructs one with a fixed seed for determinism in a test), so this class stays
    /// a pure function of (base, jitter, rng-draw) with no hidden static state.
    /// </para>
    /// </summary>
    public static class UiSfxJitter
    {
        /// <summary>
        /// Returns <paramref name="baseValue"/> perturbed by a uniformly-distributed
        /// offset in <c>[-jitter, +jitter]</c>. <paramref name="jitter"/> at or below
        /// zero (or a null <paramref name="rng"/>) returns <paramref name="baseValue"/>
        /// unchanged.
        /// </summary>
        public static float Jittered(float baseValue, float jitter, Random rng)
        {
            if (jitter <= 0f || rng == null) return baseValue;
            double offset = (rng.NextDouble() * 2.0 - 1.0) * jitter;
            return (float)(baseValue + offset);
        }
    }
}
