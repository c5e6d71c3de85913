/*
 * Exercises the lobby end to end through a GameRun whose PHP, room and social servers run in
 * process. LobbyRun builds a player already in the lobby phase, then reads the page's state by key
 * and sends it commands, always under the one lobby session. The game advances only as frames are
 * stepped, so every wait goes through Frames.RunUntil or Until, each given a description of what
 * is awaited. HostRoom, Post and Player act as other players: HostRoom opens and labels a room on
 * the room server, Post calls the PHP scripts directly, and Player signs a second social client
 * in. Most tests end by reaching the Garage scene and checking the choices GameData holds for the
 * next step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Colyseus;
using Newtonsoft.Json.Linq;
using TankOff.Backend;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Zalritor;
using Zalritor.Net.Nakama;

namespace TankOff.Tests
{
    /// <summary>The lobby's page and commands (LobbyUIBridge on the Lobby scene's UI relay) in a lobby run.</summary>
    public static class LobbyRun
    {
        /// <summary>
        /// Session is the page session every helper here reads and commands; Password is shared by
        /// each account the helpers create, so a login command can use it without looking it up.
        /// </summary>
        public const string Session = "tankoff-lobby", Password = "secret1";

        /// <summary>The lobby setup the B tests share: a new player run in the lobby phase on the page, logged in as a guest,
        /// or with the account <paramref name="login"/> made earlier on the PHP server (nickname "Nick" + login).</summary>
        public static GameRun InLobby(string login = null, int xp = 0, Action<GameRun> before = null)
        {
            // The login goes to GameRun up front, and the matching account is added on the next
            // line, before Reach, so it already exists when the lobby comes up.
            var run = new GameRun(login);
            // The nickname is "Nick" plus the login, the same rule Player uses, so a login of bob
            // shows as "Nickbob" in the tests' toasts and friend entries.
            if (login != null) run.Php.Add(new PhpApiServer.Account { Login = login, Password = Password, Nickname = "Nick" + login, Xp = xp });
            // The hook runs after the account exists but before the lobby scene is reached, so
            // settings, prefs or server records it changes are in place from the lobby's first
            // frame; B10 relies on this to edit the account just made.
            before?.Invoke(run);
            run.Reach("Lobby", Session);
            // Guests skip the login command and keep the guest session, which B1 checks through
            // auth.isGuest.
            if (login != null) run.Send("login", new { username = login, password = Password });
            // Both paths end here, so the guest and the logged-in setups return the run at the
            // same point.
            run.Lobby();
            return run;
        }

        /// <summary>
        /// Until guards against both a missing token and a JSON null from this read before it calls
        /// its predicate.
        /// </summary>
        public static JToken At(this GameRun run, string key) => run.Page[Session, key];

        /// <summary>
        /// Commands go to the same session that At reads, so a command and the state it changes are
        /// always seen through one page.
        /// </summary>
        public static void Send(this GameRun run, string command, object payload = null) => run.Page.Command(Session, command, payload);

        /// <summary>Frames until the page's <paramref name="key"/> satisfies <paramref name="ok"/>.</summary>
        public static JToken Until(this GameRun run, string key, Func<JToken, bool> ok)
        {
            // The pattern match rejects a missing token and the type check rejects a key present
            // but null, so predicates can cast freely, e.g. (bool)v in B1 never meets null. The
            // key is read again on return, giving callers the state at the frame where the wait
            // ended.
            Frames.RunUntil(() => run.At(key) is JToken v && v.Type != JTokenType.Null && ok(v), "the page's " + key);
            return run.At(key);
        }

        /// <summary>Another player's room on the room server, with the lobby properties GameManager gives a room it creates.</summary>
        public static ColyseusRoom<NoState> HostRoom(this GameRun run, string map, int minLevel = 0, string nicknames = "Bob  [0],", params (string Key, object Value)[] more)
        {
            // Opens a fresh room as a separate client on the run's local room-server port; the
            // lobby sees it only as another player's room.
            var task = new ColyseusClient("http://127.0.0.1:" + run.Colyseus.Port).Create<NoState>("zalritor",
                new Dictionary<string, object> { ["maxClients"] = 8, ["game"] = "zalritor" });
            // Waiting by stepping frames keeps the game running while the server answers, and
            // Result is read only after the task has completed.
            Frames.RunUntil(() => task.IsCompleted, "the hosted room");
            // displayId is 4000 plus the minimum level, so an open room gets 4000 and a minLevel 5
            // room gets 4005; the net version is looked up per map, taking the level-gated variant
            // when minLevel is above zero.
            var props = new Dictionary<string, object>
            {
                ["levelName"] = map, ["displayId"] = 4000 + minLevel, ["minLevel"] = minLevel, ["maxLevel"] = -1, ["netVersion"] = GameData.s.getMapInfo(map).GetNetVersion(minLevel > 0),
                ["roomNicknames"] = nicknames, ["curGameState"] = 0,
            };
            // Extra pairs overwrite the defaults by key after they are built, so a test can
            // replace netVersion (B7) or add countdownToRace (B2) without a new parameter.
            foreach (var (key, value) in more) props[key] = value;
            // All properties go in one setRoomProps message under props; the room is returned
            // right after sending, so callers wait on the lobby's room list rather than on this
            // send.
            task.Result.Send("setRoomProps", new { props });
            return task.Result;
        }

        /// <summary>Posts to one of the PHP API's scripts as another client would; the body of the answer.</summary>
        public static string Post(this GameRun run, string script, params (string Key, string Value)[] fields)
        {
            // A client is made per call; ToDictionary throws on a repeated key, so each form field
            // name may appear only once.
            using var http = new System.Net.Http.HttpClient();
            // This blocks on Result instead of stepping frames; the body comes back as a raw
            // string, which the tests search or split rather than parse.
            return http.PostAsync(run.Php.Url + script, new System.Net.Http.FormUrlEncodedContent(fields.ToDictionary(f => f.Key, f => f.Value)))
                .Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Another player's social client, signed in with the social token a login of <paramref name="login"/> gets.</summary>
        public static NakamaSocialProvider Player(this GameRun run, string login)
        {
            // Each social player also gets a PHP account with the shared password and the "Nick" +
            // login nickname, and the social token issued for that pair is what signs the client
            // in.
            run.Php.Add(new PhpApiServer.Account { Login = login, Password = Password, Nickname = "Nick" + login });
            var p = new NakamaSocialProvider(new NakamaConfig { Port = run.Nakama.Port });
            p.BeginAuth(run.Accounts.IssueSocialToken(login, "Nick" + login).Token, "Nick" + login);
            // Sign-in counts as done once the friends snapshot has loaded, so the returned client
            // already has its session and friend list.
            Frames.RunUntil(() => p.FriendsSnapshot.Loaded, login + "'s sign-in");
            return p;
        }
    }

    /// <summary>B1–B12: the lobby's jobs from the start through the page (or the legacy canvas' buttons), against the servers in process.</summary>
    public class LobbyTests
    {
        [Fact]
        public void B1_TheLobbyFramesCarryThePlayerTheCreateFormTheChatAndTheFriends()
        {
            using GameRun run = LobbyRun.InLobby();
            // Waiting for social data first lets the friends and team checks below read the loaded
            // state.
            run.Until("lobby.social.loaded", v => (bool)v);
            // A guest still reports logged as true; the nickname is compared with phpLogin's form
            // field rather than a fixed string.
            Assert.Equal((phpLogin.formNickname, true, true), ((string)run.At("player.nickname"), (bool)run.At("player.logged"), (bool)run.At("auth.isGuest")));
            Assert.Equal(new[] { "Military Base", "Bayou", "Desert" }, run.At("createRoom.maps").Select(m => (string)m["name"]));
            // The rooms list is compared through ToString as an empty JSON array, since nobody
            // hosts a room yet.
            Assert.Equal(("Chat", "public", "[]"), ((string)run.At("lobby.tab"), (string)run.At("lobby.chatSurface"), run.At("lobby.rooms").ToString()));
            Assert.Equal("zalritor", (string)Assert.Single(run.At("lobby.friends"))["login"]);   // the pinned staff
            Assert.Equal((false, false), ((bool)run.At("ads.bannerSlot.enabled"), (bool)run.At("ads.offerReward.visible")));   // not the portal build
            // Before anything is renamed, the team carries the player's own nickname.
            Assert.Equal(phpLogin.formNickname, (string)run.At("lobby.team.name"));
        }

        [Fact]
        public void B2_TheRoomListShowsOthersRoomsAndJoiningOneLeadsThroughTheGarageIntoIt()
        {
            using GameRun run = LobbyRun.InLobby();
            // Three rooms cover the listing's cases: an open one, a level-gated one at minLevel 5,
            // and one carrying countdownToRace.
            ColyseusRoom<NoState> open = run.HostRoom("Military Base");
            run.HostRoom("Bayou", minLevel: 5);
            run.HostRoom("Desert", more: ("countdownToRace", 30));   // a race still counting down (an int, as GameManagerRace sets it)
            // Waiting for all three shows that the race still counting down is listed too.
            JToken rooms = run.Until("lobby.rooms", v => v.Count() == 3);
            JToken row = rooms.Single(r => (string)r["map"] == "Military Base");
            // The label is the displayId as text, 4000 + 0 here; the hosting client counts as one
            // player and the listing shows a maximum of 6.
            Assert.Equal((open.RoomId, "4000", 1, 6, false), ((string)row["id"], (string)row["label"], (int)row["players"], (int)row["maxPlayers"], (bool)row["locked"]));
            // The player list is built from roomNicknames: the default "Bob  [0]," gives one
            // entry, with the trailing comma dropped.
            Assert.Equal("Bob  [0]", (string)Assert.Single(row["playerList"])["nickname"]);
            JToken locked = rooms.Single(r => (string)r["map"] == "Bayou");
            // With minLevel 5 and a level 0 guest, the row is locked and its requirement reads "Lv
            // 5+".
            Assert.Equal((true, "Lv 5+"), ((bool)locked["locked"], (string)locked["levelReq"]));

            // The Log is scoped to this one refused join, so the last entry for the room id is
            // this command's outcome.
            using (var log = new Log())
            {
                run.Send("join-room", new { id = (string)locked["id"], map = "Bayou" });   // the level gate (IsJoinableRoom's) refuses it
                // The join is handled over later frames, so frames are stepped until a log line
                // for that room appears before it is checked.
                Frames.RunUntil(() => log.Last("join-room '" + locked["id"] + "'") != null, "the join handled");
                Assert.Contains("rejected", log.Last("join-room '" + locked["id"] + "'"));
            }
            // The refused join leaves the player in the Lobby scene.
            Assert.Equal("Lobby", SceneManager.GetActiveScene().name);
            run.Send("join-room", new { id = open.RoomId, map = "Desert" });   // a stale map: the listing's counts
            run.Reach("Garage", "tankoff-garage");
            // The chosen map is the room's Military Base, not the Desert the command named, and
            // the player does not host.
            Assert.Equal((open.RoomId, "Military Base", false), (GameData.s.chosenRoomName, GameData.s.choices.chosenMap.name, GameData.s.choices.isHost));
            // garage-go is sent straight to the Garage's session, since the LobbyRun helpers only
            // address the lobby one.
            run.Page.Command("tankoff-garage", "garage-go");
            // The network client enters the room only after leaving the Garage, and the room's
            // name is the id the hosting client got.
            Frames.RunUntil(() => PhotonNetwork.inRoom, "the room");
            Assert.Equal(open.RoomId, PhotonNetwork.room.Name);
        }
    
        [Fact]
        public void B2_CreateRoomTakesTheFormToTheGarageAsTheHost()
        {
            using GameRun run = LobbyRun.InLobby();
            run.Send("set-tab", new { tab = "Lobby" });   // the legacy room list keeps ticking under the page
            // mapIndex 1 is Bayou, the second of the three maps B1 lists.
            run.Send("set-room-map", new { mapIndex = 1 });
            run.Send("set-room-min-level", new { value = 3 });
            run.Send("set-room-max-level", new { value = 1 });   // never below the min
            run.Send("set-room-name", new { value = "Ours" });
            run.Send("set-room-private", new { enabled = true });
            // Waiting for the name, the last field sent, and then playing three more frames lets
            // every earlier form command settle; the max of 1 then reads back as 3, raised to the
            // min.
            run.Until("createRoom.roomName", v => (string)v == "Ours");
            GameRun.Play(3);
            Assert.Equal(("Bayou", 3, 3, true), ((string)run.At("createRoom.selectedMapName"), (int)run.At("createRoom.minLevel"),
                (int)run.At("createRoom.maxLevel"), (bool)run.At("createRoom.private")));
            // Creating carries the whole form to the Garage: name, map, privacy and minimum level,
            // with the player as host.
            run.Send("create-room", new { @private = true });
            run.Reach("Garage", "tankoff-garage");
            GameData.Choices c = GameData.s.choices;
            Assert.Equal(("Ours", "Bayou", true, true, 3), (GameData.s.chosenRoomName, c.chosenMap.name, c.isHost, c.chosePrivateRoom, c.chosenRoomMinLevel));
            // The map index is saved to LastLobbyMapIndex, the pref that quick join reads.
            Assert.Equal(1, PlayerPrefs.GetInt("LastLobbyMapIndex"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void B2_QuickJoinTakesARoomOnTheLastMapElseCreatesOneThere(bool roomsOpen)
        {
            using GameRun run = LobbyRun.InLobby(before: r => PlayerPrefs.SetInt("LastLobbyMapIndex", 1));
            string bayou = null;
            if (roomsOpen)
            {
                // A Military Base room is listed as well, so the join must choose by map rather
                // than take the first room.
                run.HostRoom("Military Base");
                bayou = run.HostRoom("Bayou").RoomId;
                run.Until("lobby.rooms", v => v.Count() == 2);
            }
            run.Send("quick-join");
            run.Reach("Garage", "tankoff-garage");
            // With rooms open the player joins Bayou's room as a guest; with none it hosts a new
            // Bayou room, hence isHost equals !roomsOpen.
            Assert.Equal(("Bayou", !roomsOpen), (GameData.s.choices.chosenMap.name, GameData.s.choices.isHost));
            if (roomsOpen) Assert.Equal(bayou, GameData.s.chosenRoomName);
        }

        [Fact]
        public void B2_TrainingIsOfferedOnAFirstSessionAndGoesStraightToTheMapAsTheHost()
        {
            using GameRun run = LobbyRun.InLobby();
            // An always-true predicate only waits for the key to be set; the value itself is then
            // asserted.
            Assert.True((bool)run.Until("lobby.offerTraining", v => true));
            run.Send("start-training");
            Frames.RunUntil(() => SceneManager.GetActiveScene().name == "Military Base", "the training map");
            // Training sets car 1 both in Game and in the CarChoiceNum pref, makes the player
            // host, and goes straight to the map without the Garage.
            Assert.Equal((1, 1, true), (Game.chosenCarNum, PlayerPrefs.GetInt("CarChoiceNum"), GameData.s.choices.isHost));
            // Starting training clears the onboarding flag, so the offer is not made again.
            Assert.False(Zalritor.Core.Keys.OnboardingState.ShouldOfferTraining);
        }
    
        [Fact]
        public void B3_TheLeadersAndNewsTabsFetchTheirListsWhenOpened()
        {
            using GameRun run = LobbyRun.InLobby(before: r =>
            {
                // This account is never logged in; it only fills the leaderboard with a known XP
                // and country.
                r.Php.Add(new PhpApiServer.Account { Login = "ace", Nickname = "Ace", Xp = 5000, CountryCode = "DE" });
                // News is one string; the page splits it on the newline into two lines.
                r.Php.Lobby.News = "Season 2\nNew map";
            });
            // The leaders list stays empty until its tab is opened.
            Assert.Empty(run.At("lobby.leaders"));
            run.Send("set-tab", new { tab = "Leaders" });
            JToken leaders = run.Until("lobby.leaders", v => v.Count() == 2);
            // The added account ranks first, its level from Game.calcLevel(5000) and its flag from
            // the country code.
            Assert.Equal(("Ace", "DE", Game.calcLevel(5000), 1), ((string)leaders[0]["nickname"], (string)leaders[0]["flag"], (int)leaders[0]["level"], (int)leaders[0]["rank"]));
            // The shown XP is the stored 5000 scaled by Game.xpCoef and cast to int, which drops
            // any fraction.
            Assert.Equal((int)(5000 * Game.xpCoef), (int)leaders[0]["xp"]);
            Assert.Equal(phpLogin.formNickname, (string)leaders[1]["nickname"]);

            run.Send("set-tab", new { tab = "News" });
            Assert.Equal(new[] { "Season 2", "New map" }, run.Until("lobby.newsLines", v => (string)v.FirstOrDefault()?["line"] == "Season 2").Select(l => (string)l["line"]));
            // With the PHP server disposed, reopening the News tab fetches again and fails, and
            // the page shows an apology text instead of the lines.
            run.Php.Dispose();
            run.Send("set-tab", new { tab = "News" });
            Assert.Contains("Cannot connect at this time.", (string)run.Until("lobby.news", v => ((string)v).Contains("(Sorry)")));
        }
    
        [Fact]
        public void B4_AModeratorChatsRepliesInAThreadDeletesBansAndSavesTheLobbyChrome()
        {
            using GameRun run = LobbyRun.InLobby("zalritor");
            run.Php.Add(new PhpApiServer.Account { Login = "bob", Nickname = "Bob" });
            // The other account's message is posted straight to chat.php, so the lobby receives it
            // as it would from another client.
            run.Post("chat.php", ("command", "send"), ("formLogin", "bob"), ("formNickname", "Bob"), ("msg", "hello"));
            run.Send("send-chat-message", new { text = "hi bob" });
            // Two messages: the posted one first, then the moderator's own, each flagged mine by
            // who sent it.
            JToken chat = run.Until("lobby.chat", v => v.Count() == 2);
            Assert.True((bool)run.At("lobby.isMod"));
            Assert.Equal(("Bob", false, "hi bob", true), ((string)chat[0]["nickname"], (bool)chat[0]["mine"], (string)chat[1]["message"], (bool)chat[1]["mine"]));
            // The other account's message id is kept for the thread, delete and ban steps.
            int bobs = (int)chat[0]["id"];

            run.Send("open-chat-thread", new { rootId = bobs });
            run.Until("lobby.threadView", v => (string)v == "open");
            run.Send("reply-chat-thread", new { text = "welcome" });
            Assert.Equal("welcome", (string)Assert.Single(run.Until("lobby.thread.replies", v => v.Any()))["message"]);
            // The reply also raises the root message's replyCount in the main chat to 1.
            run.Until("lobby.chat", v => (int)v[0]["replyCount"] == 1);

            // delete-msg takes the id as a string, although the chat reports it as a number.
            run.Send("delete-msg", new { id = bobs.ToString() });
            run.Send("ban-user", new { login = "bob" });
            // After the delete and the ban, only the moderator's own message is left.
            Assert.Equal("hi bob", (string)Assert.Single(run.Until("lobby.chat", v => v.Count() == 1))["message"]);
            // The ban is checked on the server's account record, since the page does not show it.
            Frames.RunUntil(() => run.Php.FindAccount("bob").ChatBanned, "bob's ban");

            // The settings are passed as a JSON string and stored on the server exactly as sent.
            run.Send("save-admin-ui-settings", new { json = "{\"banner\":\"Season 2\"}" });
            run.Until("lobby.social.toast", v => (string)v == "Lobby chrome saved for everyone.");
            Assert.Equal("{\"banner\":\"Season 2\"}", run.Php.Lobby.LobbyUiConfig);
        }

        [Fact]
        public void B4_APlayerBlocksAnotherButCannotDeleteTheirMessagesOrSaveTheChrome()
        {
            using GameRun run = LobbyRun.InLobby("amy");
            run.Php.Add(new PhpApiServer.Account { Login = "bob", Nickname = "Bob" });
            run.Post("chat.php", ("command", "send"), ("formLogin", "bob"), ("formNickname", "Bob"), ("msg", "hello"));
            run.Post("chat.php", ("command", "send"), ("formLogin", "cat"), ("formNickname", "Cat"), ("msg", "meow"));
            JToken chat = run.Until("lobby.chat", v => v.Count() == 2);
            // Deleting someone else's message as a regular player has no effect: the message is
            // still on the server at the end.
            run.Send("delete-msg", new { id = (string)chat[1]["id"] });
            run.Send("block-user", new { login = "bob" });
            // Blocking hides the blocked account's messages from the page, leaving only the other
            // one.
            Assert.Equal("Cat", (string)Assert.Single(run.Until("lobby.chat", v => v.Count() == 1))["nickname"]);
            // The block is saved both on the server's account and in phpLogin's local list.
            Frames.RunUntil(() => run.Php.FindAccount("amy").BlockedLogins.Contains("bob"), "amy's block on the server");
            Assert.Contains("bob", phpLogin.blockedLogins);

            run.Send("save-admin-ui-settings", new { json = "{}" });
            // A non-moderator gets a toast and the server config stays null.
            run.Until("lobby.social.toast", v => (string)v == "Admin save requires a moderator session.");
            Assert.Null(run.Php.Lobby.LobbyUiConfig);
            // Splitting the raw answer on "msg" gives one more piece than there are occurrences,
            // so two messages give three pieces and the count is 2.
            Assert.Equal(2, run.Post("chat.php", ("command", "get"), ("formLogin", "zed")).Split("\"msg\"").Length - 1);   // cat's message is still there
        }
    
        /// <summary>A lobby logged in as amy, with bob's social client signed in and amy's provider signed in too.</summary>
        private static GameRun AmyAndBob(out NakamaSocialProvider bob)
        {
            // The lobby logs in first, then the second player's client signs in; the wait that
            // follows is for the lobby's own provider, which signs in on its own.
            GameRun run = LobbyRun.InLobby("amy");
            bob = run.Player("bob");
            Frames.RunUntil(() => SocialProvider.Current.IsAuthenticated, "amy's social sign-in");
            return run;
        }

        private static void BeFriends(GameRun run, NakamaSocialProvider bob)
        {
            // Friendship needs both sides: the lobby sends its request, the other client adds
            // back, and only then does the friend show online in lobby.friends.
            run.Send("add-friend", new { userId = bob.Session.UserId, username = "Nickbob" });
            run.Until("lobby.social.toast", v => (string)v == "Friend request sent");
            // The other client adds back by the lobby player's user id; its callback is ignored
            // and the page state is awaited instead.
            bob.AddFriend(SocialProvider.Current.Session.UserId, null, _ => { });
            run.Until("lobby.friends", v => v.Any(f => (string)f["userId"] == bob.Session.UserId && !(bool)f["offline"]));
        }

        [Fact]
        public void B5_FriendsAreAddedSeenOnlineAndInTheirRoomAndRemovedButStaffStay()
        {
            using GameRun run = AmyAndBob(out NakamaSocialProvider bob);
            BeFriends(run, bob);
            // A friend's room presence appears in lobby.friendRooms with its room id and map.
            bob.SetRoomPresence("room-9", "Desert");
            JToken room = Assert.Single(run.Until("lobby.friendRooms", v => v.Any()));
            Assert.Equal((bob.Session.UserId, "room-9", "Desert"), ((string)room["userId"], (string)room["roomId"], (string)room["mapName"]));

            // Removing the pinned staff entry is refused with a toast; removing the real friend
            // leaves staff as the only entry.
            run.Send("remove-friend", new { userId = "zalritor", username = "zalritor" });
            run.Until("lobby.social.toast", v => (string)v == "Staff stay in every player's friends list.");
            run.Send("remove-friend", new { userId = bob.Session.UserId, username = "Nickbob" });
            Assert.Equal("zalritor", (string)Assert.Single(run.Until("lobby.friends", v => v.Count() == 1))["login"]);
        }
    
        [Fact]
        public void B6_StaffMailOpensTheMessagesThenFriendsMessageEachOther()
        {
            using GameRun run = AmyAndBob(out NakamaSocialProvider bob);
            run.Send("send-chat-message", new { text = "buy gold" });
            JToken mine = Assert.Single(run.Until("lobby.chat", v => v.Any()));
            // The staff login deletes the player's message through chat.php, which reaches the
            // player as moderator mail.
            run.Post("chat.php", ("command", "delete"), ("formLogin", "zalritor"), ("formNickname", "Zalritor"), ("msgId", (string)mine["id"]));
            JToken mail = Assert.Single(run.Until("lobby.social.directMessages", v => v.Any()));
            // The mail opens as a direct conversation under the modmail id, marked fromMod and
            // quoting the removed text.
            Assert.Equal(("modmail:zalritor", true, true), ((string)run.At("lobby.social.activeDirectFriendId"), (bool)run.At("lobby.dmActive"), (bool)mail["fromMod"]));
            Assert.Equal("A moderator removed your message: \"buy gold\"", (string)mail["text"]);
            // The mail id comes from SuperChat's lobbyMail; once marked read, the server stops
            // returning it, seen as no fromLogin in a chat get.
            run.Send("mark-lobby-mail-read", new { ids = SuperChat.s.lobbyMail.Single().Id });
            Frames.RunUntil(() => !run.Post("chat.php", ("command", "get"), ("formLogin", "amy")).Contains("fromLogin"), "the mail read on the server");

            BeFriends(run, bob);
            run.Send("open-direct-message", new { userId = bob.Session.UserId });
            run.Until("lobby.chatSurface", v => (string)v == "dm");
            run.Send("send-direct-message", new { text = "hey bob" });   // amy joins the DM channel: bob's answers reach her
            run.Until("lobby.social.directMessages", v => v.Any(m => (string)m["text"] == "hey bob" && (bool)m["mine"]));
            // The friend's reply raises a toast with its nickname and becomes the second entry,
            // not marked mine.
            bob.SendDirectMessage(SocialProvider.Current.Session.UserId, "yo amy", _ => { });
            run.Until("lobby.social.toast", v => (string)v == "Message from Nickbob");
            Assert.Equal(("yo amy", false), ((string)run.At("lobby.social.directMessages")[1]["text"], (bool)run.At("lobby.social.directMessages")[1]["mine"]));
            // Closing the conversation returns the chat surface to public.
            run.Send("close-direct-message");
            run.Until("lobby.chatSurface", v => (string)v == "public");
        }
    
        [Fact]
        public void B7_AFriendsInviteIsDeclinedOrAcceptedIntoTheirPrivateRoom()
        {
            using GameRun run = AmyAndBob(out NakamaSocialProvider bob);
            BeFriends(run, bob);
            string amy = SocialProvider.Current.Session.UserId;
            run.Send("invite-friend-to-room", new { userId = bob.Session.UserId });   // the lobby is in no room
            run.Until("lobby.social.toast", v => (string)v == "Join a room first to invite friends.");
            run.Send("send-direct-message", new { userId = bob.Session.UserId, text = "invite me" });   // amy joins their DM channel
            run.Until("lobby.social.directMessages", v => v.Any());
            // The friend's received messages are collected so the decline can be seen on its side.
            var bobGot = new List<ChatMessage>();
            bob.DirectMessageReceived += bobGot.Add;
            string room = run.HostRoom("Bayou", more: ("netVersion", 999999)).RoomId;   // a private room: not listed

            // The first invite names room-1, which nothing hosts; it is only shown and then
            // dismissed.
            bob.InviteFriendToRoom(amy, "room-1", "Desert", _ => { }, "Bobs");
            JToken invite = run.Until("lobby.pendingInvite", v => (string)v["roomId"] == "room-1");
            Assert.Equal(("Nickbob", "Desert", "Bobs", true), ((string)invite["from"], (string)invite["mapName"], (string)invite["teamName"], (bool)run.At("lobby.hasInvite")));
            run.Send("dismiss-room-invite");
            // Dismissing sends the friend the __TO_TEAM_DECLINE__ marker as a direct message.
            Frames.RunUntil(() => bobGot.Any(m => m.Text == "__TO_TEAM_DECLINE__"), "amy's decline at bob's");

            bob.InviteFriendToRoom(amy, room, "Bayou", _ => { }, "Bobs");
            run.Until("lobby.pendingInvite", v => (string)v["roomId"] == room);
            // Accepting needs the room in the network room list first, so the test waits for it
            // before accepting.
            Frames.RunUntil(() => PhotonNetwork.GetRoomList().Any(r => r.Name == room), "the room in amy's room list");
            run.Send("accept-room-invite");
            run.Reach("Garage", "tankoff-garage");
            Assert.Equal((room, "Bayou"), (GameData.s.chosenRoomName, GameData.s.choices.chosenMap.name));
        }
    
        [Fact]
        public void B8_ThePartyTracksItsFriendsLosesADeclinerAndFollowsAFriendIntoTheirRoom()
        {
            using GameRun run = AmyAndBob(out NakamaSocialProvider bob);
            BeFriends(run, bob);
            string b = bob.Session.UserId;
            // Adding one's own user id is refused with a toast.
            run.Send("add-team-friend", new { userId = SocialProvider.Current.Session.UserId, nickname = "me" });
            run.Until("lobby.social.toast", v => (string)v == "You cannot add yourself.");
            run.Send("add-team-friend", new { userId = b, nickname = "Nickbob" });
            // The padded name loses its leading spaces and is cut to 24 characters, giving "The
            // Quite Long Name Of O".
            run.Send("rename-team", new { name = "  The Quite Long Name Of Our Team " });
            // The friend starts with presence lobby; once it sets a room presence the member shows
            // room.
            Assert.Equal("lobby", (string)Assert.Single(run.Until("lobby.team.members", v => v.Any()))["presence"]);
            Assert.Equal("The Quite Long Name Of O", (string)run.Until("lobby.team.name", v => ((string)v).StartsWith("The")));
            string room = run.HostRoom("Desert").RoomId;
            bob.SetRoomPresence(room, "Desert");
            run.Until("lobby.team.members", v => (string)v[0]["presence"] == "room");

            run.Send("send-direct-message", new { userId = b, text = "join us" });   // amy joins their DM channel
            run.Until("lobby.social.directMessages", v => v.Any());
            // The decline marker from the friend removes it from the team and raises a toast.
            bob.SendDirectMessage(SocialProvider.Current.Session.UserId, "__TO_TEAM_DECLINE__", _ => { });
            run.Until("lobby.social.toast", v => (string)v == "Nickbob declined the team invite");
            Assert.Empty(run.Until("lobby.team.members", v => !v.Any()));
            // Removing by actor id needs a room, and the lobby is in none.
            run.Send("remove-team-member", new { actorId = 2 });
            run.Until("lobby.social.toast", v => (string)v == "Join a room first.");

            Frames.RunUntil(() => PhotonNetwork.GetRoomList().Any(r => r.Name == room), "bob's room in amy's room list");
            // Joining the friend's team follows its room presence into that room through the
            // Garage, and the team name is kept in the LobbyTeamName pref.
            run.Send("join-friend-team", new { userId = b });
            run.Reach("Garage", "tankoff-garage");
            Assert.Equal((room, "Desert", "The Quite Long Name Of O"), (GameData.s.chosenRoomName, GameData.s.choices.chosenMap.name, PlayerPrefs.GetString("LobbyTeamName")));
        }
    
        [Fact]
        public void B9_AnAccountsAvatarAndBannerAreUploadedAndComeBackAtItsNextLogin()
        {
            using GameRun run = LobbyRun.InLobby("amy");
            // The bytes are sent base64-encoded and must come back unchanged from the avatar URL.
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            run.Send("upload-player-avatar", new { filename = "me.png", contentType = "image/png", base64 = Convert.ToBase64String(png) });
            Assert.StartsWith("data:image/png;base64,", (string)run.Until("player.avatarUrl", v => ((string)v).Length > 0));
            run.Until("lobby.social.toast", v => (string)v == "Avatar updated.");
            string avatar = (string)run.At("player.avatarUrl");
            using (var http = new System.Net.Http.HttpClient()) Assert.Equal(png, http.GetByteArrayAsync(avatar).Result);
            run.Send("upload-player-banner", new { filename = "wide.png", contentType = "image/png", base64 = Convert.ToBase64String(png) });
            run.Until("lobby.social.toast", v => ((string)v).StartsWith("Banner updated."));

            // Logging out returns the phase to login and clears the avatar; logging back in
            // restores the same URL from the server.
            run.Send("logout");
            run.Until("phase", v => (string)v == "login");
            Assert.Equal("", (string)run.At("player.avatarUrl"));
            run.Send("login", new { username = "amy", password = LobbyRun.Password });
            Assert.Equal(avatar, (string)run.Until("player.avatarUrl", v => ((string)v).Length > 0));
            Assert.True((bool)run.Until("player.bannerUnderReview", v => (bool)v));   // the owner sees the banner under review
            // The banner is served by profileMedia.php rather than as a data URL.
            Assert.Contains("profileMedia.php?action=file", (string)run.At("player.bannerUrl"));
        }

        [Fact]
        public void B9_TheLinkCommandsOpenOnlyAllowedPagesAndQuitEndsThePlayer()
        {
            using GameRun run = LobbyRun.InLobby();
            // A guest cannot upload; the toast asks for a registered account.
            run.Send("upload-player-avatar", new { filename = "me.png", contentType = "image/png", base64 = "iVBORw==" });
            run.Until("lobby.social.toast", v => (string)v == "Sign in with a registered account to upload a photo.");
            run.Send("oauth-discord");
            // Of the three link commands, only the OAuth sign-in and the profile page open a URL;
            // the arbitrary open-url is dropped, so OpenedUrls has two entries.
            run.Send("open-url", new { url = "https://evil.example/brarivia.us" });
            run.Send("open-profile", new { nickname = "Bob" });
            run.Until("lobby.social.toast", v => (string)v == "Profile: Bob");
            Assert.Equal(new[] { "https://brarivia.us/?auth=discord", "https://brarivia.us/profile" }, UnityEngine.StandIn.Engine.OpenedUrls);
            // quit-game asks the engine to quit, which QuitRequested records.
            run.Send("quit-game");
            Frames.RunUntil(() => UnityEngine.StandIn.Engine.QuitRequested, "the quit");
        }
    
        [Fact]
        public void B10_OnThePortalALongAbsenceOffersXpForAnAdWhichPaysOnlyWhenWatched()
        {
            using GameRun run = LobbyRun.InLobby("amy", before: r =>
            {
                // The portal publisher and a last login five hours ago are set before the lobby
                // loads, the conditions this test gives the XP offer.
                GameData.s.settings.targetPublisher = Publisher.CrazyGames;
                r.Php.FindAccount("amy").LastLogin = DateTimeOffset.UtcNow.AddHours(-5);
            });
            Assert.True((bool)run.Until("ads.bannerSlot.enabled", v => true));
            Assert.Equal("EARN 5,000 XP", (string)run.Until("ads.offerReward.label", v => ((string)v).Length > 0));
            Assert.True((bool)run.At("ads.offerReward.visible"));
            bool adFailed = false;
            // The failure is seen only through the log, so a handler watches for the error line
            // and is removed once it appears.
            Application.LogCallback onLog = (text, stack, type) => adFailed |= text.StartsWith("RewardAd error: unfilled");
            Application.logMessageReceived += onLog;
            run.Send("offer-reward-confirm");
            Frames.RunUntil(() => adFailed, "the unfilled ad's error");   // no ad network here: it fails at once
            Application.logMessageReceived -= onLog;
            // Two more frames give any reward time to reach the server before the XP is checked.
            GameRun.Play(2);
            Assert.Equal(0, run.Php.FindAccount("amy").Xp);   // no reward for an ad that did not play to its end
            Assert.True((bool)run.At("ads.offerReward.visible"));
            // Filling the next ad lets open-offer-reward play it, and only finishing it pays the
            // 5,000 XP and hides the offer.
            CrazyGames.StandIn.CrazyPortal.FillNextAd();
            run.Send("open-offer-reward");
            Frames.RunUntil(() => CrazyGames.StandIn.CrazyPortal.AdPlaying, "the ad");
            CrazyGames.StandIn.CrazyPortal.FinishAd();
            Frames.RunUntil(() => run.Php.FindAccount("amy").Xp == 5000, "the reward saved");
            Assert.False((bool)run.Until("ads.offerReward.visible", v => !(bool)v));
            // player.xp picks up the saved reward.
            Assert.Equal(5000, (int)run.Until("player.xp", v => (int)v > 0));
            Assert.Equal("levelUp", Engine.OneShots.Last().name);   // level 0 to 1: the chime
        }
    
        [Fact]
        public void B11_ThePagesActionsPlayTheirCuesAndTheMusicFollowsTheRoomsAndTheLevel()
        {
            using GameRun run = LobbyRun.InLobby("amy", xp: 62500);   // level 5
            // The mixer comes from the scene's LobbyMusicDirector so its parameters can be read
            // through Engine.
            UnityEngine.Audio.AudioMixer music = UnityEngine.Object.FindObjectOfType<Zalritor.UI.LobbyMusicDirector>().mixer;
            // Exact float comparisons: valence 0.1 at level 5, and arousal 0.2 once two rooms are
            // hosted.
            Frames.RunUntil(() => Engine.MixerParameter(music, "valence") == 0.1f, "the music's valence at level 5");
            run.Send("set-tab", new { tab = "Leaders" });
            run.Send("send-chat-message", new { text = "hi" });
            run.HostRoom("Desert");
            run.HostRoom("Bayou");
            Frames.RunUntil(() => Engine.MixerParameter(music, "arousal") == 0.2f, "the music's arousal at two rooms");
            // Hosting rooms plays no cue, so the list holds only the page actions in the order
            // they were sent.
            Assert.Equal(new[] { "login", "tabChange", "chatSend" }, Engine.OneShots.Select(c => c.name));   // no level-up chime for logging in
        }

        [Fact]
        public void B12_TheLoginPanelSwitchesModesAndLogsInWithItsFieldsOnReturn()
        {
            // The run is built by hand rather than with InLobby, so the login panel is reached
            // before any login.
            using var run = new GameRun("amy");
            run.Php.Add(new PhpApiServer.Account { Login = "amy", Password = LobbyRun.Password, Nickname = "Amy" });
            run.Reach("Lobby", LobbyRun.Session);
            run.Until("auth.formText", v => ((string)v).StartsWith("Welcome"));   // connected, the saved login in its field
            LoginPanel panel = LoginPanel.s;
            Assert.Equal("amy", panel.inputLogin.text);
            // Register switches the panels and phpLogin's guiMode to newAccount; cancel switches
            // both back, and the page's form flags follow each time.
            panel.btnRegister.onClick.Invoke();
            Assert.Equal((true, false, "newAccount"), (panel.panelNewAccount.activeSelf, panel.panelLogin.activeSelf, phpLogin.s.guiMode));
            run.Until("auth.showNewAccountForm", v => (bool)v);
            panel.btnCancelNewAccount.onClick.Invoke();
            Assert.Equal((false, true, "login"), (panel.panelNewAccount.activeSelf, panel.panelLogin.activeSelf, phpLogin.s.guiMode));
            run.Until("auth.showLoginForm", v => (bool)v);

            // The password field reaches phpLogin's form only over frames, so the test waits for
            // it before submitting.
            panel.inputPass.text = LobbyRun.Password;
            Frames.RunUntil(() => phpLogin.formPassword == LobbyRun.Password, "the fields read into the form");
            // Return is held for one frame and then released, which submits the form.
            InputState.SetKey(KeyCode.Return, true);
            Engine.Frame();
            InputState.SetKey(KeyCode.Return, false);
            // run.Lobby() waits for the login to finish before the page's player is read.
            run.Lobby();
            Assert.Equal(("amy", "Amy"), ((string)run.At("player.login"), (string)run.At("player.nickname")));
        }

        [Fact]
        public void B12_TheLegacyLobbyShowsThePlayerAndLeadersListsRoomsAndJoinsByItsButtons()
        {
            using GameRun run = LobbyRun.InLobby();
            LegacyLobbyView view = LegacyLobbyView.Current;
            // The legacy canvas is driven through its buttons; the guest shows level 0.
            Assert.Equal((phpLogin.formNickname, "Level: 0", true), (view.tNickname.text, view.tLevel.text, view.panel_PlayerInfo.activeSelf));
            view.bLeaders.onClick.Invoke();
            // A single row is expected: the player is the only leader on this server.
            Frames.RunUntil(() => view.leaderBtnsParentTF.childCount == 1, "the leaders' rows");
            Assert.Equal(phpLogin.formNickname, view.leaderBtnsParentTF.GetChild(0).Find("Text_Name").GetComponent<Text>().text);
            Assert.True(view.panel_leaders.activeSelf);

            string room = run.HostRoom("Bayou").RoomId;
            view.bLobby.onClick.Invoke();
            // Rows are found by their Text_Room label: a hosted room with min level 0 is labelled
            // 4000, and the create button has its own row.
            Transform Row(string label) => view.roomBtnsParentTF.Cast<Transform>().FirstOrDefault(t => t.Find("Text_Room").GetComponent<Text>().text == label);
            Frames.RunUntil(() => Row("4000") != null && Row("[ CREATE NEW ]") != null, "the room and create buttons");
            // Players read as count over maximum, 1 / 6.
            Assert.Equal(("1 / 6", "Bayou"), (Row("4000").Find("Text_Players").GetComponent<Text>().text, Row("4000").Find("Text_Map").GetComponent<Text>().text));
            Row("4000").GetComponent<Button>().onClick.Invoke();
            run.Reach("Garage", "tankoff-garage");
            Assert.Equal((room, "Bayou", false), (GameData.s.chosenRoomName, GameData.s.choices.chosenMap.name, GameData.s.choices.isHost));
        }

        [Fact]
        public void B12_TheCreatePanelClampsItsLevelFieldsAndCreatesOnTheChosenMap()
        {
            using GameRun run = LobbyRun.InLobby("amy", xp: 10000);   // level 2
            LegacyLobbyView view = LegacyLobbyView.Current;
            view.bLobby.onClick.Invoke();
            Transform create = null;
            // The create button is a row in the room list, found by its label.
            Frames.RunUntil(() => (create = view.roomBtnsParentTF.Cast<Transform>().FirstOrDefault(t => t.Find("Text_Room").GetComponent<Text>().text == "[ CREATE NEW ]")) != null, "the create button");
            create.GetComponent<Button>().onClick.Invoke();
            Assert.True(view.panel_createRoom.activeSelf);
            foreach (var (name, typed, kept) in new[] { ("InputField_MinLevel", "7", "2"), ("InputField_MaxLevel", "1", "2") })   // min at most the own level, max at least the min
            {
                InputField field = view.panel_createRoom.transform.Find(name).GetComponent<InputField>();
                field.text = typed;
                // Activating and then deactivating the field ends the edit, which is when the
                // clamp runs: a typed 7 becomes 2, the player's level, and a max of 1 becomes 2,
                // the min.
                field.ActivateInputField();
                field.DeactivateInputField();
                Frames.RunUntil(() => field.text == kept, name + " clamped");
            }
            Assert.Equal((2, 2), ((int)run.Until("createRoom.minLevel", v => (int)v == 2), (int)run.Until("createRoom.maxLevel", v => (int)v == 2)));
            // createRoom(2) picks the third map, Desert.
            view.createRoom(2);   // the panel's map buttons
            run.Reach("Garage", "tankoff-garage");
            Assert.Equal(("Desert", true, 2, 2), (GameData.s.choices.chosenMap.name, GameData.s.choices.isHost, GameData.s.choices.chosenRoomMinLevel, GameData.s.choices.chosenRoomMaxLevel));
        }

        [Fact]
        public void B12_TheMuteButtonMutesAndUnmutesAndRemembersIt()
        {
            // No login is needed, since the mute button is already on the lobby scene.
            using var run = new GameRun();
            run.Reach("Lobby", LobbyRun.Session);
            Button mute = GameObject.Find("MuteBtn").GetComponent<Button>();
            // The first click mutes: listener volume 0, the pref stored as -1 and the SoundOff
            // sprite; the second click sets 1 in both and shows SoundOn.
            mute.onClick.Invoke();
            Assert.Equal((0f, -1f, "SoundOff"), (AudioListener.volume, PlayerPrefs.GetFloat(AudioToggle.prefKey_AudioVol), mute.image.sprite.name));
            mute.onClick.Invoke();
            Assert.Equal((1f, 1f, "SoundOn"), (AudioListener.volume, PlayerPrefs.GetFloat(AudioToggle.prefKey_AudioVol), mute.image.sprite.name));
        }
    }
}
