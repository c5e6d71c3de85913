// Stand-in for Unity's engine: Rigidbody. Plain integration each fixed step (gravity, forces, torques,
// damping, constraints); no contact solver (Engine.Physics.cs runs the step).
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, Acceleration = 5 }
    public enum RigidbodyConstraints { None = 0, FreezeAll = 126 }
    public enum CollisionDetectionMode { Discrete = 0 }

    public partial class Rigidbody : Component
    {
        private float m_Mass = 1f;
        private Vector3 m_Velocity, m_AngularVelocity;
        // What forces added since the last step will change, applied at the step (as Unity does).
        internal Vector3 m_PendingAcceleration, m_PendingVelocityChange, m_PendingAngularAcceleration, m_PendingAngularVelocityChange;
        private Vector3? m_CenterOfMass;
        internal bool m_Sleeping;
        // The colliders' centre and inertia, measured once per step.
        private Vector3? m_ColliderCenter, m_ColliderInertia;
        internal bool m_ColliderMeasured;

        public float mass { get => m_Mass; set { m_Mass = Mathf.Max(value, 1e-7f); m_ColliderMeasured = false; } }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        private bool m_DetectCollisions = true;
        public bool detectCollisions { get => m_DetectCollisions; set { m_DetectCollisions = value; Engine.s_Structure++; } }
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public Vector3 linearVelocity
        {
            get => m_Velocity;
            set { m_Velocity = value; m_Sleeping = false; }
        }

        public Vector3 angularVelocity
        {
            get => m_AngularVelocity;
            set { m_AngularVelocity = value; m_Sleeping = false; }
        }

        /// <summary>Unity's older names for linearVelocity and linearDamping.</summary>
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public float drag { get => linearDamping; set => linearDamping = value; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        /// <summary>Local; by default the centre of the attached colliders (zero without colliders).</summary>
        public Vector3 centerOfMass
        {
            // Unity places the default centre of mass by the colliders' volumes. Here it is the
            // middle of one box around all their corners, so a large collider and a small distant
            // one give the midpoint rather than a point near the large one.
            get { MeasureColliders(); return m_CenterOfMass ?? m_ColliderCenter ?? Vector3.zero; }
            set => m_CenterOfMass = value;
        }

        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;

        /// <summary>Diagonal inertia about the centre of mass, in body axes.</summary>
        public Vector3 inertiaTensor => LocalInertia();

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            m_Sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: m_PendingAcceleration += force / m_Mass; break;
                case ForceMode.Acceleration: m_PendingAcceleration += force; break;
                case ForceMode.Impulse: m_PendingVelocityChange += force / m_Mass; break;
            }
        }

        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            m_Sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: m_PendingAngularAcceleration += ApplyInverseInertia(torque); break;
                case ForceMode.Acceleration: m_PendingAngularAcceleration += torque; break;
                case ForceMode.Impulse: m_PendingAngularVelocityChange += ApplyInverseInertia(torque); break;
            }
        }

        public void AddRelativeTorque(Vector3 torque) => AddTorque(transform.rotation * torque, ForceMode.Force);

        public void AddForceAtPosition(Vector3 force, Vector3 position) => AddForceAtPosition(force, position, ForceMode.Force);

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        /// <summary>Velocity of a world point moving with the body.</summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint) => m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);

        public void Sleep()
        {
            m_Sleeping = true;
            m_Velocity = m_AngularVelocity = Vector3.zero;
        }

        public bool IsSleeping() => m_Sleeping;

        /// <summary>Body-local inertia of a solid box around the colliders at this mass ((1,1,1) without colliders, as Unity).</summary>
        internal Vector3 LocalInertia()
        {
            MeasureColliders();
            return m_ColliderInertia ?? Vector3.one;
        }

        private Vector3 ApplyInverseInertia(Vector3 worldTorque)
        {
            Quaternion r = transform.rotation;
            Vector3 local = Quaternion.Inverse(r) * worldTorque, inertia = LocalInertia();
            return r * new Vector3(local.x / inertia.x, local.y / inertia.y, local.z / inertia.z);
        }

        /// <summary>Body-local bounds of the colliders attached to this body: their centre and a solid box's inertia.</summary>
        private void MeasureColliders()
        {
            if (m_ColliderMeasured) return;
            m_ColliderMeasured = true;
            m_ColliderCenter = m_ColliderInertia = null;
            Bounds bounds = default;
            bool any = false;
            foreach (Collider c in gameObject.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.attachedRigidbody != this || c is WheelCollider) continue;
                foreach (Vector3 corner in c.LocalCorners())
                {
                    Vector3 p = Quaternion.Inverse(transform.rotation) * (c.transform.TransformPoint(corner) - transform.position);
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else bounds.Encapsulate(p);
                }
            }
            if (!any) return;
            // Unity derives inertia from each collider's actual shape, while here a solid box over
            // their combined bounds stands in: size 2×1×1 at mass 12 gives (2, 5, 5), each axis at
            // least 1e-4.
            Vector3 s = bounds.size;
            float k = m_Mass / 12f;
            m_ColliderCenter = bounds.center;
            m_ColliderInertia = new Vector3(Mathf.Max(k * (s.y * s.y + s.z * s.z), 1e-4f), Mathf.Max(k * (s.x * s.x + s.z * s.z), 1e-4f),
                Mathf.Max(k * (s.x * s.x + s.y * s.y), 1e-4f));
        }

        /// <summary>One fixed step: pending forces, gravity, damping, constraints, then the pose.</summary>
        internal void Step(float dt)
        {
            Vector3 v = m_Velocity + m_PendingVelocityChange + m_PendingAcceleration * dt;
            Vector3 w = m_AngularVelocity + m_PendingAngularVelocityChange + m_PendingAngularAcceleration * dt;
            m_PendingAcceleration = m_PendingVelocityChange = m_PendingAngularAcceleration = m_PendingAngularVelocityChange = Vector3.zero;
            m_ColliderMeasured = false;
            if (isKinematic || m_Sleeping) return;
            if (useGravity) v += Physics.gravity * dt;
            v *= Mathf.Max(0f, 1f - linearDamping * dt);
            w *= Mathf.Max(0f, 1f - angularDamping * dt);
            int c = (int)constraints;
            for (int i = 0; i < 3; i++)
            {
                if ((c & (2 << i)) != 0) v[i] = 0f;
                if ((c & (16 << i)) != 0) w[i] = 0f;
            }
            m_Velocity = v;
            m_AngularVelocity = w;
            // Move about the centre of mass so that spinning doesn't drift the body.
            Vector3 com = worldCenterOfMass;
            float angle = w.magnitude * dt * Mathf.Rad2Deg;
            Quaternion turn = angle > 0f ? Quaternion.AngleAxis(angle, w.normalized) : Quaternion.identity;
            Quaternion rotation = (turn * transform.rotation).normalized;
            transform.rotation = rotation;
            transform.position = com + v * dt - rotation * centerOfMass;
        }
    }
}
