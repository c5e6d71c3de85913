/*
 * Turns three altimeter hands from the target aircraft's elevation every LateUpdate. Each hand
 * moves degreesPerMark per mark at its own scale.
 */
using UnityEngine;

namespace PELLANOR.Aerodynamics.AircraftController.Instruments
{
    public class HUD_Altimeter : HUD_Instrument
    {
        [Tooltip("    Hand indicating 100s of feet.")]
        public Transform hand100ft;
        [Tooltip("    Hand indicating 1000s of feet.")]
        public Transform hand1000ft;
        [Tooltip("    Hand indicating 10000s of feet.\r\n" +
                 "    Usually not actually a hand but a rotating background element with a small readout window.")]
        public Transform hand10000ft;

        [Tooltip("    Degrees of rotation per one major marking on the scale (e.g. 100/1000/10000 feet).")]
        public float degreesPerMark = -35.94f;
        
        public void LateUpdate()
        {
            if (targetAircraftController == null) return;

            // Converts metres to feet, then expresses the result in hundreds of feet. For example,
            // 1000 m becomes 3280.84 ft, which gives 32.81.
            float alt = targetAircraftController.Elevation * 3.28084f * 0.01f;

            // Each value below stays in units of hundreds of feet. The 0.1 and 0.01 factors
            // further down slow the larger hands. At 32.81, the hundreds hand turns 32.81 marks
            // and the thousands hand turns 3.281 marks.
            float a100 = alt % 100f;
            float a1000 = alt % 1000f;
            float a10000 = alt % 10000f;

            hand100ft.localEulerAngles = new Vector3(0, 0, a100 * degreesPerMark); // Have to manually set degrees per 100 ft
            hand1000ft.localEulerAngles = new Vector3(0, 0, a1000 * degreesPerMark * 0.1f); // Have to manually set degrees per 1000 ft
            hand10000ft.localEulerAngles = new Vector3(0, 0, a10000 * degreesPerMark * 0.01f); // Have to manually set degrees per 10000 ft
        }
    }
}
