// Stands in for FluidFrenzy's FluidRigidBody (FluidFrenzy 1.2.12, not on any registry): a Rigidbody that floats on
// the simulations (FluidSimulationManager), sampled at its centre each physics step.
using UnityEngine;

namespace FluidFrenzy
{
    public class FluidRigidBody : MonoBehaviour
    {
        protected Rigidbody m_rigidBody;

        /// <summary>Whether part of the body is under the fluid surface (as of the last physics step).</summary>
        public bool isSubmerged { get; private set; }

        protected virtual void Awake()
        {
            m_rigidBody = GetComponent<Rigidbody>();
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void FixedUpdate()
        {
            Vector3 position = transform.position;
            isSubmerged = FluidSimulationManager.GetHeight(position, out Vector2 height) && height.y > 0f
                && FluidSimulationManager.Float(m_rigidBody, height.x - position.y, 1f);
        }
    }
}
