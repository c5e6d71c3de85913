// Stands in for the PELLANOR Aerodynamics plugin's AircraftMonoBehaviour: base of the aircraft's parts, which
// finds the aircraft's controller and input manager above it.
using PELLANOR.Aerodynamics.AircraftController.Input;
using UnityEngine;

namespace PELLANOR.Aerodynamics.AircraftController
{
    public abstract class AircraftMonoBehaviour : MonoBehaviour
    {
        protected AircraftController _aircraftController;
        protected AircraftInputManager _inputManager;

        public virtual void Awake()
        {
            _aircraftController = GetComponentInParent<AircraftController>();
            _inputManager = GetComponentInParent<AircraftInputManager>();
        }
    }
}
