/*
 * Drives a boat on top of FluidRigidBodyLite. FixedUpdate combines keyboard and left virtual
 * joystick input into a throttle, and only while m_isInWater does it push and turn the rigidbody
 * and place the engine flow and foam modifiers behind the boat. Update reads the same
 * m_engineThrottle and the rigidbody velocity to set foam and wake particle rates and to move the
 * wake emitters. Loading a scene zeroes the boat's velocities through a sceneLoaded subscription
 * that Awake adds and OnDestroy removes.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FluidFrenzy.Samples
{
    /// <summary>
    /// Controls conditions applying to boats.
    /// </summary>
    public class PlayerBoatLite : FluidRigidBodyLite
    {
        [Header("Controls")]
        public float acceleration = 1.0f;
        public float rotationAcceleration = 1.0f;

        [SerializeField] ParticleSystem m_wakeParticleSystemLeft = null;
        [SerializeField] ParticleSystem m_wakeParticleSystemRight = null;

        [SerializeField] FluidModifierVolume m_engineFlow = null;
        [SerializeField] ParticleSystem m_foamParticleSystem = null;

        /// <summary>
        /// Copied into the flow modifier's settings every physics step while in water; strength is
        /// also scaled by the throttle.
        /// </summary>
        [Header("Engine Flow Effects")]
        public float velocityRadius = 1.0f;
        public float velocityForce = 1.0f;
        public float velocityExponent = 1.0f;

        [SerializeField] FoamModifier m_engineFoam = null;
        /// <summary>
        /// Copied into the foam modifier's settings the same way, with strength scaled by the
        /// throttle.
        /// </summary>
        [Header("Engine Foam Effects")]
        public float foamRadius = 1.0f;
        public float foamForce = 1.0f;
        public float foamExponent = 1.0f;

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
        /// Unity's start event.
        /// </summary>
        protected override void Start()
        {
            base.Start();
        }

        /// <summary>
        /// Unity's destructor method.
        /// </summary>
        protected override void OnDestroy()
        {
            // The scene event is static, so without this a destroyed boat would still be called on
            // later loads.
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
            if ( m_rigidBody)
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
            // Keeps only the yaw, so pitch and roll return to zero.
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

            // Keyboard and joystick are summed, so the input can reach a magnitude of 2.
            float engineInput = Input.GetAxis("Vertical") + UIVirtualInput.GetJoystickAxis(UIVirtualJoystick.JoystickId.Left).y;
            // Throttle rises by 5 per second times the input magnitude and falls by 1 per second.
            // At a fixedDeltaTime of 0.02 with full input it gains 0.08 per step and reaches 1 in
            // about 13 steps. With no input it takes 50 steps, one second, to drop to 0.
            m_engineThrottle = Mathf.Clamp01(m_engineThrottle + Mathf.Abs(engineInput) * 5.0f * Time.fixedDeltaTime);
            m_engineThrottle = Mathf.Clamp01(m_engineThrottle - 1.0f * Time.fixedDeltaTime);

            if (m_isInWater)
            {
                // The throttle sets the magnitude, and the sign of engineInput sets forward or
                // reverse.
                m_rigidBody.AddForce(transform.forward * acceleration * m_engineThrottle * engineInput, ForceMode.Acceleration);

                float turnInput = Input.GetAxis("Horizontal") + UIVirtualInput.GetJoystickAxis(UIVirtualJoystick.JoystickId.Left).x;
                m_rigidBody.AddTorque(transform.up * turnInput * rotationAcceleration, ForceMode.Acceleration);

                // Half the boat's world-space length along its local z axis; it is used to put the
                // flow at the stern.
                float boatSize = Vector3.Scale(m_localSpaceBounds.size, transform.lossyScale).z * 0.5f;
                bool emitFoam = (m_engineThrottle > 0.0f);

                if (m_engineFlow)
                {
                    m_engineFlow.enabled = emitFoam;
                    m_engineFlow.transform.position = (transform.position - transform.forward.normalized * boatSize);
                    // Points the flow backwards in the XZ plane, opposite the bow.
                    m_engineFlow.flowSettings.direction = -new Vector2(transform.forward.normalized.x, transform.forward.normalized.z);
                    m_engineFlow.flowSettings.size = Vector2.one * velocityRadius;
                    m_engineFlow.flowSettings.strength = velocityForce * m_engineThrottle;
                    m_engineFlow.flowSettings.falloff = velocityExponent;
                }

                if (m_engineFoam)
                {
                    m_engineFoam.enabled = emitFoam;
                    m_engineFoam.foamSettings.size = Vector2.one * foamRadius;
                    m_engineFoam.foamSettings.strength = foamForce * m_engineThrottle;
                    m_engineFoam.foamSettings.exponent = foamExponent;
                }
            }
            else
            {
                // Out of the water both modifiers are turned off, so no flow or foam is applied.
                if (m_engineFlow)
                {
                    m_engineFlow.enabled = false;
                }

                if (m_engineFoam)
                {
                    m_engineFoam.enabled = false;
                }
            }
        }

        private void Update()
        {
            if (m_foamParticleSystem)
            {
                var foamEmission = m_foamParticleSystem.emission;
                // At full throttle this gives 50 particles per second.
                foamEmission.rateOverTimeMultiplier = 50.0f * m_engineThrottle;
            }

            float wakeIntensity = 0.0f;
            var velocity = m_rigidBody.linearVelocity;

            if (m_isInWater)
            {
                // Speed squared, so 3 m/s gives a rate of 9. Out of the water the rate stays 0.
                wakeIntensity = Mathf.Pow(velocity.magnitude, 2);
            }

            // This is 1 when moving along the bow or stern axis and 0 when sliding sideways, so
            // the wake offset is lerped from 1 up to 4. Straight travel gives 4.
            float forwardStrength = Mathf.Abs(Vector3.Dot (velocity.normalized, transform.forward));
            float relativeWakeSpeed = Mathf.Lerp (1.0f, 4.0f, forwardStrength);

            // Only the horizontal direction is used. When the boat is at rest the normalized
            // vector is zero, so the offset is too.
            Vector3 tv = new Vector3(velocity.x, 0.0f, velocity.z);
            Vector3 wakeSpeed = tv.normalized  * relativeWakeSpeed;

            if (m_wakeParticleSystemLeft)
            {
                var wakeEmissionLeft = m_wakeParticleSystemLeft.emission;
                float wakeOffset = m_wakeParticleSystemLeft.transform.localPosition.y;
                // The world offset is converted into the boat's local space and used as the
                // emitter's local position, keeping its original height. Both emitters receive the
                // same horizontal offset.
                Vector3 wsVelocity = transform.worldToLocalMatrix.MultiplyVector(wakeSpeed);
                wsVelocity.y = wakeOffset;
                m_wakeParticleSystemLeft.transform.localPosition = wsVelocity;
                wakeEmissionLeft.rateOverTimeMultiplier = wakeIntensity;
            }

            if (m_wakeParticleSystemRight)
            {
                var wakeEmissionRight = m_wakeParticleSystemRight.emission;
                float wakeOffset = m_wakeParticleSystemRight.transform.localPosition.y;
                Vector3 wsVelocity = transform.worldToLocalMatrix.MultiplyVector(wakeSpeed);
                wsVelocity.y = wakeOffset;
                m_wakeParticleSystemRight.transform.localPosition = wsVelocity;
                wakeEmissionRight.rateOverTimeMultiplier = wakeIntensity;
            }
        }
        #endregion
    }
}
