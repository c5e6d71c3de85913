using UnityEngine;

namespace Zalritor
{
    /// <summary>
    /// Wizarena acceptance layer: presentation and mode routing only.
    /// Does not change weapons, physics, or death timings.
    /// </summary>
    public static class TankOffArenaModePolicy
    {
        public const string RoomMode = "ctf";

        /// <summary>Only Wizarena Capture the Flag ships in public play.</summary>
        public static ArenaMode Enforce(ArenaMode requestedMode)
        {
            return ArenaMode.CaptureTheFlag;
        }
    }
}
