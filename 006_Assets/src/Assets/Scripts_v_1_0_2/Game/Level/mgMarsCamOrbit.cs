using UnityEngine;

namespace Zalritor
{
    /// <summary>
    /// The Preload intro shot: the main camera orbits the planet, and once it has swept
    /// <see cref="logoAfterDegrees"/> the logo may come in (Preload waits for <see cref="readyForLogo"/>).
    /// </summary>
    public class mgMarsCamOrbit : MonoBehaviour
    {
        public Transform planet;
        public float degreesPerSecond = 12f;
        public float logoAfterDegrees = 60f;

        [HideInInspector] public bool readyForLogo;

        private float orbited;

        private void Update()
        {
            float step = degreesPerSecond * Time.deltaTime;
            Camera cam = Camera.main;
            if (cam)
            {
                Vector3 pivot = planet ? planet.position : Vector3.zero;
                Transform camTF = cam.transform;
                camTF.position = pivot + Quaternion.AngleAxis(step, Vector3.up) * (camTF.position - pivot);
                camTF.LookAt(pivot);
            }

            orbited += step;
            if (orbited >= logoAfterDegrees)
                readyForLogo = true;
        }
    }
}
