/*
 * Drives an airspeed hand from the target aircraft's airspeed in knots. Awake puts the hand at the
 * rotation for zero airspeed. Each Update clamps the airspeed to 0..2000 and passes it through
 * GetRotationForAirspeed. That method turns the speed into a fraction of the min-to-max span and
 * rotates minSpeedRotation about the instrument's forward axis by that fraction of the sweep.
 */
using UnityEngine;

namespace PELLANOR.Aerodynamics.AircraftController.Instruments
{
    public class HUD_Airspeed : HUD_Instrument
    {
        [Tooltip("    Hand / indicator for the airspeed.")]
        public Transform hand;

        [Tooltip("    Minimum indicated airspeed. Corresponds to minSpeedRotation.")]
        public float minAirspeed = 40f;

        [Tooltip("    Maximum indicated airspeed. Corresponds to maxSpeedRotation.")]
        public float maxAirspeed = 160f;

        [Tooltip("    Rotation of the hand at minAirspeed.")]
        public Quaternion minSpeedRotation;

        [Tooltip("    Rotation of the hand at maxAirspeed.")]
        public Quaternion maxSpeedRotation;

        [Tooltip("    If true angle will be lerped in clockwise fashion which is usual for most aircraft.")]
        public bool clockwiseRotation = true;

        float _airspeed;
        float _t;

        public override void Awake()
        {
            base.Awake();

            hand.localRotation = GetRotationForAirspeed(0);
        }

        public void Update()
        {
            _airspeed = targetAircraftController.AirspeedKTS;
            _airspeed = Mathf.Clamp(_airspeed, 0, 2000);

            hand.localRotation = GetRotationForAirspeed(_airspeed);
        }

        public Quaternion GetRotationForAirspeed(float airspeedKTS)
        {
            // Fraction of the span from minAirspeed to maxAirspeed. For example, with 40 and 160,
            // 100 kts gives (100-40)/120 = 0.5. Speeds below minAirspeed clamp to 0, so the hand
            // rests at minSpeedRotation, while speeds above maxAirspeed keep growing past 1.
            _t = Mathf.Clamp((airspeedKTS - minAirspeed) / (maxAirspeed - minAirspeed), 0, 9999);

            // Quaternion.Angle returns the smaller angle between the two end rotations, in the
            // range 0..180.
            float angleDelta = Quaternion.Angle(minSpeedRotation, maxSpeedRotation);

            // Clockwise sweeps the long way, 360 minus the delta, in the negative direction. With
            // a delta of 90 and t = 0.5 that is -135 degrees. Counter-clockwise sweeps +45
            // degrees.
            return Quaternion.AngleAxis(clockwiseRotation ? ((360 - angleDelta) * -_t) : (angleDelta * _t), transform.forward) * minSpeedRotation;
        }

        public Quaternion GetCurrentRotation()
        {
            if (hand == null)
            {
                Debug.LogError("Hand is null. Please assign instrument hand first.");
            }

            return hand.localRotation;
        }
    }
}
