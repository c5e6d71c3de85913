// Stand-in for the Realistic Tank Controller asset's RTCTankController (a wheel-collider tank drive). Plain: it holds
// the tuning and state fields the game reads (HackOff's player analysis prints them) and drives nothing.
using UnityEngine;

public class RTCTankController : MonoBehaviour
{
    public WheelCollider[] wheelColliders_L;
    public float engineTorque = 3500f;
    public float maxSpeed = 60f;
    public float minEngineRPM = 1000f;
    public float maxEngineRPM = 5000f;
    public float airTurboFrict = 0.998f;
    public float throttle;
    public float fuelInput;
    public float wheelSlip;
}
