using System;

namespace Zalritor
{
    /// <summary>What the page is told when the player enters a room: the invite panel offers it to friends.</summary>
    [Serializable]
    public class RoomJoinedPayload
    {
        public string roomName;
        public bool isJoinable;
    }

    /// <summary>
    /// Events for the browser page's invite panel: the room the player joined (and whether there is room
    /// for a friend), and that it left. Subscribers (the page bridge) keep the last room.
    /// </summary>
    public sealed class BrowserEventManager
    {
        public static BrowserEventManager Instance { get; } = new BrowserEventManager();

        public readonly BrowserEvent<RoomJoinedPayload> OnRoomJoinedForInvite = new BrowserEvent<RoomJoinedPayload>();
        public readonly BrowserEvent OnRoomLeftForInvite = new BrowserEvent();

        public sealed class BrowserEvent
        {
            public event Action Raised;
            public void Raise() => Raised?.Invoke();
        }

        public sealed class BrowserEvent<T>
        {
            public event Action<T> Raised;
            public void Raise(T payload) => Raised?.Invoke(payload);
        }
    }
}
