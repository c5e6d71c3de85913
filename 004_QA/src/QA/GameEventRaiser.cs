namespace Zalritor.QA
{
    using SOA.Events;
    using UnityEngine;

    /// <summary>
    /// Scene component that holds serialized <see cref="GameEvent"/> assets and
    /// exposes one <c>Raise*</c> method per event, reachable through the static
    /// <see cref="s"/> instance.
    ///
    /// Falls back gracefully when an event asset isn't assigned — every public
    /// Raise method checks for null before invoking.
    /// </summary>
    public class GameEventRaiser : MonoBehaviour
    {
        public static GameEventRaiser s;

        [SerializeField] GameEvent onLoggedIn;
        [SerializeField] GameEvent onConnectedToMaster;
        [SerializeField] GameEvent onDisconnected;

        [SerializeField] GameEvent onJoinedRoom;
        [SerializeField] GameEvent onLeftRoom;

        [SerializeField] GameEvent onGarageReady;
        [SerializeField] GameEvent onSpawned;
        [SerializeField] GameEvent onRoundStarted;
        [SerializeField] GameEvent onRoundEnded;
        [SerializeField] GameEvent onResultsShown;
        [SerializeField] GameEvent onFlagGrabbed;

        void Awake()
        {
            // Last-instance-wins (rather than first): scene reloads during dev
            // would otherwise keep the stale reference.
            s = this;
        }

        void OnDestroy()
        {
            if (s == this) s = null;
        }

        // ---- public Raise API ----
        public void RaiseLoggedIn()           => onLoggedIn?.Raise();
        public void RaiseConnectedToMaster()  => onConnectedToMaster?.Raise();
        public void RaiseDisconnected()       => onDisconnected?.Raise();

        public void RaiseJoinedRoom()         => onJoinedRoom?.Raise();
        public void RaiseLeftRoom()           => onLeftRoom?.Raise();

        public void RaiseGarageReady()        => onGarageReady?.Raise();
        public void RaiseSpawned()            => onSpawned?.Raise();
        public void RaiseRoundStarted()       => onRoundStarted?.Raise();
        public void RaiseRoundEnded()         => onRoundEnded?.Raise();
        public void RaiseResultsShown()       => onResultsShown?.Raise();
        public void RaiseFlagGrabbed()        => onFlagGrabbed?.Raise();
    }
}
