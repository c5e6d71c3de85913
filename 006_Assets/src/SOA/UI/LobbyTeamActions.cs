using System;
using System.Collections.Generic;
using Zalritor.Net.Nakama;

namespace Zalritor.UI
{
    /// <summary>
    /// The lobby team's rules: joining the room a friend advertises, the leader (master client) asking a
    /// member to leave (event 198), and a member honouring that request only when it comes from the leader.
    /// </summary>
    public static class LobbyTeamActions
    {
        /// <summary>Joins the room <paramref name="userId"/> advertises through the social provider.</summary>
        public static bool TryJoinAdvertisedTeam(ISocialProvider social, string userId,
            Action<string, string> joinRoom, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(userId))
            {
                error = "Choose a friend to join.";
                return false;
            }
            if (social == null || !social.TryGetFriendRoom(userId, out SocialRoomPresence presence)
                || presence == null || string.IsNullOrEmpty(presence.RoomId))
            {
                error = "That friend is not in a room right now.";
                return false;
            }
            joinRoom(presence.RoomId, presence.MapName ?? "");
            return true;
        }

        /// <summary>The leader asks <paramref name="targetActorId"/> to leave: raises the removal for that actor.</summary>
        public static bool TryRequestRemoval(bool inRoom, bool isMaster, int localActorId, int targetActorId,
            List<int> actorIds, Action<int> raise, out string error)
        {
            error = null;
            if (!inRoom)
                error = "Join a room first.";
            else if (!isMaster)
                error = "Only the team leader can remove members.";
            else if (targetActorId == localActorId)
                error = "You cannot remove yourself.";
            else if (actorIds == null || !actorIds.Contains(targetActorId))
                error = "That player is not in the room.";
            if (error != null) return false;
            raise(targetActorId);
            return true;
        }

        /// <summary>Leaves the room when the removal names this player and comes from the leader.</summary>
        public static bool TryHonorRemoval(int senderActorId, int localActorId, int targetActorId, int masterActorId,
            Action leave)
        {
            if (targetActorId != localActorId || senderActorId != masterActorId || senderActorId == localActorId)
                return false;
            leave();
            return true;
        }
    }
}
