using Zalritor.SOA.Events;
using Telsalin.Core.QA;
using Telsalin.Core.SOA;
using Telsalin.Runtime.Events;
using UnityEngine;

namespace Zalritor.QA
{
    /// <summary>
    /// Wires the host-neutral Telsalin registries (<see cref="CheatHost.Current"/> and
    /// <see cref="EventBroker"/>) to the host's native, Unity-serialized implementations
    /// right after the assemblies load, before any scene loads.
    ///
    /// Event registration loads every <see cref="GameEvent"/> from
    /// <c>Resources/TelsalinEvents</c> and registers each one under its own asset name.
    /// </summary>
    public static class TelsalinHostBootstrap
    {
        /// <summary>
        /// Adapts the static <see cref="CheatRegistry"/> to the seam's
        /// <see cref="ICheatRegistry"/> interface, passing invocations and the list of
        /// known cheats straight through.
        /// </summary>
        private sealed class CheatRegistryAdapter : ICheatRegistry
        {
            public object Invoke(string cheatId)
            {
                return CheatRegistry.Invoke(cheatId);
            }

            public System.Collections.Generic.IReadOnlyCollection<string> KnownCheats()
            {
                return CheatRegistry.KnownCheats();
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void RegisterHosts()
        {
            // Cheats.
            CheatHost.Current = new CheatRegistryAdapter();

            // GameEvent assets -> EventBroker, registered under the asset's asset name.
            // Null or unnamed entries are skipped.
            var events = Resources.LoadAll<GameEvent>("TelsalinEvents");
            foreach (var e in events)
            {
                if (e == null || string.IsNullOrEmpty(e.name)) continue;
                EventBroker.Register(e.name, e);
            }
        }

        /// <summary>
        /// Installs the cheat host for tests, without loading any <see cref="GameEvent"/>
        /// asset, when none has been set yet.
        /// </summary>
        public static void RegisterForTests()
        {
            if (CheatHost.Current == null) CheatHost.Current = new CheatRegistryAdapter();
        }
    }
}
