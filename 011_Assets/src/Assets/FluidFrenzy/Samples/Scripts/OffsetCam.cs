using UnityEngine;

namespace FluidFrenzy.Samples
{
    /// <summary>
    /// OffsetCam class is a fixed follower camera that just offsets a distance and angle to the target.
    /// </summary>
    public class OffsetCam : CameraController
    {
        //offsets the camera angle to target
        public Vector3 m_Offset = Vector3.zero;
        public Vector3 m_FixedPosition = new Vector3(0f, 0f, 0f);
        public Vector3 m_PositionLock = new Vector3(0f, 0f, 0f);  //0 is disabled 1 is enabled

        // Use this for initialization
        void Start()
        {
            //copies the calculates the target position
            UpdateTransform();
        }

        // Update is called once per frame
        void Update()
        {
            //copies the calculates the target position
            UpdateTransform();
        }

        //updates the position and rotation target
        public void UpdateTransform()
        {
            GameObject target = CameraManager.Instance.target;
            Vector3 targetPosition = Vector3.zero;
            targetPosition.x = Mathf.Lerp(target.transform.position.x, m_FixedPosition.x, m_PositionLock.x);
            targetPosition.y = Mathf.Lerp(target.transform.position.y, m_FixedPosition.y, m_PositionLock.y);
            targetPosition.z = Mathf.Lerp(target.transform.position.z, m_FixedPosition.z, m_PositionLock.z);

            transform.position = targetPosition + m_Offset;
            transform.LookAt(targetPosition);
        }
    }
}
