using System.Collections.Generic;
using Telsalin.Core.SOA;

namespace Telsalin.Runtime.Events
{
    /// <summary>
    /// Host-neutral registry of game events by name. The host registers its native event
    /// assets at start-up; anyone can look an event up by that name.
    /// </summary>
    public static class EventBroker
    {
        private static readonly Dictionary<string, IGameEvent> Events = new Dictionary<string, IGameEvent>();

        /// <summary>Registers an event under a name; a later registration of the same name replaces it.</summary>
        public static void Register(string name, IGameEvent gameEvent)
        {
            Events[name] = gameEvent;
        }

        /// <summary>The event registered under that name, or null.</summary>
        public static IGameEvent Get(string name)
        {
            return Events.TryGetValue(name, out IGameEvent e) ? e : null;
        }
    }
}
