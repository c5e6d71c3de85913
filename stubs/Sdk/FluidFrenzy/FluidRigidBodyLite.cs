// Stands in for FluidFrenzy's FluidRigidBodyLite (FluidFrenzy 1.2.12, not on any registry), the variant for players
// without compute shaders: a Rigidbody that floats on the simulations (FluidSimulationManager), sampled at its
// centre each physics step, sized by the bounds of its colliders.
using UnityEngine;

namespace FluidFrenzy
{
    public class FluidRigidBodyLite : MonoBehaviour
    {
        protected Rigidbody m_rigidBody;
        protected bool m_isInWater;
        /// <summary>The body's colliders' bounds in its own space.</summary>
        protected Bounds m_localSpaceBounds = new Bounds(Vector3.zero, Vector3.one);

        protected virtual void Awake()
        {
            m_rigidBody = GetComponent<Rigidbody>();
        }

        protected virtual void Start()
        {
            Collider[] colliders = GetComponentsInChildren<Collider>();
            if (colliders.Length == 0) return;
            Bounds world = colliders[0].bounds;
            foreach (Collider c in colliders) world.Encapsulate(c.bounds);
            Vector3 scale = transform.lossyScale;
            m_localSpaceBounds = new Bounds(transform.InverseTransformPoint(world.center),
                new Vector3(world.size.x / scale.x, world.size.y / scale.y, world.size.z / scale.z));
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void FixedUpdate()
        {
            Vector3 position = transform.position;
            m_isInWater = FluidSimulationManager.GetHeight(position, out Vector2 height) && height.y > 0f
                && FluidSimulationManager.Float(m_rigidBody, height.x - position.y, m_localSpaceBounds.size.y * transform.lossyScale.y);
        }
    }
}
