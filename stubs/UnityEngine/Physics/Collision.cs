// Stand-in for Unity's engine: Collision, what OnCollisionEnter/Stay/Exit receive (seen from the receiver).
namespace UnityEngine
{
    public class Collision
    {
        internal Collider m_Other;

        /// <summary>The other side's body, if it has one.</summary>
        public Rigidbody rigidbody => m_Other.attachedRigidbody;

        /// <summary>The other side's body object, or its collider's object when it has no body.</summary>
        public GameObject gameObject => rigidbody != null ? rigidbody.gameObject : m_Other.gameObject;

        public Vector3 relativeVelocity { get; internal set; }
    }
}
