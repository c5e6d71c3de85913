using PELLANOR.Aerodynamics.AircraftController;
using UnityEngine;
using UnityEngine.Serialization;

namespace PELLANOR.Aerodynamics.AircraftController.Instruments
{
    /// <summary>
    /// Base class for HUD (Head Up Display) instrument.
    /// </summary>
    public class HUD_Instrument : MonoBehaviour
    {
        /// <summary>
        ///     Source of where aircraft instruments will get their target aircraft from.
        /// </summary>
        public enum AircraftSource
        {
            Manual,
            VehicleChanger
        }


        /// <summary>
        ///     Determines from where the target aircraft for the instrument will be sourced.
        /// </summary>
        [Tooltip(
            "    Determines from where the target aircraft for the instrument will be sourced.")]
        public AircraftSource aircraftSource = AircraftSource.Manual;

        /// <summary>
        ///     VehicleController from which the information will be gathered.
        /// </summary>
        [FormerlySerializedAs("targetAircraft")]
        [Tooltip("    The AircraftController for which the values will be shown.")]
        public AircraftController targetAircraftController;


        /// <summary>
        ///     Virtual method used in case instrument needs to do some state initialization on Awake().
        /// </summary>
        public virtual void Awake()
        {
        }


        /// <summary>
        ///     Editor only. Tries to find AircraftController in parent if present.
        /// </summary>
        private void Reset()
        {
            if (aircraftSource == AircraftSource.Manual)
            {
                targetAircraftController = GetComponentInParent<AircraftController>();
            }
        }
    }
}
