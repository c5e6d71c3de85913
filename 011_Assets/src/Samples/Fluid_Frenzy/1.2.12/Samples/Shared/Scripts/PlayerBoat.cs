using UnityEngine;
using UnityEngine.SceneManagement;

namespace FluidFrenzy.Samples
{
    /// <summary>
    /// Controls conditions applying to boats.
    /// </summary>
    public class PlayerBoat : FluidRigidBody
    {
        [Header("Controls")]
        public float linearAcceleration = 1.0f;
        public float angularAcceleration = 1.0f;

        float m_engineThrottle = 0.0f;

        #region MonoBehavior
        /// <summary>
        /// Unity's awake callback.
        /// </summary>
        protected override void Awake()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;

            base.Awake();
        }

        /// <summary>
        /// Unity's destructor method.
        /// </summary>
        protected override void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;

            base.OnDestroy();
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ResetRigidBody();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Resets the boat's rigidbody to stop all velocity.
        /// </summary>
        public void ResetRigidBody()
        {
            if (m_rigidBody)
            {
                m_rigidBody.linearVelocity = Vector3.zero;
                m_rigidBody.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Resets the boat to an upright position and resets its rigidbody velocities.
        /// </summary>
        public void ResetBoat()
        {
            Quaternion currentRotation = transform.rotation;
            Quaternion uprightRotation = Quaternion.Euler(new Vector3(0, currentRotation.eulerAngles.y, 0));
            transform.rotation = uprightRotation;

            ResetRigidBody();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Updates physics based functionality.
        /// </summary>
        protected override void FixedUpdate()
        {
            base.FixedUpdate();

            float engineInput = Input.GetAxis("Vertical") + UIVirtualInput.GetJoystickAxis(UIVirtualJoystick.JoystickId.Left).y;
            m_engineThrottle = Mathf.Clamp01(m_engineThrottle + Mathf.Abs(engineInput) * 5.0f * Time.fixedDeltaTime);
            m_engineThrottle = Mathf.Clamp01(m_engineThrottle - 1.0f * Time.fixedDeltaTime);

            if (isSubmerged)
            {
                // Add linear thrust force
                m_rigidBody.AddForce(transform.forward * linearAcceleration * m_engineThrottle * engineInput, ForceMode.Acceleration);

                float turnInput = Input.GetAxis("Horizontal") + UIVirtualInput.GetJoystickAxis(UIVirtualJoystick.JoystickId.Left).x;

                // Add rotation torque
                m_rigidBody.AddTorque(transform.up * turnInput * angularAcceleration, ForceMode.Acceleration);
            }
        }
        #endregion
    }
}
