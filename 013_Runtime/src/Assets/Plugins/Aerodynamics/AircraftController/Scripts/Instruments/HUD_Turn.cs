using UnityEngine;

namespace PELLANOR.Aerodynamics.AircraftController.Instruments
{
    /// <summary>
    ///     Turn (roll) instrument.
    ///     Targeted AircraftController is expected to return metric units (m/s, m, C) for its getters.
    /// </summary>
    public class HUD_Turn : HUD_Instrument
    {
        [Tooltip("    Rotation degrees for one degree of roll.")]
        public float degreesPerUnit = -1f;

        [Tooltip("    Heading indicator / hand.\r\n    Usually represented as a plane icon.")]
        public Transform hand;


        public void LateUpdate()
        {
            if (targetAircraftController == null)
            {
                return;
            }

            float turnValue = targetAircraftController.Roll;
            hand.localEulerAngles = new Vector3(0, 0, turnValue * degreesPerUnit);
        }
    }
}
