/*
 * Simulates forced-induction boost for the engine on the same GameObject. Each frame, Update turns
 * throttle times engine RPM percent into a target boost. A turbocharger eases toward that target,
 * while a supercharger takes it at once. PowerCoefficient then turns boost into a power multiplier
 * for callers.
 */
using System;
using UnityEngine;

namespace PELLANOR.Aerodynamics.AircraftController.Propulsion.Engines
{
    [Serializable]
    [RequireComponent(typeof(PistonEngine))]
    public class ForcedInduction : MonoBehaviour
    {
        public enum ForcedInductionType
        {
            Turbocharger,
            Supercharger
        }

        [Range(0, 1)]
        [Tooltip("Use values towards 0 for large turbos, and near 1 for small turbos.\r\n" +
                 "Lower linearity values will need higher engine RPM to spool up.\r\n" +
                 "Forced to 1 for superchargers")]
        public float linearity = 0.7f;

        /// <summary>
        /// Indicated boost as a percentage of maximum. Can be used for boost gauges.
        /// </summary>
        [Tooltip("    Boost value as percentage in 0 to 1 range. Unitless.\r\n" +
                 "    Can be used for boost gauges.")]
        [Range(0, 1)]
        public float boost;

        /// <summary>
        /// Maximum amount of power in percentage that will be added.
        /// </summary>
        [Tooltip("Additional power that will be added to the engine's power.\r\n" +
                 "This is the maximum value possible and depends on spool percent.")]
        [Range(0, 2)]
        public float powerGainMultiplier = 1.4f;

        /// <summary>
        /// Time in seconds it takes for the turbo to reach full boost from 0.
        /// </summary>
        [Tooltip("Shortest time possible needed for turbo to spool up to its maximum RPM.\r\n" +
                 "Use larger values for larger turbos and vice versa.\r\n" +
                 "Forced to 0 for superchargers.")]
        [Range(0.1f, 2f)]
        public float spoolUpTime = 0.12f;

        [Tooltip("    Type of forced induction.")]
        public ForcedInductionType forcedInductionType;

        private AircraftEngineBase _targetEngine;

        public float PowerCoefficient
        {
            get
            {
                if (!isActiveAndEnabled)
                {
                    return 1;
                }

                // With boost 0.5 and the default gain of 1.4, this gives 1.7. A disabled component
                // always returns 1, so it leaves power unchanged.
                return 1f + boost * powerGainMultiplier;
            }
        }

        private void Awake()
        {
            _targetEngine = GetComponent<AircraftEngineBase>();
        }

        /// <summary>
        /// Holds the SmoothDamp velocity between frames. It must persist across frames for the
        /// damping to stay continuous.
        /// </summary>
        private float _spoolVelocity;

        public void Update()
        {
            // The exponent runs from 1 to 2, so lower linearity lowers the target at part load.
            // For example, a product of 0.5 with linearity 0.7 gives 0.5^1.3, about 0.41.
            float l = Mathf.Pow(_targetEngine.throttlePosition * _targetEngine.RPMPercent, 2f - linearity);

            if (forcedInductionType == ForcedInductionType.Turbocharger)
            {
                // Closing the throttle below 0.1 while boost is above 0.3 drops boost to zero at
                // once instead of spooling down.
                if (_targetEngine.throttlePosition < 0.1f && boost > 0.3f)
                {
                    boost = 0f;
                }
                else
                {
                    boost = Mathf.SmoothDamp(boost, l, ref _spoolVelocity, spoolUpTime);
                }
            }
            else
            {
                // A supercharger has no spool lag, so spoolUpTime has no effect here.
                boost = l;
            }

            // Keeps boost in the 0 to 1 range that gauges and PowerCoefficient expect.
            boost = Mathf.Clamp01(boost);
        }
    }
}
