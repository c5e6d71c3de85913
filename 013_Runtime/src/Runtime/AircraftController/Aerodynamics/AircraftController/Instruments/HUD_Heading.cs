/*
 * Rotates a heading hand or card about its local Z axis by the target aircraft's heading times
 * degreesPerUnit, every LateUpdate.
 */
using UnityEngine;

namespace PELLANOR.Aerodynamics.AircraftController.Instruments
{
    public class HUD_Heading : HUD_Instrument
    {
        [Tooltip("    Heading indicator / hand.\r\n" +
                 "    Usually represented as a rotating background.")]
        public Transform hand;

        [Tooltip("    Rotation degrees for one degree of heading change.\r\n" +
                 "    Negative for clockwise, positive for counter-clockwise rotation.")
        ]
        public float degreesPerUnit = -1f;

        public void LateUpdate()
        {
            if (targetAircraftController == null) return;

            float angle = targetAircraftController.Heading;
            // For example, a heading of 90 with the default -1 gives a Z angle of -90, which turns
            // the card the other way.
            hand.localEulerAngles = new Vector3(0, 0, angle * degreesPerUnit);
        }
    }
}
