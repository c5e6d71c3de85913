using UnityEngine;

namespace FluidFrenzy.Samples
{
    /// <summary>
    /// ThirdPerson class is a simple third person camera controller include controller support.
    /// </summary>
    public class ThirdPersonCam : CameraController
    {
        public float m_Distance = 5f;
        public float m_Height = 0f;

        // Start is called before the first frame update
        void Start()
        {

        }

        // Update is called once per frame
        void Update()
        {
            GameObject target = CameraManager.Instance.target;
            transform.position = target.transform.position - target.transform.forward.normalized * m_Distance + new Vector3(0f, m_Height, 0f);
            transform.LookAt(target.transform);
        }
    }
}
