using System;
using UnityEngine;

namespace Telsalin.Core.SOA
{
    /// <summary>
    /// Base ScriptableObject representing a simple game event.
    /// Extend this class in project code and implement <see cref="Raise"/> to broadcast the event.
    /// </summary>
    public abstract class GameEventBase : ScriptableObject, IGameEvent
    {
        /// <summary>
        /// Human-readable name of the event.
        /// By default mirrors the ScriptableObject's asset name; can be overridden in derived types.
        /// </summary>
        public virtual string Name => base.name;

        /// <summary>
        /// Event raised when the game event is fired.
        /// Subscribers attach to this delegate to be notified of the event.
        /// </summary>
        public abstract event Action Raised;

        /// <summary>
        /// Invokes the event and notifies all subscribers.
        /// Implementations should call the <see cref="Raised"/> delegate when appropriate.
        /// </summary>
        public abstract void Raise();
    }

    /// <summary>
    /// Interface for game events.
    /// Implementations expose a human-readable <see cref="Name"/> and a <see cref="Raised"/> event,
    /// and provide a method to actually raise the event.
    /// </summary>
    public interface IGameEvent
    {
        /// <summary>
        /// Name of the event (for debugging / UI).
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Event raised when the game event is fired.
        /// Subscribers attach to this event to receive notifications.
        /// </summary>
        event Action Raised;

        /// <summary>
        /// Invokes the event and notifies all subscribers.
        /// </summary>
        void Raise();
    }
}
