/*
 * Declares the contract for a social backend that covers sign-in, profile, chat, leaderboard
 * scores, match allocation and friends. Every operation returns void, so results come back through
 * callbacks or through the three events. Callers can read signed-in state, the current session and
 * a friends snapshot directly, and can look up a friend's room presence through TryGetFriendRoom.
 */
using Zalritor.Core.ServiceProvider;
using System;
using System.Collections.Generic;

namespace Zalritor.Net.Nakama
{
    /// <summary>
    /// Abstraction over a social backend: authentication, profile, chat, leaderboard,
    /// matchmaking and friends.
    /// </summary>
    public interface ISocialProvider
    {
        /// <summary>True when the user is currently signed in.</summary>
        bool IsAuthenticated { get; }

        /// <summary>
        /// Current session (null if not authenticated).
        /// </summary>
        SocialSession Session { get; }

        // ---- Lifecycle -----------------------------------------------------------------------
        void BeginAuth(string exchangeCredential, string displayName);
        /// <summary>
        /// Pairs with BeginAuth. Implementations decide what state, if any, it clears.
        /// </summary>
        void EndAuth();

        // ---- Profile -------------------------------------------------------------------------
        void FetchProfile(Action<SocialProfile> onResult);
        /// <summary>
        /// The value is untyped, so each implementation decides which field names and value types
        /// it accepts.
        /// </summary>
        void UpdateProfileField(string field, object value);

        // ---- Chat / lobby --------------------------------------------------------------------
        void JoinChat(string gameChannel);
        void SendChat(string text);
        /// <summary>
        /// Chat messages for the joined channel are pushed through this event, not returned by
        /// JoinChat or SendChat.
        /// </summary>
        event Action<ChatMessage> OnChatMessage;

        // ---- Leaderboard ---------------------------------------------------------------------
        void SubmitScore(string leaderboardId, long delta, Dictionary<string, string> metadata = null);

        // ---- Matchmaking ---------------------------------------------------------------------
        void AllocateMatch(string roomType, Action<MatchAllocation> onResult);

        // ---- Friends UI surface --------------------------------------------------------------
        string ProviderId { get; }
        /// <summary>False when friends features are unavailable for this provider.</summary>
        bool SupportsFriends { get; }
        /// <summary>
        /// Implementations return a snapshot object here. NoOpSocialProvider returns one shared
        /// instance every time.
        /// </summary>
        SocialFriendsSnapshot FriendsSnapshot { get; }
        void RefreshFriends();
        /// <summary>
        /// Takes ids from an outside friends source, plus a separate set of ids held back from the
        /// sync.
        /// </summary>
        void SyncImportedFriends(
            IReadOnlyCollection<string> externalFriendIds,
            IReadOnlyCollection<string> suppressedExternalIds);
        /// <summary>
        /// The team name defaults to an empty string rather than null.
        /// </summary>
        void InviteFriendToRoom(
            string friendUserId,
            string roomId,
            string mapName,
            Action<SocialActionResult> onResult,
            string teamName = "");
        void SendDirectMessage(string friendUserId, string text, Action<SocialActionResult> onResult);
        void AddFriend(string userId, string username, Action<SocialActionResult> onResult);
        void RemoveFriend(string userId, string username, Action<SocialActionResult> onResult);
        void SetRoomPresence(string roomId, string mapName);
        /// <summary>
        /// Follows the Try pattern. It returns false when the friend has no known room, and the
        /// result is then read from presence.
        /// </summary>
        bool TryGetFriendRoom(string friendUserId, out SocialRoomPresence presence);
        event Action<ChatMessage> DirectMessageReceived;
        event Action<SocialRoomInvite> RoomInviteReceived;
    }
}
