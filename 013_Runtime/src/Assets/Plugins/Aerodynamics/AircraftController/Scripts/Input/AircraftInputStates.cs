/*
 * Holds one frame's aircraft control inputs as plain serializable fields. Being a struct,
 * assigning it copies every value, which lets inputs be copied from one vehicle to another. The
 * fields fall into two reset groups: continuous axes and held buttons cleared by ResetOnUpdate,
 * and latched one-shot flags cleared by ResetOnFixedUpdate. AircraftInputManager calls these two
 * at different times.
 */
using System;
using UnityEngine;

namespace PELLANOR.Aerodynamics.AircraftController.Input
{
    /// <summary>
    ///     Container for vehicle input state.
    ///     Can be passed around to different vehicles to replicate input. Eg. to attached trailer or another Player if running
    ///     a multi-player game.
    /// </summary>
    [Serializable]
    public struct AircraftInputStates
    {
        /// <summary>
        /// Range only limits the inspector slider. Code writes are clamped by the
        /// AircraftInputManager setters, not here.
        /// </summary>
        [Range(-1f, 1f)]
        public float ailerons;

        public bool aileronsTrimLeft;
        public bool aileronsTrimRight;

        [Range(-1f, 1f)] public float rudder;

        public bool rudderTrimLeft;
        public bool rudderTrimRight;

        [Range(-1f, 1f)]
        public float elevator;

        public bool elevatorTrimUp;
        public bool elevatorTrimDown;

        public bool flapsExtend;
        public bool flapsExtendFully;
        public bool flapsRetract;
        public bool flapsRetractFully;
        public bool spoilers;

        public bool navigationLights;
        public bool landingLights;
        public bool landingGear;

        public bool engineStartCommon;
        public bool engineStopCommon;

        [Range(0f, 1f)]
        public float throttleCommon;

        public bool throttleIdle;
        public bool throttleIncrease;
        public bool throttleDecrease;
        public bool throttleFull;

        public bool parkingBrake;
        public bool brakes;
        public bool brakesLeft;
        public bool brakesRight;

        public bool smokeSystem;

        public bool propPitchIncrease;
        public bool propPitchDecrease;
        /// <summary>
        /// propPitch has no Range and is not clamped by the manager.
        /// </summary>
        public float propPitch;


        /// <summary>
        ///     Resets the input states to their default values.
        /// </summary>
        public void Reset()
        {
            // Clears both groups. The manager calls this when the aircraft sleeps or wakes.
            ResetOnUpdate();
            ResetOnFixedUpdate();
        }


        /// <summary>
        /// Values that must reflect only the current frame: axes, brakes and the held engine start.
        /// The manager zeroes them at the start of every Update, before providers are read.
        /// </summary>
        public void ResetOnUpdate()
        {
            engineStartCommon = false;

            brakes = false;
            brakesLeft = false;
            brakesRight = false;

            ailerons = 0f;
            rudder = 0f;
            elevator = 0f;
            throttleCommon = 0;

            propPitch = 0;
        }


        /// <summary>
        /// Flags that latch a press until a fixed step has used it. The manager calls this from
        /// Start, from Update once a FixedUpdate has run since the previous Update, and from
        /// FixedUpdate when no Update ran since the previous step.
        /// </summary>
        public void ResetOnFixedUpdate()
        {
            aileronsTrimLeft = false;
            aileronsTrimRight = false;

            rudderTrimLeft = false;
            rudderTrimRight = false;

            elevatorTrimDown = false;
            elevatorTrimUp = false;

            flapsExtend = false;
            flapsRetract = false;
            flapsExtendFully = false;
            flapsRetractFully = false;
            spoilers = false;

            engineStopCommon = false;

            throttleIdle = false;
            throttleIncrease = false;
            throttleDecrease = false;
            throttleFull = false;

            propPitchIncrease = false;
            propPitchDecrease = false;

            parkingBrake = false;

            navigationLights = false;
            landingLights = false;
            landingGear = false;

            smokeSystem = false;
        }
    }
}
