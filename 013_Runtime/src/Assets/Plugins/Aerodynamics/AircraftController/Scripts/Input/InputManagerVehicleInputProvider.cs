/*
 * Supplies aircraft controls from Unity's legacy Input Manager, reading named axes and buttons
 * that must be defined in the project's input settings. Elevator and ailerons are sampled in
 * Update, either from those axes or, when mouseInput is set, from the pointer position via the
 * Input System's Mouse device; all other controls are read when the manager asks. Continuous
 * controls use GetButton, which is true while held. One-shot controls use GetButtonDown, which is
 * true only in the frame the button goes down and relies on the manager's latching to reach
 * physics.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace PELLANOR.Aerodynamics.AircraftController.Input
{
    public class InputManagerVehicleInputProvider : AircraftInputProviderBase
    {
        /// <summary>
        /// Cached by Update and returned by Elevator and Ailerons, so both report the value from
        /// this component's most recent Update.
        /// </summary>
        private float _elevator;
        private float _ailerons;

        public void Update()
        {
            // Mouse values are clamped again because the helpers can return below -1 when the
            // pointer is off screen. For example, a ratio of -0.2 gives -1.4, stored as -1.
            _elevator = mouseInput ? Mathf.Clamp(GetMouseVertical(), -1f, 1f) : UnityEngine.Input.GetAxis("Elevator");
            _ailerons = mouseInput ? Mathf.Clamp(GetMouseHorizontal(), -1f, 1f) : UnityEngine.Input.GetAxis("Ailerons");
        }


        public override float Ailerons()
        {
            return _ailerons;
        }

        public override bool AileronsTrimLeft()
        {
            return UnityEngine.Input.GetButton("AileronsTrimLeft");
        }

        public override bool AileronsTrimRight()
        {
            return UnityEngine.Input.GetButton("AileronsTrimRight");
        }


        public override float Rudder()
        {
            return UnityEngine.Input.GetAxis("Rudder");
        }

        public override bool RudderTrimLeft()
        {
            return UnityEngine.Input.GetButton("RudderTrimLeft");
        }

        public override bool RudderTrimRight()
        {
            return UnityEngine.Input.GetButton("RudderTrimRight");
        }


        public override float Elevator()
        {
            return _elevator;
        }


        public override bool ElevatorTrimUp()
        {
            return UnityEngine.Input.GetButton("ElevatorTrimUp");
        }

        public override bool ElevatorTrimDown()
        {
            return UnityEngine.Input.GetButton("ElevatorTrimDown");
        }

        public override bool FlapsExtend()
        {
            return UnityEngine.Input.GetButtonDown("FlapsExtend");
        }

        public override bool FlapsExtendFully()
        {
            return UnityEngine.Input.GetButtonDown("FlapsExtendFully");
        }

        public override bool FlapsRetract()
        {
            return UnityEngine.Input.GetButtonDown("FlapsRetract");
        }

        public override bool FlapsRetractFully()
        {
            return UnityEngine.Input.GetButtonDown("FlapsRetractFully");
        }

        public override bool Spoilers()
        {
            return UnityEngine.Input.GetButtonDown("Spoilers");
        }

        public override bool LandingLights()
        {
            return UnityEngine.Input.GetButtonDown("LandingLights");
        }

        public override bool NavigationLights()
        {
            return UnityEngine.Input.GetButtonDown("NavigationLights");
        }

        public override bool LandingGear()
        {
            return UnityEngine.Input.GetButtonDown("LandingGear");
        }

        /// <summary>
        /// Uses GetButton because the manager clears the engine start flag every Update and needs
        /// it reported on each frame it is pressed.
        /// </summary>
        public override bool EngineStartCommon()
        {
            return UnityEngine.Input.GetButton("EngineStartCommon");
        }

        public override bool EngineStopCommon()
        {
            return UnityEngine.Input.GetButtonDown("EngineStopCommon");
        }

        public override float ThrottleCommon()
        {
            return UnityEngine.Input.GetAxis("ThrottleCommon");
        }

        public override bool ThrottleIdle()
        {
            return UnityEngine.Input.GetButtonDown("ThrottleIdle");
        }

        /// <summary>
        /// Throttle increase and decrease use GetButton, so holding the key keeps them true on
        /// every frame.
        /// </summary>
        public override bool ThrottleIncrease()
        {
            return UnityEngine.Input.GetButton("ThrottleIncrease");
        }

        public override bool ThrottleDecrease()
        {
            return UnityEngine.Input.GetButton("ThrottleDecrease");
        }

        public override bool ThrottleFull()
        {
            return UnityEngine.Input.GetButtonDown("ThrottleFull");
        }

        public override bool ParkingBrake()
        {
            return UnityEngine.Input.GetButtonDown("ParkingBrake");
        }

        public override bool Brakes()
        {
            return UnityEngine.Input.GetButton("Brakes");
        }

        public override bool BrakesLeft()
        {
            return UnityEngine.Input.GetButton("BrakesLeft");
        }

        public override bool BrakesRight()
        {
            return UnityEngine.Input.GetButton("BrakesRight");
        }

        public override bool SmokeSystem()
        {
            return UnityEngine.Input.GetButtonDown("SmokeSystem");
        }

        public override float PropPitch()
        {
            return UnityEngine.Input.GetAxis("PropPitch");
        }

        public override bool PropPitchIncrease()
        {
            return UnityEngine.Input.GetButtonDown("PropPitchIncrease");
        }

        public override bool PropPitchDecrease()
        {
            return UnityEngine.Input.GetButtonDown("PropPitchDecrease");
        }

        private float GetMouseHorizontal()
        {
            // Dividing pointer x by screen width gives 0 at the left edge and 1 at the right for
            // an on-screen pointer. The clamp limits off-screen positions to -1..1.
            var tmp = Mathf.Clamp(
                Mouse.current.position.ReadValue().x / Screen.width,
                -1f,
                1f);

            // Both branches compute 2 × tmp − 1, mapping the screen centre to 0. For example, x =
            // 480 on a 1920-wide screen gives 0.25 and returns -0.5, and the right edge returns 1.
            if (tmp < 0.5f)
            {
                return -(0.5f - tmp) * 2;
            }

            return (tmp - 0.5f) * 2;
        }

        private float GetMouseVertical()
        {
            // Same mapping on the vertical axis using screen height. The Input System measures y
            // from the bottom, so pointing above centre gives a positive value.
            var tmp = Mathf.Clamp(
                Mouse.current.position.ReadValue().y / Screen.height,
                -1f,
                1f);

            if (tmp < 0.5f)
            {
                return -(0.5f - tmp) * 2;
            }

            return (tmp - 0.5f) * 2;
        }
    }
}
