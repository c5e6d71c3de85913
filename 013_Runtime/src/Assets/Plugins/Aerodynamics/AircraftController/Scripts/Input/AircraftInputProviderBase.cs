/*
 * Defines the set of aircraft controls an input source can report. Every method returns a neutral
 * value (0 or false), so a subclass overrides only the controls it supplies. AircraftInputManager
 * obtains each control through InputProvider.CombinedInput over providers of this type and writes
 * the result into its states.
 */
using PELLANOR.Common.Input;
using UnityEngine;

namespace PELLANOR.Aerodynamics.AircraftController.Input
{
    /// <summary>
    ///     Provides inputs for target vehicle. Primary usage is writing custom input providers.
    ///     Can be used with singleton as long as there is only one such object in the scene, or through local reference.
    /// </summary>
    public class AircraftInputProviderBase : InputProvider
    {
        /// <summary>
        /// Read by InputManagerVehicleInputProvider to take elevator and ailerons from the mouse
        /// position instead of named axes.
        /// </summary>
        public bool mouseInput = false;


        /// <summary>
        /// Ailerons, rudder and elevator should return values in -1..1. The manager clamps the
        /// stored value to that range.
        /// </summary>
        public virtual float Ailerons()
        {
            return 0f;
        }

        public virtual bool AileronsTrimLeft()
        {
            return false;
        }

        public virtual bool AileronsTrimRight()
        {
            return false;
        }


        public virtual float Rudder()
        {
            return 0f;
        }

        public virtual bool RudderTrimLeft()
        {
            return false;
        }

        public virtual bool RudderTrimRight()
        {
            return false;
        }


        public virtual float Elevator()
        {
            return 0f;
        }

        public virtual bool ElevatorTrimUp()
        {
            return false;
        }

        public virtual bool ElevatorTrimDown()
        {
            return false;
        }

        /// <summary>
        /// The manager ORs boolean results into flags that, for most controls, hold until the next
        /// fixed step, so returning true for a single frame is enough to register a press.
        /// </summary>
        public virtual bool FlapsExtend()
        {
            return false;
        }

        public virtual bool FlapsExtendFully()
        {
            return false;
        }

        public virtual bool FlapsRetract()
        {
            return false;
        }

        public virtual bool FlapsRetractFully()
        {
            return false;
        }

        public virtual bool Spoilers()
        {
            return false;
        }

        public virtual bool LandingLights()
        {
            return false;
        }

        public virtual bool NavigationLights()
        {
            return false;
        }

        public virtual bool LandingGear()
        {
            return false;
        }


        public virtual bool EngineStartCommon()
        {
            return false;
        }

        public virtual bool EngineStopCommon()
        {
            return false;
        }

        /// <summary>
        /// The manager clamps throttle to 0..1, so negative returns are stored as 0.
        /// </summary>
        public virtual float ThrottleCommon()
        {
            return 0f;
        }

        public virtual bool ThrottleIdle()
        {
            return false;
        }

        public virtual bool ThrottleIncrease()
        {
            return false;
        }

        public virtual bool ThrottleDecrease()
        {
            return false;
        }

        public virtual bool ThrottleFull()
        {
            return false;
        }

        public virtual bool ParkingBrake()
        {
            return false;
        }

        public virtual bool Brakes()
        {
            return false;
        }

        public virtual bool BrakesLeft()
        {
            return false;
        }

        public virtual bool BrakesRight()
        {
            return false;
        }

        public virtual bool SmokeSystem()
        {
            return false;
        }

        /// <summary>
        /// The manager stores this without clamping.
        /// </summary>
        public virtual float PropPitch()
        {
            return 0f;
        }

        public virtual bool PropPitchIncrease()
        {
            return false;
        }

        public virtual bool PropPitchDecrease()
        {
            return false;
        }
    }
}
