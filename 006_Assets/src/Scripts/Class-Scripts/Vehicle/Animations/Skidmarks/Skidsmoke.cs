/*
 * Drives a smoke particle effect under one wheel from how hard the wheel is sliding and how fast
 * the car moves. Awake finds the car at the root, the wheel radius and the SuperWheel, then spawns
 * the smoke prefab at the bottom of the tire. Start caches the particle modules and runs
 * slowUpdate every 0.3 seconds. slowUpdate keeps a clamped, decaying dustiness value, and
 * updateSmoke turns it and the car's speed into emission rates.
 */
using UnityEngine;

using Zalritor;


namespace Zalritor {
    public class Skidsmoke : MonoBehaviour {

        private GameObject smoke;
        public GameObject smokePrefab;
        private ParticleSystem pSys;
        private ParticleSystem.EmissionModule emitter;
        private ParticleSystem.MainModule pSysMain;
        private Transform tf;
        private float tireTadius;
        private mgCar car;

        SuperWheel superWheel;

        float dustiness = 0f;

        Vector3 prevPos;

        public float smokeThresh = 1f;
        public float dustinessCoef = 1f;
        public float maxDustiness = 5f;
        public float dampDustCoef = 0.97f;

        void Awake() {

            // In the garage the component disables itself, so both Awake and Start return before
            // any setup.
            if (Game.s.isInGarage) {
                enabled = false;
            }
            if (!enabled) {
                return;
            }


            tf = transform;


            car = tf.root.GetComponent<mgCar>();
            prevPos = car.transform.position;


            WheelCollider tempCol = GetComponent<WheelCollider>();
            if (tempCol == null) {
                // Without a WheelCollider here, the radius comes from a root child named
                // "Collider_" plus this object's name.
                tempCol = tf.root.Find("Collider_" + tf.name).GetComponent<WheelCollider>();
            }
            tireTadius = tempCol.radius;

            superWheel = GetComponent<SuperWheel>();




            smoke = Instantiate(smokePrefab) as GameObject;
            smoke.transform.parent = tf;
            smoke.transform.localPosition = new Vector3(0f, -tireTadius, 0f);
        }

        void Start() {

            if (!enabled) {

                return;
            }

            pSys = smoke.GetComponent<ParticleSystem>();
            emitter = pSys.emission;
            pSysMain = pSys.main;

            InvokeRepeating("slowUpdate", .3f, .3f);
        }

        void OnDisable() {
            // pSys is set only in Start, so disabling before Start skips the reset.
            if (pSys) {
                reset();
            }
        }

        void reset() {

            dustiness = 0f;
            updateSmoke(0f);
        }

        void slowUpdate() {
            if (car.tf == null) {
                return;
            }

            if (!car.tf.gameObject.activeInHierarchy) {
                return;
            }

            if (car.pentityType == PentityType.Jet && car.jetParams.isOnRunway) {
                reset();
                return;
            }

            // A move of over 400 units between ticks switches emission off for that tick and
            // leaves dustiness unchanged.
            if (Vector3.Distance(car.tf.position, prevPos) > 400f) {
                emitter.enabled = false;
                prevPos = car.tf.position;
                return;
            }
            else {
                emitter.enabled = true;
            }
            prevPos = car.tf.position;



            // Calc dustiness
            if (superWheel.onGround) {
                if (car.relativeVelocity.magnitude > 1f) {

                    // With dirtForce 5, smokeThresh 1, coefficient 1 and speed 20: (2.5 - 1) + 0.2
                    // = 1.7. A dirtForce below about 3.16 makes the first term negative.
                    float dirtyForce = (superWheel.dirtForce * superWheel.dirtForce * .1f - smokeThresh) * dustinessCoef + (car.relativeVelocity.magnitude * .01f);

                    float xComp = Mathf.Abs(car.relativeVelocity.x);
                    dirtyForce += xComp * dustinessCoef;

                    dustiness += dirtyForce;
                }
                                // The clamp runs only on the ground, so airborne ticks only decay.
                                dustiness = Mathf.Clamp(dustiness, 0f, maxDustiness);
            }




            dustiness *= dampDustCoef;


            // With the defaults, airborne dustiness shrinks by about 0.97 × 0.97 × 0.9 ≈ 0.85 per
            // tick.
            if (!superWheel.onGround) {
                // Stop much quicker
                dustiness *= dampDustCoef * 0.9f;

            }


            // Values under 1 snap to zero so the smoke stops instead of fading forever.
            if (dustiness < 1f) {
                dustiness = 0f;
            }

            updateSmoke(car.curVelMag);
        }

        void updateSmoke(float vel) {

            // Speed 10 and dustiness 5 give 0.0001 + 10 × 0.005 × 5 × 2 = 0.5001.
            emitter.rateOverTimeMultiplier = 0.0001f + vel * 0.005f * dustiness * 2f;
            emitter.rateOverDistanceMultiplier = emitter.rateOverTimeMultiplier;
        }


    }
}
