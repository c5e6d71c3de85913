/*
 * Turbine engine torque model. It follows the same state handling as the piston engine, but power
 * has no forced-induction factor: only curve, max power, density ratio and throttle.
 */
using UnityEngine;

namespace PELLANOR.Aerodynamics.AircraftController.Propulsion.Engines
{
    public class TurbineEngine : AircraftEngineBase
    {
        public override float CalculateTorque(float t, float dt)
        {
            // Density ratio to sea level, 1 when no atmosphere is found, floored at 0.01.
            float airDensity = _atmosphere == null ? 1f : (_atmosphere.rho / _atmosphere.rho0);
            airDensity = airDensity < 0.01f ? 0.01f : airDensity;

            // Off, stopping or under stall speed outside a start: only drag torque against the
            // spin.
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
                    // Reverse rotation during start snaps to a small positive speed and returns
                    // pure starter torque.
                    angularVelocity = 0.001f;
                    return starterTorque;
                }

                return 0;
            }

            isStalling = stallingEnabled && angularVelocity < stallAngularVelocity;

            if (isStalling)
            {
                generatedPower = 0;
            }
            else
            {
                generatedPower = powerCurve.Evaluate(RPMPercent) * maxPower * airDensity * throttlePosition;
            }


            // Same kW-to-torque conversion as the piston engine. For example, 100 kW at ω = 200
            // gives 500. Starter torque is added on top while starting.
            generatedTorque = isStalling ? 0 : generatedPower * 1000 / (angularVelocity == 0 ? 0.1f : angularVelocity);
            if (state == EngineState.Starting)
            {
                generatedTorque += starterTorque;
            }

            return generatedTorque;
        }
    }
}
