// Stands in for the PELLANOR Aerodynamics plugin's AircraftFuelManager: the fuel on board; engines stop without it.
using UnityEngine;

namespace PELLANOR.Aerodynamics.AircraftController.Fuel
{
    public class AircraftFuelManager : MonoBehaviour
    {
        [Tooltip("    Fuel on board in litres.")]
        public float fuel = 100f;

        public bool HasFuel => fuel > 0f;
    }
}
