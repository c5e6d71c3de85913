namespace Zalritor.QA
{
    using System;

    /// <summary>
    /// Deterministic selector for "join the room list" target lookups.
    /// <para>
    /// The QA bridge user needs a stable, caller-controllable join target: a player who
    /// runs several tabs in the same lobby must each be able to auto-join without
    /// scrambling the occupants of any specific room. This helper picks a room from
    /// an enumerable list of metadata rows with a documented deterministic order
    /// (player count desc, then room id ascending) and skips the room the local client
    /// is already in.
    /// </para>
    /// </summary>
    public static class RoomListSelector
    {
        /// <summary>
        /// Minimum metadata the bridge needs from a room entry. Mirrors what
        /// <c>RoomInfo</c> exposes on the Photon master client side without binding
        /// the selector to <c>UnityEngine</c>/Photon types.
        /// </summary>
        public struct Candidate
        {
            public string roomId;
            public string mapName;
            public int minLevel;
            public int maxLevel;
            public int playerCount;
        }

        /// <summary>
        /// Select the room the QA bridge should join when called from the room list.
        /// Returns <c>false</c> with a stable <paramref name="reason"/> string when
        /// no joinable room exists.
        /// </summary>
        /// <param name="rooms">Visible room candidates (caller already filtered).</param>
        /// <param name="excludeRoomId">Room id to skip (the player's current room).</param>
        public static bool TrySelect(
            System.Collections.Generic.IReadOnlyList<Candidate> rooms,
            string excludeRoomId,
            out Candidate chosen,
            out string reason)
        {
            chosen = default(Candidate);
            if (rooms == null || rooms.Count == 0)
            {
                reason = "no-rooms";
                return false;
            }

            bool hasChosen = false;
            foreach (Candidate room in rooms)
            {
                if (string.IsNullOrEmpty(room.roomId)) continue;
                if (!string.IsNullOrEmpty(excludeRoomId) &&
                    string.Equals(room.roomId, excludeRoomId, StringComparison.Ordinal))
                {
                    continue;
                }
                // Never spectator-only rooms (0 players — Photon still lists them); joining sits players in limbo.
                if (room.playerCount <= 0) continue;
                if (string.IsNullOrWhiteSpace(room.mapName)) continue;
                if (!hasChosen ||
                    room.playerCount > chosen.playerCount ||
                    (room.playerCount == chosen.playerCount &&
                     string.CompareOrdinal(room.roomId, chosen.roomId) < 0))
                {
                    chosen = room;
                    hasChosen = true;
                }
            }

            if (!hasChosen)
            {
                chosen = default(Candidate);
                reason = "no-joinable-room";
                return false;
            }

            reason = null;
            return true;
        }

        /// <summary>
        /// Pick a join target for Quick Join: the first populated room with map metadata,
        /// or the first such room on <paramref name="preferredMapName"/> when one exists.
        /// A total 0-player/no-map outage still fails so QA callers can detect
        /// master-server desync.
        /// </summary>
        public static bool TrySelectQuickJoin(
            System.Collections.Generic.IReadOnlyList<Candidate> rooms,
            string preferredMapName,
            out Candidate chosen,
            out string reason)
        {
            chosen = default(Candidate);
            if (rooms == null || rooms.Count == 0)
            {
                reason = "no-rooms";
                return false;
            }

            bool hasChosen = false;
            foreach (Candidate room in rooms)
            {
                if (string.IsNullOrWhiteSpace(room.roomId)) continue;
                if (room.playerCount <= 0) continue;
                if (string.IsNullOrWhiteSpace(room.mapName)) continue;
                if (!hasChosen)
                {
                    chosen = room;
                    hasChosen = true;
                }
                if (!string.IsNullOrEmpty(preferredMapName) &&
                    string.Equals(room.mapName, preferredMapName, StringComparison.Ordinal))
                {
                    chosen = room;
                    reason = null;
                    return true;
                }
            }

            if (hasChosen)
            {
                reason = null;
                return true;
            }

            chosen = default(Candidate);
            reason = "no-joinable-room";
            return false;
        }
    }
}
