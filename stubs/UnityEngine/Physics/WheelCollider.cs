// Stand-in for Unity's engine: WheelCollider. A ray down from the wheel finds the ground; a grounded wheel
// pushes its body with a suspension spring and its motor torque, and reports how it slips. It takes part in
// no contacts and no queries.
namespace UnityEngine
{
    public struct WheelHit
    {
        public Vector3 point;
        public Vector3 normal;
        public Collider collider;
        public float forwardSlip;
        public float sidewaysSlip;
    }

    public partial class WheelCollider : Collider
    {
        // Unity's defaults for the suspension.
        internal float m_SuspensionDistance = 0.3f, m_Spring = 35000f, m_Damper = 4500f;

        public float radius { get; set; } = 0.5f;
        public float motorTorque { get; set; }
        public float steerAngle { get; set; }

        public bool isGrounded => FindGround(out _);

        /// <summary>Turns per minute of a wheel rolling without slip at its body's speed along the wheel's heading.</summary>
        public float rpm
        {
            get
            {
                Rigidbody body = attachedRigidbody;
                float speed = body != null ? Vector3.Dot(body.GetPointVelocity(transform.position), WheelForward()) : 0f;
                return speed / (2f * Mathf.PI * radius) * 60f;
            }
        }

        internal override Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one * (2f * radius));

        /// <summary>The ground under the wheel and the slip of its contact. The wheel rolls without spinning (no forward slip);
        /// sideways slip is the share of the contact's speed across the wheel.</summary>
        public bool GetGroundHit(out WheelHit hit)
        {
            hit = default;
            if (!FindGround(out RaycastHit ground)) return false;
            hit.point = ground.point;
            hit.normal = ground.normal;
            hit.collider = ground.collider;
            Rigidbody body = attachedRigidbody;
            Vector3 v = body != null ? body.GetPointVelocity(ground.point) : Vector3.zero;
            Vector3 side = Vector3.Cross(transform.up, WheelForward());
            hit.sidewaysSlip = v.magnitude > 1e-3f ? Vector3.Dot(v, side) / v.magnitude : 0f;
            return true;
        }

        private Vector3 WheelForward() => Quaternion.AngleAxis(steerAngle, transform.up) * transform.forward;

        private bool FindGround(out RaycastHit hit)
        {
            hit = default;
            if (!enabled || !gameObject.activeInHierarchy) return false;
            Rigidbody body = attachedRigidbody;
            float reach = m_SuspensionDistance + radius;
            foreach (RaycastHit h in Physics.RaycastAll(new Ray(transform.position, -transform.up), reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if ((body == null || h.collider.attachedRigidbody != body) && (hit.collider == null || h.distance < hit.distance)) hit = h;
            return hit.collider != null;
        }

        /// <summary>Each fixed step: suspension and motor force on the body while grounded.</summary>
        internal void Step()
        {
            Rigidbody body = attachedRigidbody;
            if (body == null || !FindGround(out RaycastHit ground)) return;
            float compression = m_SuspensionDistance + radius - ground.distance;
            float speed = Vector3.Dot(body.GetPointVelocity(transform.position), transform.up);
            float load = Mathf.Max(0f, m_Spring * compression - m_Damper * speed);
            body.AddForceAtPosition(transform.up * load, transform.position);
            if (motorTorque != 0f) body.AddForceAtPosition(WheelForward() * (motorTorque / radius), ground.point);
        }
    }
}
