/*
 * Moves and turns the camera in a strategy-game style from keyboard, mouse and virtual joystick
 * input. Update turns first and then moves, so movement follows the facing set this frame. Key and
 * joystick input builds velocities that fade over time, so the camera coasts after input stops,
 * while mouse dragging changes the angles directly. Pitch and yaw live in m_Rotation, which
 * OnEnable seeds from the current orientation.
 */
using UnityEngine;

namespace FluidFrenzy.Samples
{
    /// <summary>
    /// RTSCam class is a RTS style camera that has keyboard and controller controls.
    /// </summary>
    public class RTSCam : CameraController
    {
        /// <summary>
        /// Euler angles in degrees that are written to localRotation each frame; x is pitch and y
        /// is yaw.
        /// </summary>
        private Vector3 m_Rotation = new Vector3(0f, 0f, 0f);
        public float m_Speed = 1f;
        public float m_RotationSpeed = 50f;

        private Vector3 translateVelocity = Vector3.zero;
        private Vector3 rotationVelocity = Vector3.zero;

        // Start is called before the first frame update
        void Start()
        {

        }

        private void OnEnable()
        {
            m_Rotation = transform.transform.localEulerAngles;
        }

        void Update()
        {
            UpdateRotation();
            UpdatePosition();
        }

        private void UpdatePosition()
        {
            float speed = 1;
            if (Input.GetKey(KeyCode.LeftShift))
            {
                speed = 10;
            }

            Vector3 velocity = Vector3.zero;
            if (Input.GetKey(KeyCode.W))
            {
                // Forward and right are flattened onto the ground plane, so a downward view still
                // moves level; only E and Q change height.
                velocity += Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            }
            if (Input.GetKey(KeyCode.S))
            {
                velocity -= Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            }
            if (Input.GetKey(KeyCode.D))
            {
                velocity += Vector3.ProjectOnPlane(transform.right, Vector3.up);
            }
            if (Input.GetKey(KeyCode.A))
            {
                velocity -= Vector3.ProjectOnPlane(transform.right, Vector3.up);
            }
            if (Input.GetKey(KeyCode.E))
            {
                velocity += Vector3.up;
            }
            if (Input.GetKey(KeyCode.Q))
            {
                velocity -= Vector3.up;
            }


            velocity += Vector3.ProjectOnPlane(transform.right, Vector3.up) * UIVirtualInput.GetJoystickAxis(UIVirtualJoystick.JoystickId.Left).x;
            velocity += Vector3.ProjectOnPlane(transform.forward, Vector3.up) * UIVirtualInput.GetJoystickAxis(UIVirtualJoystick.JoystickId.Left).y;

            // Normalizing keeps diagonal input from being faster. Input acts as acceleration: with
            // shift held and m_Speed 1, each frame adds 10 times dt to the velocity.
            translateVelocity += velocity.normalized * speed * m_Speed * Time.deltaTime;

            // Raising 0.025 to the power dt gives the same fade per second at any frame rate: two
            // 0.5 s frames multiply to 0.025, as does one 1 s frame.
            translateVelocity *= Mathf.Pow(0.025f, Time.deltaTime);

            transform.position += translateVelocity * Time.deltaTime;
        }

        private void UpdateRotation()
        {
            // Mouse dragging turns only when the pointer is off the UI and virtual input is off,
            // and its rate is a fixed 50 rather than m_RotationSpeed.
            if (!UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject() &&
                 !UIVirtualInput.virtualInput && Input.GetMouseButton(0))
            {
                float rotateX = Input.GetAxis("Mouse X");
                float rotateY = Input.GetAxis("Mouse Y");

                m_Rotation.y += rotateX * 50f * Time.deltaTime;
                m_Rotation.x -= rotateY * 50f * Time.deltaTime;
            }

            if (Input.GetKey(KeyCode.LeftArrow))
            {
                rotationVelocity.y -= m_RotationSpeed * Time.deltaTime;
            }
            if (Input.GetKey(KeyCode.RightArrow))
            {
                rotationVelocity.y += m_RotationSpeed * Time.deltaTime;
            }
            if (Input.GetKey(KeyCode.UpArrow))
            {
                rotationVelocity.x += m_RotationSpeed * Time.deltaTime;
            }
            if (Input.GetKey(KeyCode.DownArrow))
            {
                rotationVelocity.x -= m_RotationSpeed * Time.deltaTime;
            }

            rotationVelocity.x += -UIVirtualInput.GetJoystickAxis(UIVirtualJoystick.JoystickId.Right).y * m_RotationSpeed * Time.deltaTime;
            rotationVelocity.y += UIVirtualInput.GetJoystickAxis(UIVirtualJoystick.JoystickId.Right).x * m_RotationSpeed * Time.deltaTime;

            m_Rotation += rotationVelocity * Time.deltaTime;

            // Turning momentum falls to 1% per second, and any part below 0.00001 is zeroed so the
            // view stops drifting.
            rotationVelocity *= Mathf.Pow(0.01f, Time.deltaTime);
            if (rotationVelocity.x > -0.00001f && rotationVelocity.x < 0.00001f)
                rotationVelocity.x = 0;
            if (rotationVelocity.y > -0.00001f && rotationVelocity.y < 0.00001f)
                rotationVelocity.y = 0;

            // Pitch is held to -90..90 so the view cannot tip over the top.
            m_Rotation.x = Mathf.Clamp(m_Rotation.x, -90, 90);
            transform.transform.localRotation = Quaternion.Euler(m_Rotation);
        }
    }
}
