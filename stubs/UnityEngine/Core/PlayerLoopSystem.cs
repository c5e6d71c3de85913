// Stand-in for Unity's engine: PlayerLoopSystem, one system of the player loop (see PlayerLoop).
using System;

namespace UnityEngine.LowLevel
{
    /// <summary>
    /// Lacks Unity's updateFunction and loopConditionFunction fields.
    /// </summary>
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }
}
