namespace Zalritor.QA
{
    using System;
    using System.Collections.Generic;
    using Zalritor.Net.Nakama;

    /// <summary>
    /// FIFO queue for Nakama room invites shown by the lobby modal, so we never surface
    /// more than one blocking invite dialog at a time. Dedupes by <c>(roomId, fromUserId)</c> and
    /// caps queue depth — when full, the oldest pending invite is dropped.
    /// </summary>
    public sealed class LobbyInviteQueue
    {
        public const int DefaultMax = 8;

        readonly int _max;
        readonly Queue<SocialRoomInvite> _q = new Queue<SocialRoomInvite>();

        public LobbyInviteQueue(int max = DefaultMax)
        {
            _max = max < 1 ? 1 : max;
        }

        public int Count => _q.Count;
        public bool HasPending => _q.Count > 0;

        public SocialRoomInvite Peek()
        {
            return _q.Count > 0 ? _q.Peek() : null;
        }

        /// <summary>
        /// Returns false when the invite should be dropped (missing room or duplicate). On cap, removes the
        /// oldest pending invite and sets <paramref name="droppedOldest"/> for logging.
        /// </summary>
        public bool Enqueue(SocialRoomInvite invite, out SocialRoomInvite droppedOldest)
        {
            droppedOldest = null;
            if (invite == null || string.IsNullOrEmpty(invite.RoomId)) return false;

            foreach (SocialRoomInvite q in _q)
            {
                if (q == null) continue;
                if (string.Equals(q.RoomId, invite.RoomId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(q.FromUserId ?? "", invite.FromUserId ?? "", StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            if (_q.Count >= _max)
                droppedOldest = _q.Dequeue();

            _q.Enqueue(invite);
            return true;
        }

        /// <summary>Remove and return the head invite, or null when empty.</summary>
        public SocialRoomInvite Dequeue()
        {
            return _q.Count > 0 ? _q.Dequeue() : null;
        }

        public void Clear()
        {
            _q.Clear();
        }
    }
}
