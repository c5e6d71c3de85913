using UnityEngine;

namespace FluidFrenzy.Samples
{
    /// <summary>
    /// OrbitCamera class makes use of OrbitCamera behaviour around a specified position.
    /// </summary>
    public class OrbitCamera : CameraController
    {
        public float distance = 5.0f; //how far away it will be
        public float xSpeed = 120.0f; //orbital horizontal speed
        public float ySpeed = 120.0f; //orbital vertical speed

        public float yMinLimit = -20f; //lowest it can go vertically
        public float yMaxLimit = 80f; //highest it can go vertically

        public float distanceMin = .5f; //min camera zoom in distance
        public float distanceMax = 15f; //max camera zoom out distance

        private float x = 0.0f; //internal stored position
        private float y = 0.0f; //internal stored position

        private void OnEnable()
        {
            Vector3 angles = transform.eulerAngles;
            x = angles.y;
            y = angles.x;

            // The orbit centre is the origin, so the current offset length becomes the zoom
            // distance. At the origin the inspector value is kept.
            if (transform.transform.position.magnitude != 0)
            {
                distance = transform.transform.position.magnitude;
            }
        }

        void Update()
        {

            if (Input.GetMouseButton(0) && !UIVirtualInput.virtualInput)
            {
                x += Input.GetAxis("Mouse X") * xSpeed * Time.deltaTime;
                y -= Input.GetAxis("Mouse Y") * ySpeed * Time.deltaTime;

                y = ClampAngle(y, yMinLimit, yMaxLimit);
            }

            // Joystick input applies every frame, with signs opposite to the mouse drag.
            x -= UIVirtualInput.GetJoystickAxis(UIVirtualJoystick.JoystickId.Left).x * xSpeed * Time.deltaTime;
            y += UIVirtualInput.GetJoystickAxis(UIVirtualJoystick.JoystickId.Left).y * ySpeed * Time.deltaTime;
            y = ClampAngle(y, yMinLimit, yMaxLimit);

            // Scroll is scaled by 5000 per second, so a 0.1 notch at 60 fps zooms about 8.3 units
            // before clamping.
            distance = Mathf.Clamp(distance - Input.GetAxis("Mouse ScrollWheel") * 50f * Time.deltaTime * 100.0f, distanceMin, distanceMax);
            distance = Mathf.Clamp(distance - UIVirtualInput.GetJoystickAxis(UIVirtualJoystick.JoystickId.Right).y * Time.deltaTime * 100.0f, distanceMin, distanceMax);

            Quaternion rotation = Quaternion.Euler(y, x, 0);
            Vector3 dist = new Vector3(0f, 0f, -distance);
            // The camera sits distance units behind the rotated forward axis, so it orbits the
            // world origin and always faces it.
            Vector3 position = rotation * dist;

            transform.rotation = rotation;
            transform.position = position;
        }

        public static float ClampAngle(float angle, float min, float max)
        {
            // Wraps by at most one turn, then clamps into [min, max].
            if (angle < -360f)
                angle += 360f;
            if (angle > 360f)
                angle -= 360f;
            return Mathf.Clamp(angle, min, max);
        }
    }
}
