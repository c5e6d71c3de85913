// Stands in for the PELLANOR Aerodynamics plugin's Atmosphere: air density at the component's altitude from the
// International Standard Atmosphere (troposphere lapse to 11 km, isothermal above).
using UnityEngine;

namespace PELLANOR.Aerodynamics.Environment
{
    public class Atmosphere : MonoBehaviour
    {
        private const float SeaLevelTemperature = 288.15f;   // K
        private const float SeaLevelPressure = 101325f;      // Pa
        private const float LapseRate = 0.0065f;             // K/m
        private const float TropopauseAltitude = 11000f;     // m
        private const float GasConstant = 287.053f;          // J/(kg K), dry air
        private const float Gravity = 9.80665f;

        /// <summary>Sea-level density in kg/m3, for when no Atmosphere is present.</summary>
        public static float rhoDefault = Density(0f);

        /// <summary>Air density in kg/m3 at this object's altitude (world y above sea level).</summary>
        public float rho => Density(transform.position.y);

        /// <summary>Sea-level density, the reference engine power is rated at.</summary>
        public float rho0 => rhoDefault;

        private static float Density(float altitude)
        {
            float h = Mathf.Min(altitude, TropopauseAltitude);
            float temperature = SeaLevelTemperature - LapseRate * h;
            float pressure = SeaLevelPressure * Mathf.Pow(temperature / SeaLevelTemperature, Gravity / (LapseRate * GasConstant));
            if (altitude > TropopauseAltitude)
            {
                pressure *= Mathf.Exp(-Gravity * (altitude - TropopauseAltitude) / (GasConstant * temperature));
            }

            return pressure / (GasConstant * temperature);
        }
    }
}
