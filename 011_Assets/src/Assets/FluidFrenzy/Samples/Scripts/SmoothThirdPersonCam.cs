using UnityEngine;

namespace FluidFrenzy.Samples
{
    /// <summary>
    /// SmoothThirdPersonCam class is a third person camera that uses smooth damping to smooth out rotaation and position.
    /// </summary>
    public class SmoothThirdPersonCam : CameraController
    {
        public float distance = 7f;
        public float height = 3f;
        public float angularSmoothLag = 0.3f;
        public float angularMaxSpeed = 120.0f;
        public float heightSmoothLag = 0.3f;

        private float heightVelocity = 0.0f;
        private float angleVelocity = 0.0f;
        private bool snap;
        private float targetHeight = 100000.0f;

        void Awake()
        {
        }

        void OnEnable()
        {
            snap = true;
            Apply(0.001f);
        }

        float AngleDistance(float a, float b)
        {
            a = Mathf.Repeat(a, 360);
            b = Mathf.Repeat(b, 360);
            return (Mathf.Abs(b - a));
        }

        void Apply(float heightSmooth)
        {
            Vector3 centerPos = CameraManager.Instance.target.transform.position;

            float currentAngle = transform.eulerAngles.y;
            float wantedAngle = CameraManager.Instance.target.transform.eulerAngles.y;

            float newAngle = wantedAngle;

            if (snap)
            {
                if (AngleDistance(currentAngle, wantedAngle) < 3.0)
                {
                    snap = false;
                }
                currentAngle = newAngle;
            }
            else
            {
                currentAngle = Mathf.SmoothDampAngle(currentAngle, newAngle, ref angleVelocity, angularSmoothLag, angularMaxSpeed);
            }

            // set new target height
            targetHeight = centerPos.y + height;

            // Damp the height.
            float currentHeight = transform.position.y;
            currentHeight = Mathf.SmoothDamp(currentHeight, targetHeight, ref heightVelocity, heightSmooth);

            // Convert the angle into a rotation.
            Quaternion currentRotation = Quaternion.Euler(0, currentAngle, 0);

            // Position the target.
            transform.position = centerPos;
            transform.position += currentRotation * Vector3.back * distance;

            // Set the height of the camera.
            transform.position = new Vector3(transform.position.x, currentHeight, transform.position.z);

            // Always watch, because we know the camera is positioned out behind the target already.
            SetUpRotation(centerPos);
        }

        void LateUpdate()
        {
            Apply(heightSmoothLag);
        }

        void SetUpRotation(Vector3 centerPos)
        {
            Vector3 cameraPos = transform.position;
            Vector3 offsetToCenter = centerPos - cameraPos;

            // Generate base rotation only around y-axis.
            Quaternion yRotation = Quaternion.LookRotation(new Vector3(offsetToCenter.x, 0, offsetToCenter.z));

            Vector3 relativeOffset = Vector3.forward * distance + Vector3.down * height;
            transform.rotation = yRotation * Quaternion.LookRotation(relativeOffset);
        }
    }
}
