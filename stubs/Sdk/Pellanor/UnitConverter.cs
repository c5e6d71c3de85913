// Stands in for the PELLANOR plugin's UnitConverter (Common.Utility): RPM and rad/s.
using UnityEngine;

namespace PELLANOR.Common.Utility
{
    public static class UnitConverter
    {
        public static float RPMToAngularVelocity(float rpm)
        {
            return rpm * (2f * Mathf.PI / 60f);
        }

        public static float AngularVelocityToRPM(float angularVelocity)
        {
            return angularVelocity * (60f / (2f * Mathf.PI));
        }
    }
}
