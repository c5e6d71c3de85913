using System.Collections.Generic;

namespace Zalritor.Net.Nakama
{
    /// <summary>The signed-in social account.</summary>
    public sealed class SocialSession
    {
        public string UserId;
        public string DisplayName;
        public bool IsGuest;
    }

    public sealed class SocialProfile
    {
        public string UserId;
        public string DisplayName;
        /// <summary>Profile data as the backend returns it (the provider stores the raw reply under "raw").</summary>
        public Dictionary<string, string> Metadata = new Dictionary<string, string>();
    }

    /// <summary>A chat or direct message as it arrived.</summary>
    public sealed class ChatMessage
    {
        public string SenderId;
        public string SenderName;
        public string Channel;
        public string Text;
    }

    /// <summary>The reply of the backend's match allocation (no field of it is read yet).</summary>
    public sealed class MatchAllocation
    {
    }

    /// <summary>The game room a friend advertises in their presence status.</summary>
    public sealed class SocialRoomPresence
    {
        public string RoomId;
        public string MapName;
    }
}
