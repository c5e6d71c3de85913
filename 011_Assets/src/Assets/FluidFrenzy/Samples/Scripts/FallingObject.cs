using UnityEngine;

namespace FluidFrenzy.Samples
{
    /// <summary>
    /// FallingObject class manages a falling object that resets once below a min height.
    /// </summary>
    public class FallingObject : MonoBehaviour
    {
        private Vector3 m_startPosition;
        private float m_resetTimer;

        // Start is called before the first frame update
        void Start()
        {
            m_startPosition = transform.position;
            m_resetTimer = 3.0f;
        }

        // Update is called once per frame
        void Update()
        {
            if (transform.position.y < 3)
            {
                m_resetTimer -= Time.deltaTime;
                if (m_resetTimer <= 0)
                {
                    transform.position = m_startPosition;
                    m_resetTimer = 3.0f;
                }
            }
        }
    }
}
