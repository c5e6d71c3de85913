/*
 * Moves an attitude instrument from the target aircraft's roll and pitch in LateUpdate. Horizon,
 * sky and pitch ladder all rotate by negative roll. The ladder is also shifted by clamped pitch,
 * in pixels for a RectTransform or in local units for a plain Transform. The ladder's local
 * position is captured in Awake, so Awake must run before the first LateUpdate, and the 3D offsets
 * never accumulate between frames.
 */
using UnityEngine;

namespace PELLANOR.Aerodynamics.AircraftController.Instruments
{
    /// <summary>
    /// Attitude instrument. Displays aircraft orientation in terms of pitch angle, roll angle and zero pitch roll over artifical horizon.
    /// </summary>
    public class HUD_Attitude : HUD_Instrument
    {
        [Tooltip("    Background element without any markings.")]
        public Transform horizon;
        [Tooltip("    Outer ring of the Attitude instrument. Shows artificial sky and artificial earth and rotates with pitch indicator.")]
        public Transform artificialSky;
        [Tooltip("    Pitch/roll indicator. Usually has a ladder with horizon and pitch values.")]
        public Transform pitchIndicator;

        [Tooltip("    Units per degree of pitch/roll.\r\n" +
                 "    If the indicator is a RectTransform (UI) the unit will be pixels and usually correspond to about 1 pixel / degree.\r\n" +
                 "    If the indicator is a Transform (3D) the unit will be 3D units (meter) and usually correspond to about 0.001 meter\r\n" +
                 "    / degree.")]
        public float unitsPerDegree = 1.4f;

        float _roll;
        float _pitch;
        Vector3 _initLocalPosition;

        public override void Awake()
        {
            base.Awake();

            _initLocalPosition = pitchIndicator.transform.localPosition;
        }

        public void LateUpdate()
        {
            if (targetAircraftController == null) return;

            _roll = targetAircraftController.Roll;
            // Pitch is negated and limited to ±20 degrees, so the ladder never travels farther
            // than 20 × unitsPerDegree from its rest position.
            _pitch = Mathf.Clamp(-targetAircraftController.Pitch, -20f, 20f);

            horizon.localEulerAngles = new Vector3(0, 0, -_roll);
            artificialSky.localEulerAngles = new Vector3(0, 0, -_roll);
            pitchIndicator.localRotation = Quaternion.Euler(pitchIndicator.rotation.x,
                pitchIndicator.rotation.y,
                -_roll
            );

            // Inner pitch indicator
            float x = _pitch * unitsPerDegree;
            float y = Mathf.Sin((_roll) * Mathf.Deg2Rad) * x;

            // UI ladders are moved through anchoredPosition, where the offsets are pixels. Other
            // transforms are moved in 3D local space.
            RectTransform rectTransform = pitchIndicator as RectTransform;
            if (rectTransform != null)
            {
                rectTransform.anchoredPosition = new Vector2(y, x);
            }
            else
            {
                Vector3 up = transform.InverseTransformDirection(transform.up);
                Vector3 right = transform.InverseTransformDirection(transform.right);
                // The offset is added to the position stored in Awake rather than the current one,
                // so repeated frames do not drift.
                pitchIndicator.transform.localPosition = _initLocalPosition + (up * x) + (right * y);
            }
        }
    }
}
