/*
 * Implements every ISocialProvider member with no backend behind it. Reads report a signed-out
 * state with no session, and commands return at once. Each method that takes a callback still
 * invokes it once, synchronously, if it is non-null, so code waiting on a result is not left
 * waiting. Friend actions report failure with "social-unavailable", FetchProfile yields an empty
 * SocialProfile, and AllocateMatch yields null. The events have empty accessors, so no handler is
 * ever stored or called.
 */
using System;
using System.Collections.Generic;

namespace Zalritor.Net.Nakama
{
    /// <summary>
    /// Fallback provider used when no social backend is available.
    /// Operations do nothing or report "social-unavailable"; events never fire.
    /// </summary>
    public sealed class NoOpSocialProvider : ISocialProvider
    {
        /// <summary>
        /// Every NoOpSocialProvider shares this one instance, and each read of FriendsSnapshot
        /// returns it, so any change made through it is seen by all readers. Loaded is true, so it
        /// reads as finished loading with an empty Friends list and a sign-in message.
        /// </summary>
        private static readonly SocialFriendsSnapshot EmptySnapshot = new SocialFriendsSnapshot
        {
            ProviderId = "noop",
            Loaded = true,
            EmptyMessage = "Sign in to see friends."
        };

        public bool IsAuthenticated => false;
        public SocialSession Session => null;

        /// <summary>
        /// Empty add and remove accessors throw subscriptions away, so unsubscribing is also
        /// harmless.
        /// </summary>
        public event Action<ChatMessage> OnChatMessage { add { } remove { } }

        public string ProviderId => "noop";
        public bool SupportsFriends => false;
        public SocialFriendsSnapshot FriendsSnapshot => EmptySnapshot;
        public event Action<ChatMessage> DirectMessageReceived { add { } remove { } }
        public event Action<SocialRoomInvite> RoomInviteReceived { add { } remove { } }

        /// <summary>
        /// The parameter name differs from the interface's, but the implementation is matched by
        /// signature, so callers are unaffected.
        /// </summary>
        public void BeginAuth(string stableId, string displayName)                                { }
        public void EndAuth()                                                                       { }
        /// <summary>
        /// Each call gets a fresh, default SocialProfile, never null.
        /// </summary>
        public void FetchProfile(Action<SocialProfile> onResult)                                   { onResult?.Invoke(new SocialProfile()); }
        public void UpdateProfileField(string field, object value)                                 { }
        public void JoinChat(string gameChannel)                                                   { }
        public void SendChat(string text)                                                          { }
        public void SubmitScore(string leaderboardId, long delta, Dictionary<string, string> metadata = null) { }
        /// <summary>
        /// Callers must handle a null allocation, because that is the only result this provider
        /// gives.
        /// </summary>
        public void AllocateMatch(string roomType, Action<MatchAllocation> onResult)               { onResult?.Invoke(null); }
        public void RefreshFriends()                                                               { }
        public void SyncImportedFriends(IReadOnlyCollection<string> externalFriendIds, IReadOnlyCollection<string> suppressedExternalIds) { }
        public void InviteFriendToRoom(string friendUserId, string roomId, string mapName, Action<SocialActionResult> onResult, string teamName = "")
        {
            // Reports failure through the result, not an exception, so callers use the same error
            // path as a real backend failure.
            onResult?.Invoke(new SocialActionResult { Ok = false, Error = "social-unavailable" });
        }
        public void SendDirectMessage(string friendUserId, string text, Action<SocialActionResult> onResult)
        {
            onResult?.Invoke(new SocialActionResult { Ok = false, Error = "social-unavailable" });
        }
        public void AddFriend(string userId, string username, Action<SocialActionResult> onResult)
        {
            onResult?.Invoke(new SocialActionResult { Ok = false, Error = "social-unavailable" });
        }
        public void RemoveFriend(string userId, string username, Action<SocialActionResult> onResult)
        {
            onResult?.Invoke(new SocialActionResult { Ok = false, Error = "social-unavailable" });
        }
        public void SetRoomPresence(string roomId, string mapName)                                 { }
        public bool TryGetFriendRoom(string friendUserId, out SocialRoomPresence presence)
        {
            // The out parameter must be assigned before returning, even though the lookup never
            // succeeds here.
            presence = null;
            return false;
        }
    }
}
