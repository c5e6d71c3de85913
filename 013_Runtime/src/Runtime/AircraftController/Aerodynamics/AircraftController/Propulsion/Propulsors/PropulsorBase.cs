/*
 * Base for propulsors. It holds the shared shaft, thrust and efficiency state and the geometry for
 * applying thrust. Awake looks up the input manager, rigidbody and atmosphere in the parent
 * hierarchy. Each FixedUpdate spins the visual model, and ApplyThrust pushes the rigidbody along
 * the world-space thrust direction at the world-space thrust point. Step here only records the
 * inputs and zeroes the outs, and subclasses call it first before their own calculation.
 */
using PELLANOR.Aerodynamics.AircraftController.Input;
using PELLANOR.Aerodynamics.Environment;
using UnityEngine;

namespace PELLANOR.Aerodynamics.AircraftController.Propulsion.Propulsors
{
    public abstract class PropulsorBase : MonoBehaviour
    {
        public enum RotationDirection
        {
            Left  = 0,
            Right = 1,
        }

        public float radius                = 1f;
        public float inertia               = 4f;
        public float gearRatio             = 1f;
        public float propulsivePower;
        [Tooltip("    Direction of propeller rotation. Affects animation only.")]
        public RotationDirection rotationDirection = RotationDirection.Right;


        [Tooltip("    Direction in which the thrust will be applied in local coordinates.")]
        public Vector3 thrustDirection = Vector3.forward;
        [Tooltip("    Point at which the thrust will be applied in local coordinates.")]
        public Vector3 thrustPoint     = Vector3.zero;

        [Tooltip("    Amount of thrust when propeller is rotating in opposite direction.")]
        public float reverseThrustCoefficient = 0.3f;

        public float angularVelocity;
        public float thrust;
        public float shaftTorque;
        public float efficiency;

        public float V0;

        protected Rigidbody                     _targetRigidbody;
        protected Atmosphere                    _atmosphere;
        protected Input.AircraftInputManager _inputManager;

        public Vector3 ThrustDirection
        {
            get { return transform.TransformDirection(thrustDirection); }
        }

        public Vector3 ThrustPoint
        {
            get { return transform.TransformPoint(thrustPoint); }
        }

        public virtual void Awake()
        {
            // Inertia below 0.001 is raised to 0.001 with a warning.
            if (inertia < 0.001f)
            {
                Debug.LogWarning("Inertia too low and will be set to minimum value");
                inertia = 0.001f;
            }

            _inputManager    = GetComponentInParent<AircraftInputManager>();
            _targetRigidbody = GetComponentInParent<Rigidbody>();
            _atmosphere      = GetComponentInParent<Atmosphere>();
        }

        public virtual void FixedUpdate()
        {
            UpdateVisual();
        }

        public virtual void OnDrawGizmosSelected()
        {
            
        }

        public virtual void UpdateVisual()
        {
            // Spins about the local forward axis. The spin rotates this transform, so a
            // thrustPoint off that axis turns with it, while a thrustDirection along forward does
            // not.
            transform.localRotation *= Quaternion.AngleAxis(GetZAngleDelta(), transform.InverseTransformDirection(transform.forward));
        }

        public virtual float GetZAngleDelta()
        {
            // Angle per fixed step is ω × gearRatio × fixedDeltaTime × 60. For example, ω = 100
            // with gear 1 and dt 0.02 gives 120. The angle is negated for Right rotation.
            float angle = angularVelocity * gearRatio * Time.fixedDeltaTime * 60f;
            if (rotationDirection == RotationDirection.Right)
            {
                angle = -angle;
            }

            return angle;
        }

        public virtual void ApplyThrust(float thrust)
        {
            _targetRigidbody.AddForceAtPosition(ThrustDirection * thrust, ThrustPoint);
        }

        public virtual void Step(float inAngVel,
                                 float maxAngVel,
                                 float         inV0,
                                 float         inTorque,
                                 Atmosphere    atmosphere,
                                 out float     thrustOut,
                                 out float     torqueOut)
        {
            // Stores the inputs for subclasses to read after calling base, and zeroes the outs so
            // an early return reports nothing.
            V0              = inV0;
            angularVelocity = inAngVel;
            thrustOut       = 0f;
            torqueOut       = 0f;
        }
    }
}
