/*
 * Piston engine torque model. Power comes from the power curve at the current RPM, scaled by max
 * power, throttle, the forced-induction coefficient and the air density ratio. Power is then
 * turned into torque, with starter torque added while starting.
 */
using UnityEngine;

namespace PELLANOR.Aerodynamics.AircraftController.Propulsion.Engines
{
    public class PistonEngine : AircraftEngineBase
    {
        [Tooltip("    Turbocharger or supercharger.")]
        public ForcedInduction forcedInduction;

        public override void Awake()
        {
            base.Awake();

            // Overrides any inspector assignment with a component on the same object. If there is
            // none, the power factor below falls back to 1.
            forcedInduction = GetComponent<ForcedInduction>();
        }

        public override float CalculateTorque(float t, float dt)
        {
            // Density relative to sea level, or 1 without an atmosphere. It is floored at 0.01 so
            // power never drops to zero with altitude alone.
            float atmPowerCoefficient = _atmosphere      == null ? 1f : (_atmosphere.rho / _atmosphere.rho0);
            atmPowerCoefficient = atmPowerCoefficient < 0.01f ? 0.01f : atmPowerCoefficient;

            // While off, stopping, or below stall speed when not starting, only internal drag
            // acts, opposing the direction of spin.
            if (state == EngineState.Off || state == EngineState.Stopping ||
                (angularVelocity < stallAngularVelocity && state != EngineState.Starting))
            {
                generatedPower = 0;
                return -internalDragTorque * Mathf.Sign(angularVelocity);
            }

            if (angularVelocity < 0)
            {
                if (state == EngineState.Starting)
                {
                    // Reverse spin during start is reset to a tiny forward value and the starter
                    // alone drives the shaft.
                    angularVelocity = 0.001f;
                    return starterTorque;
                }

                return 0;
            }

            // Below stall speed this point is reached only while starting, since other states
            // returned above.
            isStalling = stallingEnabled && angularVelocity < stallAngularVelocity;

            if (isStalling)
            {
                generatedPower = 0;
            }
            else
            {
                float forcedInductionPower = forcedInduction == null ? 1f : forcedInduction.PowerCoefficient;

                generatedPower = powerCurve.Evaluate(RPMPercent) * maxPower * throttlePosition *
                                 forcedInductionPower *
                                 atmPowerCoefficient;
            }


            // Power is treated as kW: torque = power × 1000 / ω. A zero ω uses 0.1 to avoid
            // dividing by zero.
            generatedTorque = isStalling ? 0 : generatedPower * 1000 / (angularVelocity == 0 ? 0.1f : angularVelocity);
            if (state == EngineState.Starting)
            {
                generatedTorque += starterTorque;
            }

            return generatedTorque;
        }
    }
}
