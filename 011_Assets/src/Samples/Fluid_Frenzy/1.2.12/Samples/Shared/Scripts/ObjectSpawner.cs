/*
 * Spawns the prefab at the main camera and pushes it along the camera's forward direction. It does
 * nothing on its own; SpawnObject has to be called externally and is limited to one spawn per
 * m_FireRate seconds.
 */
using UnityEngine;

namespace FluidFrenzy.Samples
{
    public class ObjectSpawner : MonoBehaviour
    {
        [SerializeField] private GameObject m_ObjectPrefab;
        [SerializeField] private float m_FireRate = 0.25f;

        private float m_FireTime = 0.0f;

        void Start()
        {

        }

        void Update()
        {
        }

        public void SpawnObject()
        {
            // Uses real time, so the limit ignores time scale. With the 0.25 default, calls within
            // 0.25 s of the last spawn are ignored.
            if (Time.realtimeSinceStartup - m_FireTime > m_FireRate)
            {
                var cameraTransform = Camera.main.transform;
                var ball = GameObject.Instantiate(m_ObjectPrefab);
                // The prefab must carry a Rigidbody.
                var rigidBody = ball.GetComponent<Rigidbody>();

                ball.transform.position = cameraTransform.position;
                rigidBody.AddForce(cameraTransform.transform.forward * 5000, ForceMode.Acceleration);

                m_FireTime = Time.realtimeSinceStartup;
            }
        }
    }
}
