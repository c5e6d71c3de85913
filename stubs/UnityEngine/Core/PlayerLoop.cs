// Stand-in for Unity's engine: the player loop's low-level API. The loop has the Update phase, whose
// updateDelegate the engine calls each frame before the scripts' Update.
using System;
using UnityEngine.StandIn;

namespace UnityEngine.LowLevel
{
    public static class PlayerLoop
    {
        private static PlayerLoopSystem s_Loop = DefaultLoop();

        internal static PlayerLoopSystem DefaultLoop() => new PlayerLoopSystem
        {
            subSystemList = new[] { new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.Update) } },
        };

        /// <summary>A copy of the loop, as Unity hands out: changes take effect through SetPlayerLoop.</summary>
        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(s_Loop);

        public static void SetPlayerLoop(PlayerLoopSystem loop) => s_Loop = Copy(loop);

        private static PlayerLoopSystem Copy(PlayerLoopSystem system)
        {
            if (system.subSystemList != null) system.subSystemList = Array.ConvertAll(system.subSystemList, Copy);
            return system;
        }

        /// <summary>Calls the updateDelegate of the loop's systems of the given phase.</summary>
        internal static void Run(Type phase)
        {
            foreach (PlayerLoopSystem system in s_Loop.subSystemList ?? Array.Empty<PlayerLoopSystem>())
            {
                if (system.type != phase || system.updateDelegate == null) continue;
                try { system.updateDelegate(); }
                catch (Exception ex) { Engine.ReportException(ex); }
            }
        }

        internal static void Reset() => s_Loop = DefaultLoop();
    }
}
