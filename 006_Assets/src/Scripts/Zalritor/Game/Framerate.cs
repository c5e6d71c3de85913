using UnityEngine;

namespace Zalritor
{
    /// <summary>Measures the frame rate: fpsAvg is a running average of the frames per second.</summary>
    public class Framerate : MonoBehaviour
    {
        public static Framerate s;

        public float fpsAvg = 60;
        [Range(0.01f, 1)] public float smoothing = 0.05f;

        void Awake()
        {
            s = this;
        }

        void Update()
        {
            if (Time.unscaledDeltaTime > 0) fpsAvg = Mathf.Lerp(fpsAvg, 1f / Time.unscaledDeltaTime, smoothing);
        }
    }
}
