using UnityEngine;

namespace Zalritor
{
    /// <summary>
    /// Something that turns "drive to this transform" into a steer and throttle for a bot, one Tick per step
    /// (NavMeshPathFollower). Tick returns false while it has no path.
    /// </summary>
    public interface IBotSteerProvider
    {
        float DesiredSteer { get; }
        float DesiredThrottle { get; }
        bool HasPath { get; }
        void SetTarget(Transform t);
        bool Tick();
    }
}
