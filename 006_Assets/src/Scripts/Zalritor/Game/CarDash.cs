using UnityEngine;

namespace Zalritor
{
    /// <summary>The vehicle dashboard of the HUD; flashes the turbo gauge when turbo is picked up.</summary>
    public class CarDash : MonoBehaviour
    {
        public static CarDash s;

        public GameObject turboHighlight;
        public float highlightSecs = 0.5f;

        void Awake()
        {
            s = this;
        }

        public void highlightTurbo()
        {
            if (!turboHighlight) return;
            turboHighlight.SetActive(true);
            CancelInvoke("endHighlight");
            Invoke("endHighlight", highlightSecs);
        }

        void endHighlight()
        {
            if (turboHighlight) turboHighlight.SetActive(false);
        }
    }
}
