/*
 * Gathers the aircraft's control inputs each frame from the input providers and stores them in one
 * AircraftInputStates value that the aircraft and other scripts read. Update first clears the
 * continuous axes and held buttons. If a FixedUpdate has run since the last Update, it also clears
 * the latched one-shot flags. Then, while the aircraft is awake and autoSetInput is on, it
 * overwrites the axes with combined provider values and ORs button states into the flags.
 * FixedUpdate and the _updatedThisFrame guard decide when latched flags are dropped, so a press
 * seen in an Update survives until the next fixed step reads it. The aircraft's sleep and wake
 * events wipe all states.
 */
using PELLANOR.Common.Input;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;

namespace PELLANOR.Aerodynamics.AircraftController.Input
{
    /// <summary>
    ///     Handles balancing and processing inputs for vehicle.
    ///     Inputs are only processed in Update and before the Update is called (order -50 just to be safe). Input
    ///     states must be re-
    ///     set before the usage of the Get functions.
    ///     If autoretrieval uses the InputManager as the only source of inputs (i.e. the only InputProvider) enabled in the
    ///     scene.
    ///     Do not use FixedUpdate when using InputManager as it's not possible to retrieve inputs from one system such as
    ///     Update into FixedUpdate
    ///     as there is no guarantee that there will be a fixed update right after update or the other way around.
    ///     When writing custom input solution make sure that inputs are written in the Update and FixedUpdate function
    ///     before the vehicles do physics processing,
    ///     which occurs after FixedUpdate.
    /// </summary>
    [Serializable]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(AircraftController))]
    [DefaultExecutionOrder(-50)]
    public class AircraftInputManager : MonoBehaviour
    {
        /// <summary>
        /// When true, Update polls the input providers each frame. When false, Update still clears
        /// the states, so a script that drives the aircraft must write through the properties or
        /// states after this component's Update (execution order -50) in every frame.
        /// </summary>
        [FormerlySerializedAs("autoSettable")] public bool autoSetInput = true;

        /// <summary>
        ///     All the input states of the vehicle. Can be used to set input through scripting or copy the inputs
        ///     over from other vehicle, such as truck to trailer.
        /// </summary>
        [Tooltip(
            "All the input states of the vehicle. Can be used to set input through scripting or copy the inputs\r\nover from other vehicle, such as truck to trailer.")]
        public AircraftInputStates states;


        /// <summary>
        ///     Used to handle onSleep/onWake.
        /// </summary>
        private AircraftController _aircraftController;

        /// <summary>
        /// Filled in Start from InputProvider.Instances and checked there to warn when no provider
        /// exists.
        /// </summary>
        private List<InputProvider> _inputProviders = new List<InputProvider>();

        /// <summary>
        ///     Used as a guard to prevent two updates happening in a single frame (when fixedDeltaTime is smaller than FPS).
        ///     Waits until FixedUpdate returns first then resets everything if there was no Update function.
        /// </summary>
        private bool _updatedThisFrame;


        private delegate bool BinaryInputDelegate();


        /// <summary>
        /// Roll axis. The setter clamps to -1..1, so a combined value of 1.7 is stored as 1 and -2
        /// as -1. The Range attribute on the struct field limits only the inspector, not script
        /// writes.
        /// </summary>
        public float Ailerons
        {
            get => states.ailerons;
            set => states.ailerons = Mathf.Clamp(value, -1f, 1f);
        }

        /// <summary>
        /// Boolean properties like this one pass straight through to states. Update ORs provider
        /// values into them, so once true they stay true until the reset group that owns the flag
        /// clears it.
        /// </summary>
        public bool AileronsTrimLeft
        {
            get => states.aileronsTrimLeft;
            set => states.aileronsTrimLeft = value;
        }

        public bool AileronsTrimRight
        {
            get => states.aileronsTrimRight;
            set => states.aileronsTrimRight = value;
        }

        public float Rudder
        {
            get => states.rudder;
            set => states.rudder = Mathf.Clamp(value, -1f, 1f);
        }

        public bool RudderTrimLeft
        {
            get => states.rudderTrimLeft;
            set => states.rudderTrimLeft = value;
        }

        public bool RudderTrimRight
        {
            get => states.rudderTrimRight;
            set => states.rudderTrimRight = value;
        }

        public float Elevator
        {
            get => states.elevator;
            set => states.elevator = Mathf.Clamp(value, -1f, 1f);
        }

        public bool ElevatorTrimUp
        {
            get => states.elevatorTrimUp;
            set => states.elevatorTrimUp = value;
        }

        public bool ElevatorTrimDown
        {
            get => states.elevatorTrimDown;
            set => states.elevatorTrimDown = value;
        }

        public bool FlapsExtend
        {
            get => states.flapsExtend;
            set => states.flapsExtend = value;
        }

        public bool FlapsExtendFully
        {
            get => states.flapsExtendFully;
            set => states.flapsExtendFully = value;
        }

        public bool FlapsRetract
        {
            get => states.flapsRetract;
            set => states.flapsRetract = value;
        }

        public bool FlapsRetractFully
        {
            get => states.flapsRetractFully;
            set => states.flapsRetractFully = value;
        }

        public bool Spoilers
        {
            get => states.spoilers;
            set => states.spoilers = value;
        }

        public bool LandingGear
        {
            get => states.landingGear;
            set => states.landingGear = value;
        }

        public bool NavigationLights
        {
            get => states.navigationLights;
            set => states.navigationLights = value;
        }

        public bool LandingLights
        {
            get => states.landingLights;
            set => states.landingLights = value;
        }

        /// <summary>
        /// Throttle is clamped to 0..1 rather than -1..1, so a negative reading such as -0.4 is
        /// stored as 0.
        /// </summary>
        public float ThrottleCommon
        {
            get => states.throttleCommon;
            set => states.throttleCommon = Mathf.Clamp(value, 0f, 1f);
        }

        public bool EngineStartCommon
        {
            get => states.engineStartCommon;
            set => states.engineStartCommon = value;
        }

        public bool EngineStopCommon
        {
            get => states.engineStopCommon;
            set => states.engineStopCommon = value;
        }

        public bool ThrottleIdle
        {
            get => states.throttleIdle;
            set => states.throttleIdle = value;
        }

        public bool ThrottleIncrease
        {
            get => states.throttleIncrease;
            set => states.throttleIncrease = value;
        }

        public bool ThrottleDecrease
        {
            get => states.throttleDecrease;
            set => states.throttleDecrease = value;
        }

        public bool ThrottleFull
        {
            get => states.throttleFull;
            set => states.throttleFull = value;
        }

        public bool ParkingBrake
        {
            get => states.parkingBrake;
            set => states.parkingBrake = value;
        }

        public bool Brakes
        {
            get => states.brakes;
            set => states.brakes = value;
        }

        public bool BrakesLeft
        {
            get => states.brakesLeft;
            set => states.brakesLeft = value;
        }

        public bool BrakesRight
        {
            get => states.brakesRight;
            set => states.brakesRight = value;
        }

        public bool SmokeSystem
        {
            get => states.smokeSystem;
            set => states.smokeSystem = value;
        }

        /// <summary>
        /// Unlike the other axes, the setter stores the value as given, so any range comes from the
        /// provider.
        /// </summary>
        public float PropPitch
        {
            get => states.propPitch;
            set => states.propPitch = value;
        }

        public bool PropPitchIncrease
        {
            get => states.propPitchIncrease;
            set => states.propPitchIncrease = value;
        }

        public bool PropPitchDecrease
        {
            get => states.propPitchDecrease;
            set => states.propPitchDecrease = value;
        }


        private void Awake()
        {
            _aircraftController = GetComponent<AircraftController>();
            // Sleep and wake both call Reset, so input held when the aircraft went to sleep is not
            // applied when it wakes.
            _aircraftController.onSleep.AddListener(() => states.Reset());
            _aircraftController.onWake.AddListener(() => states.Reset());
        }

        private void Start()
        {
            // Used here only for the warning, which is skipped when Application.isPlaying is
            // false.
            _inputProviders = InputProvider.Instances;
            if (Application.isPlaying)
            {
                if (_inputProviders == null || _inputProviders.Count == 0)
                {
                    Debug.LogWarning(
                        "No InputProviders are present in the scene. Make sure that one or more InputProviders are present (DesktopInputProvider, MobileInputProvider, etc.).");
                }
            }

            // Clears latched flags that may have been serialized with the component, so none fire
            // on the first frame.
            states.ResetOnFixedUpdate();
        }


        public void Update()
        {
            // Axes and held buttons are rebuilt from zero each frame, so releasing a key or
            // centring a stick takes effect at once.
            states.ResetOnUpdate();
            // Latched flags are cleared only if a FixedUpdate ran since the previous Update,
            // because FixedUpdate sets the guard back to false. With Update, Update, FixedUpdate,
            // the second Update keeps the first one's presses, so a one-frame GetButtonDown
            // reaches physics.
            if (!_updatedThisFrame)
            {
                states.ResetOnFixedUpdate();
            }

            _updatedThisFrame = true;

            // When the aircraft is asleep or autoSetInput is off, the states stay as just reset
            // until a script writes them.
            if (_aircraftController.IsAwake && autoSetInput)
            {
                // Axes are assigned, replacing the previous value, and pass through the clamping
                // setters. How providers are merged is decided by InputProvider.CombinedInput.
                Ailerons = InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.Ailerons());
                // Buttons use |= so that a press from an earlier Update within the same fixed step
                // is kept rather than overwritten by a later false.
                AileronsTrimLeft |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.AileronsTrimLeft());
                AileronsTrimRight |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.AileronsTrimRight());
                Rudder = InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.Rudder());
                RudderTrimLeft |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.RudderTrimLeft());
                RudderTrimRight |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.RudderTrimRight());
                Elevator = InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.Elevator());
                ElevatorTrimUp |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.ElevatorTrimUp());
                ElevatorTrimDown |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.ElevatorTrimDown());

                FlapsExtend |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.FlapsExtend());
                FlapsExtendFully |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.FlapsExtendFully());
                FlapsRetract |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.FlapsRetract());
                FlapsRetractFully |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.FlapsRetractFully());
                Spoilers |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.Spoilers());
                NavigationLights |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.NavigationLights());
                LandingLights |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.LandingLights());
                LandingGear |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.LandingGear());

                // EngineStartCommon is cleared in every Update, so |= here gives just the current
                // held state. EngineStopCommon latches until a fixed step uses it.
                EngineStartCommon |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.EngineStartCommon());
                EngineStopCommon |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.EngineStopCommon());
                ThrottleCommon = InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.ThrottleCommon());
                ThrottleIdle |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.ThrottleIdle());
                ThrottleIncrease |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.ThrottleIncrease());
                ThrottleDecrease |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.ThrottleDecrease());
                ThrottleFull |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.ThrottleFull());

                PropPitch = InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.PropPitch());
                PropPitchIncrease |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.PropPitchIncrease());
                PropPitchDecrease |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.PropPitchDecrease());

                ParkingBrake |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.ParkingBrake());
                // Brakes, BrakesLeft and BrakesRight are also cleared every Update and so follow
                // the held button, while ParkingBrake latches.
                Brakes |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.Brakes());
                BrakesLeft |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.BrakesLeft());
                BrakesRight |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.BrakesRight());

                SmokeSystem |= InputProvider.CombinedInput<AircraftInputProviderBase>(i => i.SmokeSystem());
            }
        }


        public void FixedUpdate()
        {
            // If no Update ran since the previous fixed step, its flags were already used, so they
            // are cleared. With Update, FixedUpdate, FixedUpdate, a press reaches the first step
            // only. The -50 execution order makes this run before components with a later order
            // read the states.
            if (!_updatedThisFrame)
            {
                states.ResetOnFixedUpdate();
            }

            // Lowering the guard after an Update leaves the flags for this step and makes the next
            // Update clear them.
            if (_updatedThisFrame)
            {
                _updatedThisFrame = false;
            }
        }
    }
}
