/*
 * Propeller propulsor that turns shaft speed and inflow speed into thrust and shaft load torque.
 * Each Step first lets the base store V0 and angular velocity, then updates blade pitch (PID on
 * RPM, or a mapped input), and returns zeros when feathered. Otherwise it forms a blade velocity
 * and angle of attack, reads lift and drag coefficients from the airfoil profile, and derives
 * thrust, torque, power and efficiency. The stored fields keep the unscaled results, while the out
 * values are scaled.
 */
using PELLANOR.Aerodynamics.Environment;
using PELLANOR.Common.Utility;
using UnityEngine;

namespace PELLANOR.Aerodynamics.AircraftController.Propulsion.Propulsors
{
    public class PropellerPropulsor : PropulsorBase
    {
        public int bladeCount = 3;
        public float bladeWidth = 0.25f;

        public float  peakEfficiency     = 0.78f;
        public float  thrustCoefficient  = 1f;
        public float  dragCoefficient    = 1f;

        [Range(-45, 90)]
        public float pitchAngle = 45f;
        public bool feather = false;

        public enum PitchInputBinding
        {
            None,
            PropPitch,
            Rudder
        }
        public PitchInputBinding pitchInputBinding = PitchInputBinding.PropPitch;

        public bool windmilling = false;

        public float targetPropRPM = 2100f;
        public float minPitch      = 5f;
        public float maxPitch      = 54f;

        public float gizmoAngleOffset = 0f;

        public float Vp;
        public float aoa;
        public Airfoils.AirfoilProfile airfoilProfile;

        public float thrustMagnitude = 0f;
        public float dragMagnitude = 0f;

        public bool variablePropPitch = false;
        public bool autoPropPitch = false;

        PIDController _pitchController;

        public override void Awake()
        {
            base.Awake();

            if (airfoilProfile == null)
            {
                airfoilProfile = GetDefaultAirfoilProfile();
            }

            // The pitch controller exists only after Awake, so Step with autoPropPitch must not
            // run earlier.
            _pitchController = new PIDController(0.12f, 0.05f, 0f, 0f, 90f);
        }

        public override void OnDrawGizmosSelected()
        {
            base.OnDrawGizmosSelected();
        }

        public override void Step(float inAngVel,
                                  float maxAngVel,
                                  float         inV0,
                                  float         inTorque,
                                  Atmosphere    atmosphere,
                                  out float     outThrust,
                                  out float     outTorque)
        {
            // The base sets V0 and angularVelocity and zeroes both outs, so the feather return
            // below reports no thrust or torque to the caller.
            base.Step(inAngVel, maxAngVel, inV0, inTorque, atmosphere, out outThrust, out outTorque);

            AdjustPropPitch(angularVelocity);

            float pitch = feather ? 90f : pitchAngle;

            if (feather)
            {
                thrust = 0f;
                shaftTorque = 0f;
                propulsivePower = 0f;
                efficiency = 0f;
                return;
            }

            // Blade velocity mixes rotation at half radius, weighted by cos(pitch), with inflow,
            // weighted by sin(pitch). At pitch 0 it is ω × r × 0.5, and at pitch 90 it is just the
            // inflow.
            Vp = Mathf.Cos(pitch * Mathf.Deg2Rad) * angularVelocity * radius * 0.5f +
                       Mathf.Sin(pitch * Mathf.Deg2Rad) * inV0;

            // Compares against shaftTorque from the previous Step, since it is recomputed below.
            // Windmilling cuts thrust to 40%.
            windmilling = inTorque < -shaftTorque;
            float windmillingScale = windmilling ? 0.4f : 1f;

            // Angle of attack is blade pitch minus the inflow angle. With pitch 45 and V0 equal to
            // Vp, the inflow angle is 45, so the aoa is 0.
            aoa = pitch - Mathf.Atan2(V0, Vp) * Mathf.Rad2Deg;
            float area = radius * bladeWidth * bladeCount;
            // Dynamic pressure times total blade area (radius × width × count), using the default
            // density when no atmosphere is passed.
            float q = Vp * Vp * 0.5f * area * (atmosphere == null ? Atmosphere.rhoDefault : atmosphere.rho);

            thrustMagnitude = q * airfoilProfile.clCurve.Evaluate(aoa) * peakEfficiency * thrustCoefficient * windmillingScale;
            dragMagnitude = q * airfoilProfile.cdCurve.Evaluate(aoa) * dragCoefficient;

            thrust = thrustMagnitude;
            // Both thrust and drag forces act at the full radius to load the shaft.
            shaftTorque = (thrustMagnitude + dragMagnitude) * radius;
            // Propulsive power is stored in kW. The efficiency below multiplies back by 1000 to
            // divide by shaft power in W. It is reported as 1 when torque or speed is zero.
            propulsivePower = (thrust * V0) * 0.001f;

            efficiency = (shaftTorque == 0 || angularVelocity == 0) ? 1f :
                                (propulsivePower * 1000f) / (shaftTorque * angularVelocity);

            // Only the outputs are scaled, by 1.4 and 0.7. The thrust and shaftTorque fields keep
            // unscaled values.
            outThrust = thrust * 1.4f;
            outTorque = shaftTorque * 0.7f;
        }

        private void AdjustPropPitch(float inAngVel)
        {
            if (variablePropPitch)
            {
                if (autoPropPitch)
                {
                    // With auto pitch, the PID compares RPM to targetPropRPM and the correction is
                    // subtracted from maxPitch. For example, a correction of 10 gives 44 with
                    // maxPitch 54, clamped to minPitch..maxPitch.
                    _pitchController.ProcessVariable = UnitConverter.AngularVelocityToRPM(inAngVel);
                    _pitchController.SetPoint        = targetPropRPM;
                    float pitchCorrection            = _pitchController.ControlVariable(Time.fixedDeltaTime);
                    pitchAngle                       = Mathf.Clamp(maxPitch - pitchCorrection, minPitch, maxPitch);
                    return;
                }

                switch (pitchInputBinding)
                {
                    default:
                    case PitchInputBinding.None:
                        break;
                    case PitchInputBinding.PropPitch:
                        // Input in -1..1 is mapped to 0..1 before lerping. An input of 0 gives the
                        // midpoint, 29.5 with the defaults.
                        pitchAngle = Mathf.Lerp(minPitch, maxPitch, _inputManager.PropPitch * 0.5f + 0.5f);
                        break;
                    case PitchInputBinding.Rudder:
                        pitchAngle = Mathf.Lerp(minPitch, maxPitch, _inputManager.Rudder * 0.5f + 0.5f);
                        break;
                }
            }
        }

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor, so a default
        /// profile is filled in before play.
        /// </summary>
        void Reset()
        {
            if (airfoilProfile == null)
            {
                airfoilProfile = GetDefaultAirfoilProfile();
            }
        }

        private Airfoils.AirfoilProfile GetDefaultAirfoilProfile()
        {
            // Loads from a Resources folder path. The as-cast yields null if the asset is missing
            // or of another type.
            return Resources.Load("PELLANOR Aerodynamics/Defaults/DefaultSymmetricalAirfoilProfile") as Airfoils.AirfoilProfile;
        }
    }
}
