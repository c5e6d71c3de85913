/*
 * Defines the plain data objects that carry friends lists, action results and room invites. It
 * also holds three helpers. SocialFriendStatus turns presence flags into status strings.
 * SocialRoomInvitePayload writes and reads the JSON text that carries a room invite.
 * SocialOperationGuard tests whether values captured when an operation began still match the
 * current ones, so a result that arrives after a sign-out or reconnect can be told apart.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalritor.Net.Nakama
{
    public sealed class SocialFriendEntry
    {
        public string UserId;
        public string Nickname;
        public bool Offline;
        /// <summary>
        /// Starts as "offline" until a provider sets it, whatever the Offline flag holds.
        /// </summary>
        public string Status = SocialFriendStatus.Offline;
    }

    public sealed class SocialFriendsSnapshot
    {
        public bool Loaded;
        public string EmptyMessage;
        public string Error;
        public string ProviderId = "noop";
        /// <summary>
        /// Initialised so that a new snapshot's Friends list is empty, not null.
        /// </summary>
        public List<SocialFriendEntry> Friends = new List<SocialFriendEntry>();
    }

    public sealed class SocialActionResult
    {
        public bool Ok;
        public string Message;
        public string Error;
    }

    /// <summary>
    /// Invite from a friend to join a game room.
    /// </summary>
    public sealed class SocialRoomInvite
    {
        public string FromUserId;
        public string FromNickname;
        public string RoomId;
        public string MapName;
        /// <summary>Optional; ties the invite to a game team.</summary>
        public string TeamName;
    }

    /// <summary>
    /// Normalised presence values.
    /// </summary>
    public static class SocialFriendStatus
    {
        public const string Online = "online";
        public const string Offline = "offline";
        public const string InGame = "in-game";

        public const string Live = "live";

        /// <summary>
        /// Checks run in order, so live wins over inGame and inGame wins over the online flag. For
        /// example, online=false with inGame=true yields "in-game", not "offline".
        /// </summary>
        public static string FromOnlineFlag(bool online, bool inGame = false, bool live = false)
        {
            if (live)     return Live;
            if (inGame)   return InGame;
            if (!online)  return Offline;
            return Online;
        }
    }

    public static class SocialRoomInvitePayload
    {
        public const string TypeKey = "type";
        public const string TypeValue = "tankoff_room_invite";

        public static bool TryParse(string json, out SocialRoomInvite invite)
        {
            invite = null;
            if (string.IsNullOrWhiteSpace(json)) return false;
            // JObject.Parse throws on malformed JSON or a non-object root, and a cast throws if a
            // field holds a non-string object. The bare catch turns all of these into false.
            try
            {
                JObject o = JObject.Parse(json);
                // A missing "type" casts to null and fails the match. The comparison is ordinal,
                // so case must match exactly.
                if (!string.Equals((string)o[TypeKey], TypeValue, System.StringComparison.Ordinal)) return false;
                // Missing fields become empty strings, except the nickname, which falls back to
                // "Friend".
                invite = new SocialRoomInvite
                {
                    FromUserId = (string)o["from"] ?? "",
                    FromNickname = (string)o["fromName"] ?? "Friend",
                    RoomId = (string)o["roomId"] ?? "",
                    MapName = (string)o["mapName"] ?? "",
                    TeamName = (string)o["teamName"] ?? ""
                };
                // An invite with no room id is rejected, but invite is still left set to the
                // parsed object even when this returns false.
                return !string.IsNullOrEmpty(invite.RoomId);
            }
            catch { return false; }
        }

        /// <summary>
        /// Nulls become empty strings, except fromName, which becomes "Player". Output with an
        /// empty roomId fails TryParse.
        /// </summary>
        public static string Build(string fromUserId, string fromName, string roomId, string mapName, string teamName = "")
        {
            return JsonConvert.SerializeObject(new
            {
                type = TypeValue,
                from = fromUserId ?? "",
                fromName = fromName ?? "Player",
                roomId = roomId ?? "",
                mapName = mapName ?? "",
                teamName = teamName ?? ""
            });
        }
    }

    internal static class SocialOperationGuard
    {
        internal static bool IsCurrent(
            int capturedGeneration,
            object capturedSession,
            int currentGeneration,
            object currentSession)
        {
            // The generation must be equal and the session must be the very same object. An equal
            // but separate session object does not count.
            return capturedGeneration == currentGeneration
                && ReferenceEquals(capturedSession, currentSession);
        }

        internal static bool IsCurrent(
            int capturedGeneration,
            object capturedSession,
            object capturedSocket,
            int currentGeneration,
            object currentSession,
            object currentSocket)
        {
            // Adds the socket to the check, again compared by reference, so a reconnect with a new
            // socket makes the captured state stale.
            return IsCurrent(capturedGeneration, capturedSession, currentGeneration, currentSession)
                && ReferenceEquals(capturedSocket, currentSocket);
        }
    }
}
