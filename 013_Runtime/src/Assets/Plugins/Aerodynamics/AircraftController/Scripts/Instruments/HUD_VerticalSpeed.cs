using UnityEngine;

namespace PELLANOR.Aerodynamics.AircraftController.Instruments
{
    /// <summary>
    ///     Vertical airspeed indicator.
    ///     Targeted AircraftController is expected to return imperial units (mph, ft) for its getters.
    /// </summary>
    public class HUD_VerticalSpeed : HUD_Instrument
    {
        [Tooltip("    Hand degrees of rotation per per 100 ft/min.")]
        public float degreesPerUnit = -8.214f;

        [Tooltip("    Vertical airspeed hand. Can be Transform (3D) or RectTransform (UI).")]
        public Transform hand;

        [Tooltip("    Maximum indicated speed times 100 ft/min.")]
        public float maxIndicatedSpeed = 20.00f;

        public void LateUpdate()
        {
            if (targetAircraftController == null)
            {
                return;
            }

            float vspeed = targetAircraftController.Velocity.y * 196.85f; // Multiply by 196.85 to go from m/s to ft/min
            vspeed = Mathf.Clamp(vspeed, -maxIndicatedSpeed * 100, maxIndicatedSpeed * 100);
            hand.localEulerAngles = new Vector3(0, 0, vspeed * degreesPerUnit * 0.01f);
        }
    }
}
