// Stands in for the PELLANOR Aerodynamics plugin's AircraftController (the plugin's core is not in the repository
// and no registry serves it): the aircraft root. It holds the rigidbody, is awake while enabled (onWake/onSleep
// as it is enabled/disabled), and reports the flight state the instruments read.
// Declared inside namespace PELLANOR.Aerodynamics.AircraftController, where the callers' name lookup finds it.
using PELLANOR.Aerodynamics.Environment;
using UnityEngine;
using UnityEngine.Events;

namespace PELLANOR.Aerodynamics.AircraftController
{
    public class AircraftController : MonoBehaviour
    {
        private const float MetersPerSecondToKnots = 1.943844f;

        public Rigidbody vehicleRigidbody;
        public UnityEvent onSleep = new UnityEvent();
        public UnityEvent onWake = new UnityEvent();

        public bool IsAwake { get; private set; }

        /// <summary>World velocity in m/s.</summary>
        public Vector3 Velocity => vehicleRigidbody.linearVelocity;

        /// <summary>Speed through the air in knots (the body's velocity with the wind the airfoils see).</summary>
        public float AirspeedKTS
        {
            get
            {
                Vector3 wind = WindGeneratorBase.Instance == null ? Vector3.zero : WindGeneratorBase.Instance.GetWindVelocity();
                return (Velocity + wind).magnitude * MetersPerSecondToKnots;
            }
        }

        /// <summary>Height above sea level (world y) in metres.</summary>
        public float Elevation => transform.position.y;

        /// <summary>Nose-up angle in degrees.</summary>
        public float Pitch => -Signed(transform.eulerAngles.x);

        /// <summary>Bank angle in degrees about the nose (positive raises the right wing, as Unity's z rotation).</summary>
        public float Roll => Signed(transform.eulerAngles.z);

        /// <summary>Compass heading in degrees, 0 along world +z, clockwise seen from above.</summary>
        public float Heading => transform.eulerAngles.y;

        private void Awake()
        {
            if (vehicleRigidbody == null)
            {
                vehicleRigidbody = GetComponent<Rigidbody>();
            }
        }

        private void OnEnable()
        {
            IsAwake = true;
            onWake.Invoke();
        }

        private void OnDisable()
        {
            IsAwake = false;
            onSleep.Invoke();
        }

        private static float Signed(float degrees)
        {
            return degrees > 180f ? degrees - 360f : degrees;
        }
    }
}
