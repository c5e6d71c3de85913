/*
 * Unit tests that call the lobby and garage rule helpers directly, with no scene, server or frame
 * loop, and compare their rows, JSON strings, flags and error codes against fixed expectations.
 * Each fact builds small inputs inline and traces them through one helper family: garage tank
 * rows, leaderboard parsing, friend and occupant rows, the invite queue, room selection, join and
 * overlay gates, combat stats and rank titles, room-mate counting, map resolution and the
 * WebSocket frame codec. The only shared state touched is the current culture, which one fact
 * switches to invariant and puts back in a finally block.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Zalritor.Net.Nakama;
using Zalritor.QA;
using Xunit;

namespace TankOff.Tests
{
    /// <summary>Q1: the rules 004's row builders, gates and selectors decide for the lobby and garage bridges.</summary>
    public class QaRuleTests
    {
        [Fact]
        public void GarageLocksPickTheirMessageByPriorityAndTheZalritorPersonaUnlocksAll()
        {
            // Six tanks, one per lock case; the fourth entry is the sentinel, which must win over
            // any level or rank check.
            int[] levels = { 0, 10, 25, GarageTankRows.ComingSoonSentinel, 20, 15 };
            int[] ranks = { 0, 0, 3, 0, 0, 0 };
            var rows = GarageTankRows.Build(6, levels, ranks, 20, 5, 12, "bob", 1, true);

            // Row 2 needs level 25 and a rank, yet shows the rank message, so the rank lock
            // outranks the level lock; row 4 shows the full-version message instead of its level,
            // so the demo lock outranks the level lock too.
            Assert.Equal(new[] { "", "", "Locked Until Rank 3", "Coming Soon!", "Requires Full Version", "Locked Until Level 15" },
                rows.Select(r => r.LockMessage));
            // LockMessage and Locked move together here: each empty message is an unlocked row.
            Assert.Equal(new[] { false, false, true, true, true, true }, rows.Select(r => r.Locked));
            // The selection follows the index argument 1, not the first unlocked row.
            Assert.True(rows[1].Selected);
            Assert.True(rows[4].DemoLocked);            // the demo cap is inclusive
            Assert.False(rows[5].DemoLocked);

            // No rank at all locks every rank-gated tank; a full build has no demo lock.
            var unranked = GarageTankRows.Build(3, new[] { 0, 0, 20 }, new[] { 0, 3, 0 }, 20, 0, 30, "bob", -1, false);
            Assert.Equal(new[] { false, true, false }, unranked.Select(r => r.Locked));

            // Same tanks and ranks with the persona login and zero values still unlock every row,
            // even the coming-soon sentinel.
            var persona = GarageTankRows.Build(6, levels, ranks, 20, 0, 0, "zalritor", 0, true);
            Assert.All(persona, r => Assert.False(r.Locked || r.LockedRank || r.DemoLocked || r.ComingSoon));
            // The JSON keys are camel-cased from the row properties.
            Assert.Contains("\"lockMessage\":\"Coming Soon!\"", GarageTankRows.ToJsonArray(rows));
        }

        [Fact]
        public void LeaderRowsSkipMalformedLinesRankAcceptedOnesAndStopAt199()
        {
            // Only Alice and Dan survive: a line with no comma, a non-numeric xp, an empty line
            // and a line with only two fields are all dropped.
            var rows = LobbyLeaderRows.Parse(new[] { "Alice,400,us", "bad", "Bob,x,de", "", "Carl,100", "Dan,1000000,gb" }, 1.5f, 2f);

            Assert.Equal(new[] { "Alice", "Dan" }, rows.Select(r => r.Nickname));
            // Ranks follow accepted-line order, not xp: Dan has more xp than Alice yet ranks
            // second.
            Assert.Equal(new[] { 1, 2 }, rows.Select(r => r.Rank));
            // Shown xp is the raw value scaled by the first factor: 400 × 1.5 = 600.
            Assert.Equal(600, rows[0].Xp);
            Assert.Equal(10, rows[0].Level);           // floor(sqrt(400) / 2), from the raw xp
            Assert.Equal("1,500,000", rows[1].XpText);
            // Dan: 1000000 × 1.5 gives the text 1,500,000, while the level uses the raw xp,
            // sqrt(1000000) / 2 = 500.
            Assert.Equal(500, rows[1].Level);

            // 250 valid lines in, 199 rows out, and the first row is still p0, so input order is
            // kept up to the cap.
            var many = LobbyLeaderRows.Parse(Enumerable.Range(0, 250).Select(i => "p" + i + "," + i + ",us"), 1f, 1f);
            Assert.Equal(199, many.Count);
            Assert.Equal("0", many[0].XpText);
            // A quote in a nickname comes out backslash-escaped in the JSON.
            Assert.Contains("\"nickname\":\"a\\\"b\"", LobbyLeaderRows.ToJsonArray(LobbyLeaderRows.Parse(new[] { "a\"b,1,us" }, 1f, 1f)));
        }

        [Fact]
        public void FriendRowsAlwaysCarryPinnedStaffFirstExceptForStaffThemselves()
        {
            // The staff login already present as a live friend row, listed after another friend.
            var existing = new List<LobbyFriendRows.Row>
            {
                new LobbyFriendRows.Row { UserId = "u2", Nickname = "Ann", Status = "online" },
                new LobbyFriendRows.Row { UserId = "u1", Nickname = "zalritor", Status = "in-game" },
            };
            var merged = LobbyFriendRows.MergePinnedStaff(existing, "ann");
            // The existing staff row moves to the front rather than being duplicated.
            Assert.Equal(new[] { "u1", "u2" }, merged.Select(r => r.UserId));
            Assert.True(merged[0].Pinned);
            Assert.Equal("zalritor", merged[0].Login);
            Assert.Equal("admin", merged[0].Role);
            Assert.Equal("in-game", merged[0].Status);   // the live row is kept, not replaced

            // With no friend list at all, a synthetic offline staff row is the only entry.
            var absent = LobbyFriendRows.MergePinnedStaff(null, "ann");
            Assert.Single(absent);
            Assert.Equal("Zalritor", absent[0].Nickname);
            Assert.True(absent[0].Offline);
            // A viewer whose login matches the staff login, here with different case, gets no
            // pinned row.
            Assert.Empty(LobbyFriendRows.MergePinnedStaff(null, "Zalritor"));

            string json = LobbyFriendRows.ToJsonArray(new List<LobbyFriendRows.Row> { absent[0], new LobbyFriendRows.Row { Role = "mod" }, new LobbyFriendRows.Row() });
            // Field order of the serialized row is fixed, and the pinned synthetic row carries the
            // staff status text.
            Assert.Contains("\"userId\":\"zalritor\",\"nickname\":\"Zalritor\",\"status\":\"staff\",\"offline\":true,\"login\":\"zalritor\",\"pinned\":true,\"role\":\"admin\",\"isStaff\":true", json);
            // A mod role also marks a row as staff, not only admin.
            Assert.Contains("\"role\":\"mod\",\"isStaff\":true", json);
            // An empty row falls back to the nickname Player and the status offline, while its
            // offline flag stays false.
            Assert.EndsWith("{\"userId\":\"\",\"nickname\":\"Player\",\"status\":\"offline\",\"offline\":false,\"login\":\"\",\"pinned\":false,\"role\":\"\",\"isStaff\":false}]", json);
            Assert.Equal("[]", LobbyFriendRows.ToJsonArray(null));
            // The empty-list message is chosen by the provider key; an unknown key gets the
            // sign-in message.
            Assert.Equal("Staff are always in your friends list.", LobbyFriendRows.DefaultEmptyMessage("php"));
            Assert.Equal("No friends online yet.", LobbyFriendRows.DefaultEmptyMessage("nakama"));
            Assert.Equal("Sign in to see friends.", LobbyFriendRows.DefaultEmptyMessage("noop"));
        }

        [Fact]
        public void OccupantRowsFillDefaultsAndEscapeNames()
        {
            string json = LobbyOccupantRows.ToJsonArray(new[]
            {
                new LobbyOccupantRows.Row { UserId = "Eve", Nickname = "Eve \"E\"", RoomId = "r1", Location = "Desert", Full = true, IsFriend = true },
                new LobbyOccupantRows.Row { InLobby = true, NoRoom = true },
            });
            // Unset strings become empty, and the second row's unset location comes out as Lobby.
            Assert.Equal("[{\"userId\":\"Eve\",\"nickname\":\"Eve \\\"E\\\"\",\"login\":\"\",\"location\":\"Desert\",\"roomId\":\"r1\",\"inLobby\":false,\"full\":true,\"noRoom\":false,\"isFriend\":true}," +
                         "{\"userId\":\"\",\"nickname\":\"Player\",\"login\":\"\",\"location\":\"Lobby\",\"roomId\":\"\",\"inLobby\":true,\"full\":false,\"noRoom\":true,\"isFriend\":false}]", json);
            Assert.Equal("[]", LobbyOccupantRows.ToJsonArray(null));
        }

        private static SocialRoomInvite Invite(string room, string from) => new SocialRoomInvite { RoomId = room, FromUserId = from };

        [Fact]
        public void InviteQueueDropsDuplicatesAndRoomlessInvitesAndEvictsTheOldestAtItsCap()
        {
            // Capacity 2: once two invites are pending, the next accepted one evicts the oldest
            // and hands it back through the out parameter.
            var q = new LobbyInviteQueue(2);
            Assert.True(q.Enqueue(Invite("r1", "a"), out var dropped));
            Assert.False(q.Enqueue(Invite("R1", "A"), out _));        // same room and sender, any case
            Assert.False(q.Enqueue(Invite("", "a"), out _));
            Assert.False(q.Enqueue(null, out _));
            // Duplicate detection compares room and sender together, so a second sender for r1 is
            // accepted and fills the queue.
            Assert.True(q.Enqueue(Invite("r1", "b"), out _));          // another sender for the same room
            // Queue is full with r1/a and r1/b, so r1/a, the oldest, is evicted.
            Assert.True(q.Enqueue(Invite("r2", "a"), out dropped));
            Assert.Equal("r1", dropped.RoomId);
            Assert.Equal("a", dropped.FromUserId);
            Assert.Equal(2, q.Count);
            Assert.Equal("b", q.Dequeue().FromUserId);
            Assert.Equal("r2", q.Peek().RoomId);
            // Duplicates are checked only against pending invites, so r1/a is new again after its
            // eviction.
            Assert.True(q.Enqueue(Invite("r1", "a"), out _));          // no longer pending: accepted again
            q.Clear();
            Assert.False(q.HasPending);
            // Dequeue on an empty queue returns null rather than throwing.
            Assert.Null(q.Dequeue());
        }

        private static RoomListSelector.Candidate Room(string id, string map, int players) =>
            new RoomListSelector.Candidate { roomId = id, mapName = map, playerCount = players };

        [Fact]
        public void RoomSelectionPrefersFullerRoomsThenLowerIdsAndQuickJoinPrefersTheMap()
        {
            // Room d has no players and room e only a blank map name; neither is ever chosen,
            // though e has the most players.
            var rooms = new[] { Room("b", "Desert", 3), Room("a", "Snow", 3), Room("c", "City", 5), Room("d", "City", 0), Room("e", " ", 9) };

            // c wins with 5 players, since e with 9 is skipped for its blank map.
            Assert.True(RoomListSelector.TrySelect(rooms, null, out var chosen, out _));
            Assert.Equal("c", chosen.roomId);
            // Passing c excludes it, leaving a and b tied at 3 players.
            Assert.True(RoomListSelector.TrySelect(rooms, "c", out chosen, out _));
            Assert.Equal("a", chosen.roomId);                         // tie on players: ordinal id order
            // A list whose only room is empty yields no-joinable-room, while an empty list yields
            // no-rooms.
            Assert.False(RoomListSelector.TrySelect(new[] { Room("d", "City", 0) }, null, out _, out string reason));
            Assert.Equal("no-joinable-room", reason);
            Assert.False(RoomListSelector.TrySelect(new RoomListSelector.Candidate[0], null, out _, out reason));
            Assert.Equal("no-rooms", reason);

            // Quick join takes a room on the named map first; with no map match it falls back as
            // below.
            Assert.True(RoomListSelector.TrySelectQuickJoin(rooms, "Snow", out chosen, out _));
            Assert.Equal("a", chosen.roomId);
            Assert.True(RoomListSelector.TrySelectQuickJoin(rooms, "Moon", out chosen, out _));
            Assert.Equal("b", chosen.roomId);                         // the first populated room, not the fullest
            Assert.False(RoomListSelector.TrySelectQuickJoin(null, "Snow", out _, out reason));
            Assert.Equal("no-rooms", reason);
            // A room with an empty map name stays unjoinable even with players in it.
            Assert.False(RoomListSelector.TrySelectQuickJoin(new[] { Room("e", "", 4) }, null, out _, out reason));
            Assert.Equal("no-joinable-room", reason);
        }

        [Fact]
        public void LevelGateBlocksOnlyPlayersBelowTheRoomMinimum()
        {
            // Blocked only when strictly below the minimum: equal passes, and a zero minimum
            // blocks nobody at zero.
            Assert.True(JoinGate.IsBlockedByLevel(4, 5));
            Assert.False(JoinGate.IsBlockedByLevel(5, 5));
            Assert.False(JoinGate.IsBlockedByLevel(0, 0));
        }

        [Fact]
        public void AuthAndAdGatesShowOnlyInTheLobbyPhases()
        {
            // The error phrase is recognized inside surrounding text, not only as the whole
            // message.
            Assert.True(CrazyAuthOverlayState.IsJwtErrorFormText("Error: CRAZYGAMES SIGN-IN EXPIRED, retry"));
            Assert.False(CrazyAuthOverlayState.IsJwtErrorFormText("Wrong password"));
            // Username quotes are escaped, and a null username serializes as an empty string.
            Assert.Equal("{\"linked\":true,\"username\":\"K\\\"o\",\"tokenPresent\":false}", CrazyAuthOverlayState.BuildAuthCrazyJson(true, "K\"o", false));
            Assert.Equal("{\"linked\":false,\"username\":\"\",\"tokenPresent\":true}", CrazyAuthOverlayState.BuildAuthCrazyJson(false, null, true));

            // The banner slot needs both a lobby-side phase (login or lobby) and the flag; the
            // game phase never enables it.
            Assert.True(CrazyAuthOverlayState.ShouldEnableBannerSlot("login", true));
            Assert.True(CrazyAuthOverlayState.ShouldEnableBannerSlot("lobby", true));
            Assert.False(CrazyAuthOverlayState.ShouldEnableBannerSlot("lobby", false));
            Assert.False(CrazyAuthOverlayState.ShouldEnableBannerSlot("game", true));

            // The reward offer appears only when all three flags are true; any single false hides
            // it.
            Assert.True(CrazyAuthOverlayState.ShouldShowOfferReward(true, true, true));
            Assert.False(CrazyAuthOverlayState.ShouldShowOfferReward(false, true, true));
            Assert.False(CrazyAuthOverlayState.ShouldShowOfferReward(true, false, true));
            Assert.False(CrazyAuthOverlayState.ShouldShowOfferReward(true, true, false));
        }

        [Fact]
        public void KillDeathRatioAndRankTitlesFollowTheirLadders()
        {
            var culture = CultureInfo.CurrentCulture;
            // Invariant culture keeps the decimal point a dot in the formatted ratios; the finally
            // restores the caller's culture even if an assert fails.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // No kills and no deaths, or negative counts, give no ratio at all.
                Assert.Null(LobbyCombatStats.FormatKd(0, 0));
                Assert.Null(LobbyCombatStats.FormatKd(-3, -1));
                // Zero deaths yields the kill count itself, 3 gives 3.00, rather than a division
                // by zero.
                Assert.Equal("3.00", LobbyCombatStats.FormatKd(3, 0));
                Assert.Equal("2.50", LobbyCombatStats.FormatKd(5, 2));
                Assert.Equal("0.00", LobbyCombatStats.FormatKd(0, 4));
            }
            finally { CultureInfo.CurrentCulture = culture; }
            // Stats exist once any of the counts, including the optional third, is nonzero.
            Assert.False(LobbyCombatStats.HasStats(0, 0));
            Assert.True(LobbyCombatStats.HasStats(0, 1));
            Assert.True(LobbyCombatStats.HasStats(0, 0, 1));

            // Boundary samples: below 5 (negatives too) is Recruit, 5 Private, 29 Sergeant, 30
            // Staff Sergeant, 119 Colonel, 120 and beyond General.
            Assert.Equal(new[] { "Recruit", "Recruit", "Private", "Sergeant", "Staff Sergeant", "Colonel", "General", "General" },
                new[] { -1, 4, 5, 29, 30, 119, 120, 500 }.Select(PlayerRankTitles.ForLevel));
        }

        [Fact]
        public void RoomMatesCountDistinctFriendsIgnoringCaseAndSpaces()
        {
            // The friend set trims and ignores case; the row with no nickname adds no entry.
            var friends = LobbyRoomMates.BuildFriendSet(new[]
            {
                new LobbyFriendRows.Row { Nickname = " Ann " }, new LobbyFriendRows.Row { Nickname = "Bob" }, new LobbyFriendRows.Row(),
            });
            // Counts 2: ann and Ann count once, BOB matches after trimming, Zed is not a friend
            // and the trailing empty item is ignored.
            Assert.Equal(2, LobbyRoomMates.CountFromCsv("ann, BOB ,Ann,Zed,", friends));
            Assert.Equal(0, LobbyRoomMates.CountFromCsv("Ann", LobbyRoomMates.BuildFriendSet(null)));
            Assert.Equal(0, LobbyRoomMates.CountFromCsv(null, friends));
        }

        [Fact]
        public void MapResolutionNamesEachErrorAndListsTheBuildEnabledChoices()
        {
            var catalog = new[]
            {
                new MapSelectionResolver.MapEntry("Desert", true), new MapSelectionResolver.MapEntry("Snow", false), new MapSelectionResolver.MapEntry("City", true),
            };
            // Index -1 means no index, so the name decides, matched case-insensitively: city
            // resolves to index 2.
            var byName = MapSelectionResolver.Resolve(catalog, -1, "city");
            Assert.True(byName.ok);
            Assert.Equal(2, byName.mapIndex);
            Assert.Equal("City", byName.mapName);
            Assert.Equal("Desert", MapSelectionResolver.Resolve(catalog, 0, "City").mapName);   // the index wins

            // Each failure names its own error: neither target given, an index past the three
            // entries, an unknown name, and a known but disabled map.
            foreach (var (index, name, error) in new[] { (-1, (string)null, "no-target"), (3, null, "index-out-of-range"), (-1, "Moon", "unknown-map-name"), (-1, "snow", "map-not-build-enabled") })
            {
                var r = MapSelectionResolver.Resolve(catalog, index, name);
                Assert.False(r.ok);
                Assert.Equal(error, r.error);
                Assert.Equal(-1, r.mapIndex);
                // Valid choices list only build-enabled maps, in catalog order, and come back with
                // every error.
                Assert.Equal(new[] { "Desert", "City" }, r.validChoices);
            }
        }

        [Fact]
        public void WebSocketHandshakeAnswersTheKeyAndFramesDecodeOnlyWhenComplete()
        {
            // RFC 6455 §1.3 and §5.7 examples.
            string request = "GET /chat HTTP/1.1\r\nHost: 127.0.0.1\r\nsec-websocket-key:  dGhlIHNhbXBsZSBub25jZQ== \r\nUpgrade: websocket\r\n\r\n";
            // The header name is matched regardless of case and the surrounding spaces are trimmed
            // from its value.
            string key = WsFrameCodec.ExtractWebSocketKey(request);
            Assert.Equal("dGhlIHNhbXBsZSBub25jZQ==", key);
            // A present but empty key header counts as no key.
            Assert.Null(WsFrameCodec.ExtractWebSocketKey("GET / HTTP/1.1\r\nSec-WebSocket-Key: \r\n\r\n"));
            string response = WsFrameCodec.BuildHandshakeResponse(key);
            Assert.StartsWith("HTTP/1.1 101 Switching Protocols\r\n", response);
            Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n", response);
            Assert.EndsWith("\r\n\r\n", response);

            // A masked client frame: 2 header bytes, 4 mask bytes and 5 payload bytes, 11 in all.
            byte[] hello = { 0x81, 0x85, 0x37, 0xfa, 0x21, 0x3d, 0x7f, 0x9f, 0x4d, 0x51, 0x58 };
            byte[] two = hello.Concat(WsFrameCodec.EncodeCloseFrame()).ToArray();
            // Two frames back to back: the decoder reads only the first and reports its 11 bytes
            // as used.
            Assert.True(WsFrameCodec.TryDecodeFrame(two, two.Length, out var op, out byte[] payload, out int used));
            Assert.Equal(WsFrameCodec.WsOpcode.Text, op);
            Assert.Equal("Hello", Encoding.UTF8.GetString(payload));
            Assert.Equal(hello.Length, used);
            // Skipping the used bytes lets the next call read the close frame.
            Assert.True(WsFrameCodec.TryDecodeFrame(two.Skip(used).ToArray(), two.Length - used, out op, out _, out _));
            Assert.Equal(WsFrameCodec.WsOpcode.Close, op);
            // Every truncated prefix, from 0 to 10 bytes, must fail rather than return a partial
            // frame.
            for (int n = 0; n < hello.Length; n++)
                Assert.False(WsFrameCodec.TryDecodeFrame(hello, n, out _, out _, out _));

            // A 300-byte server frame takes the 16-bit length form and decodes back.
            string text = new string('x', 300);
            byte[] frame = WsFrameCodec.EncodeTextFrame(text);
            // Length 126 signals a 16-bit length, and 1 × 256 + 44 = 300; the server frame is
            // unmasked, so 4 header bytes plus 300 give 304 used.
            Assert.Equal(new byte[] { 0x81, 126, 1, 44 }, frame.Take(4));
            Assert.True(WsFrameCodec.TryDecodeFrame(frame, frame.Length, out _, out payload, out used));
            Assert.Equal(text, Encoding.UTF8.GetString(payload));
            Assert.Equal(304, used);
            // A pong carries the ping payload back unmasked: FIN with the pong opcode, then length
            // 2.
            Assert.Equal(new byte[] { 0x8A, 2, 1, 2 }, WsFrameCodec.EncodePongFrame(new byte[] { 1, 2 }));
        }
    }
}
