// Stands in for the PELLANOR plugin's NRigidbody (NPhysics): a substepping predictor beside the aircraft's Rigidbody.
// Each FixedUpdate it raises OnPrePhysicsSubstep, then for each substep OnPhysicsSubstep — forces added with
// isSubstepped move a predicted copy of the body (reported as StepPositionDelta/StepRotationDelta and
// GetPointVelocity) — then OnPostPhysicsSubstep, and hands the substeps' mean force and torque to the Rigidbody.
using System;
using UnityEngine;

namespace PELLANOR.NPhysics
{
    [RequireComponent(typeof(Rigidbody))]
    public class NRigidbody : MonoBehaviour
    {
        [Tooltip("    Physics substeps per fixed update.")]
        public int substeps = 4;

        public event Action<float, float> OnPrePhysicsSubstep;
        public event Action<float, float, int> OnPhysicsSubstep;
        public event Action<float, float> OnPostPhysicsSubstep;

        public Vector3 StepPositionDelta { get; private set; }
        public Quaternion StepRotationDelta { get; private set; } = Quaternion.identity;

        private Rigidbody _rigidbody;
        private bool _substepping;
        private Vector3 _position, _velocity, _angularVelocity, _force, _torque, _totalForce, _totalTorque;
        private Quaternion _rotation;

        private void Awake()
        {
            _rigidbody = GetComponent<Rigidbody>();
        }

        private void FixedUpdate()
        {
            float t = Time.time, dt = Time.fixedDeltaTime;
            int n = Mathf.Max(substeps, 1);
            float h = dt / n;

            _position = _rigidbody.worldCenterOfMass;
            _rotation = _rigidbody.transform.rotation;
            _velocity = _rigidbody.linearVelocity;
            _angularVelocity = _rigidbody.angularVelocity;
            _totalForce = _totalTorque = Vector3.zero;
            StepPositionDelta = Vector3.zero;
            StepRotationDelta = Quaternion.identity;

            OnPrePhysicsSubstep?.Invoke(t, dt);
            _substepping = true;
            try
            {
                for (int i = 0; i < n; i++)
                {
                    _force = _torque = Vector3.zero;
                    OnPhysicsSubstep?.Invoke(t + i * h, h, i);
                    Integrate(h);
                    _totalForce += _force * h;
                    _totalTorque += _torque * h;
                }
            }
            finally
            {
                _substepping = false;
            }
            OnPostPhysicsSubstep?.Invoke(t, dt);

            // The Rigidbody's own step then gives the body the same change of momentum over the fixed step.
            _rigidbody.AddForce(_totalForce / dt);
            _rigidbody.AddTorque(_totalTorque / dt);
        }

        /// <summary>Velocity of a world point on the body: the predicted body's while substepping.</summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            if (!_substepping)
            {
                return _rigidbody.GetPointVelocity(worldPoint);
            }

            return _velocity + Vector3.Cross(_angularVelocity, worldPoint - _position);
        }

        /// <summary>A force at a world point: within a substep when isSubstepped, else straight to the Rigidbody.</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 point, bool isSubstepped)
        {
            if (!isSubstepped || !_substepping)
            {
                _rigidbody.AddForceAtPosition(force, point);
                return;
            }

            _force += force;
            _torque += Vector3.Cross(point - _position, force);
        }

        private void Integrate(float h)
        {
            Vector3 acceleration = _force / _rigidbody.mass + (_rigidbody.useGravity ? Physics.gravity : Vector3.zero);
            _velocity += acceleration * h;

            Vector3 inertia = _rigidbody.inertiaTensor;
            Vector3 local = Quaternion.Inverse(_rotation) * _torque;
            _angularVelocity += _rotation * new Vector3(local.x / inertia.x, local.y / inertia.y, local.z / inertia.z) * h;

            Vector3 dP = _velocity * h;
            float angle = _angularVelocity.magnitude * h * Mathf.Rad2Deg;
            Quaternion dR = angle > 0f ? Quaternion.AngleAxis(angle, _angularVelocity.normalized) : Quaternion.identity;
            _position += dP;
            _rotation = (dR * _rotation).normalized;
            StepPositionDelta = dP;
            StepRotationDelta = dR;
        }
    }
}
