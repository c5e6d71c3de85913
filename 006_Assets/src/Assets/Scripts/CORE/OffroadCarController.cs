using System;
using UnityEngine;

namespace Zalritor
{
    [System.Serializable]
    public class Offroad_Wheel
    {
        public WheelCollider wheelCollider;
        public bool Steering = false;
        public float brakeTorq = 0F;
    }

public class OffroadCarController : ExposableMonobehaviour{ 

        
        public float airTurboFrict = 0.998f;   // this value is multiplied by already existing airFrict
        public float upwardGripBias = 1.8f;   // traction is hindered if going up a hill (simulates gravity)
        [Space(10)] public float tireAngle = 40.0f;
        [Range(0f, 1f)] public float dampAngVelOnWheelsOff = 0f;  // This value fakes wheel grounding: Damping angular velocity on axis that wheel isn't touching
        public float extraAirGrav = 0f;     // Use when car should fall faster than gravity allows
        public Offroad_Wheel[] Wheels;
        public float maxSteerVel = 10.0f;  // Maximum steer speed
        public float yRotDampCoef = 0.8f;

        private mgCar car;
        
        public float MotorPower; // The strength of the engine, increase this value for faster acceleration or higher top speed

        public Transform CenterOfMass; // Assign the center of mass GameObject, this can help smoothen or stiffen the car's turning

    	Rigidbody rb;
        SuspensionOffroadCar suspension;
        private float steerAngle;

        // Use this for initialization
        void Start () {
        	car = GetComponent<mgCar>();
        	rb = GetComponent<Rigidbody>();
            suspension = GetComponent<SuspensionOffroadCar>();
            SetCenterOfMass();
        }
        
        void FixedUpdate () 
        {
            car.wheelsOnGround = 0;
            foreach (Offroad_Wheel wheel in Wheels)
            {
                // Wheel must be attached to the ground
                if (wheel.wheelCollider.isGrounded) { car.wheelsOnGround += 1; }

                // Apply engine torque to the wheel
                wheel.wheelCollider.motorTorque = car.engineThrottle * MotorPower;

                steerAngle = car.steer;

                // Check if the wheel is capable of steering?
                if (wheel.Steering)
                {
                      wheel.wheelCollider.steerAngle = steerAngle * tireAngle;
                }
            }
            if (dampAngVelOnWheelsOff > 0f) {
                if (car.wheelsOnGround < car.prevWheelsOnGround) {
                    int numWheelsOffGround = car.prevWheelsOnGround - car.wheelsOnGround;
                    float dampVelCoef = 1f - ((dampAngVelOnWheelsOff/4f) * numWheelsOffGround);
                    car.rb.angularVelocity *= dampVelCoef; // fakes wheel grounding: Damping angular velocity on axis that wheel isn't touching
                }
            }
            if (car.wheelsOnGround > 0) {
				Vector3 grndForce = car.tf.forward * car.engineThrottle * rb.mass * car.throttleCoef;
                if (car.tf.forward.y > 0) { // adds  resistance when driving up a hill
					grndForce.y /= 1+(car.tf.forward.y * upwardGripBias);
                }
                
	        	rb.AddForce(grndForce);
	        }
			if (car.turboActive) {
				float absForward = Mathf.Abs(car.relativeVelocity.z);
				float airCoefScaled = car.airTurboCoef * 100f / (absForward + 10f);
				float airMult = (car.wheelsOnGround > 0) ? 1f : airCoefScaled;
				Vector3 turboForce = car.tf.forward * rb.mass * airMult * car.turboThrottleCoef;
                if (car.wheelsOnGround > 0 && car.tf.forward.y > 0) { // // adds  resistance when driving up a hill
					turboForce.y /= 1+(car.tf.forward.y * upwardGripBias);
                }
	        	car.rb.AddForce(turboForce, ForceMode.Force);
	        }
            // Car angular velocity:
            Vector3 angVel = transform.InverseTransformDirection(rb.angularVelocity);
                

            float airSteerFrictMult = 1f;
            float forwardDirNum = 1f;

            if (car.wheelsOnGround == 0) {  // no wheels on ground:
                airSteerFrictMult = (car.canSteerInAir) ? car.airSteerFrict : 0f;
                if (extraAirGrav != 0f) rb.AddForce(Vector3.down * extraAirGrav, ForceMode.Acceleration);
            } else { //has wheels on ground
                if (car.throttle == 0f && Mathf.Sign(car.prevSteerDir) == Mathf.Sign(car.steer)) {
                } else if (car.throttle >= 0f && car.relativeVelocity.z > 0) {
                    // normal forward DRIVE
                    forwardDirNum = 1f;
                } else if (car.throttle < 0f) {
                    // normal backward DRIVE
                    forwardDirNum = -1f;   
                }
                car.prevSteerDir = car.steer;
            }
            car.prevSteerDir = car.steer;
            float scaleSteer = 1f - (Mathf.Abs(car.relativeVelocity.z) * car.rotSpeedToVelCoef);   // car angular vel gets smaller when car is going fast   
            if (scaleSteer < 0.001f) { scaleSteer = 0.001f; }
            if (Mathf.Abs(angVel.y) < maxSteerVel) {
                angVel.y += (steerAngle * forwardDirNum * car.steerCoef); // add steer to car angular vel
            }
		    angVel.y *= yRotDampCoef;  // must drag angular velocity a little at all times or car will spin endlessly
		    angVel.y *= scaleSteer * airSteerFrictMult;  // add drag if car can't turn while in the air, also apply slower turning at higher speed from rotSpeedToVelCoef


            rb.angularVelocity = transform.TransformDirection(angVel);

            if (car.wheelsOnGround > 0) {
				Vector3 localVelocity = transform.InverseTransformVector(rb.linearVelocity);   // car velocity that is relative to different coordinates
	            localVelocity.x *= car.groundFrict;
	            localVelocity.z *= car.groundFrict;
	           	rb.linearVelocity = transform.TransformVector(localVelocity);
            } else {  // no wheels on ground
				Vector3 localVelocity = rb.linearVelocity;
	            localVelocity.x *= car.airFrict;
	            localVelocity.z *= car.airFrict;
	            if (car.turboActive) {
		            localVelocity.x *= airTurboFrict;
		            localVelocity.z *= airTurboFrict;
	            }
	           	rb.linearVelocity = localVelocity;
	        }
        }

        private void SetCenterOfMass()
        {
            if (CenterOfMass == null) return;
            if (transform.InverseTransformPoint(CenterOfMass.position) == rb.centerOfMass) return;
                rb.centerOfMass = transform.InverseTransformPoint(CenterOfMass.transform.position);
        }
    
    }
}
