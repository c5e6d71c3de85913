/*
 * Plays matches from the start screen through lobby, garage and battle with GameRun, and uses
 * SecondPlayer as a scripted second client on the same Colyseus room server. The tests check
 * Photon room properties, Game, HUD and results objects, the web page's state keys and the logs.
 * Most steps wait on Frames.RunUntil with a condition, a description and, in some calls, a third
 * argument that widens the wait. Round settings on GameData are changed before ToBattle so the
 * round uses them, and the overlay test sets an environment variable and clears it around its own
 * run.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Zalritor;

namespace TankOff.Tests
{
    /// <summary>M1–M3, M10, M11, M14, M16, M22: the match from the start — rooms, teams, spawns, clock, results, leaving.</summary>
    public class MatchTests
    {
        [Fact]
        public void M1_JoiningARoomFromTheLobbyGivesTheWeakerTeamAndTheMastersClock()
        {
            using var run = new GameRun();
            // The second client hosts a red room on Military Base with 300 s on its clock.
            var hana = SecondPlayer.Host(run.Colyseus.Port, "Hana", "red", new Vector3(0, 1, -130), "Military Base", 300);
            run.Reach("Lobby", "tankoff-lobby");
            run.Lobby();
            // The test waits until the lobby page lists exactly that one room before it joins.
            Frames.RunUntil(() => run.Page["tankoff-lobby", "lobby.rooms"] is JArray rooms && rooms.Count == 1, "Hana's room in the list");
            run.Page.Command("tankoff-lobby", "join-room", new { id = hana.Client.Room.RoomId, map = "Military Base" });
            run.Reach("Garage", "tankoff-garage");
            // ToBattle(null) leaves the team to the game, which is expected to put the player on
            // the weaker side.
            run.ToBattle(null);

            // The player joined the room rather than creating it, so it is not the master client.
            Assert.Equal((hana.Client.Room.RoomId, false), (PhotonNetwork.room.Name, PhotonNetwork.isMasterClient));
            Assert.Equal("blue", Game.s.client.teamName);   // the weaker team: Hana plays red
            Assert.Contains(Game.s.otherPlayers, p => p.nickname == "Hana" && p.isEnemy);
            Assert.True(Vector3.Distance(Game.s.client.curEntity.tf.position, Base.blue.spawnTF.position) < 1);   // at the blue base
            // The local clock starts at 290 to 300 s, which is the host's 300 less the time spent
            // joining.
            Assert.InRange(Game.s.curTimeLeft, 290, 300);
            hana.SetRoomProps(new { curTimeLeft = 200.0 });   // the master's clock
            // The master's 200 s is shown on the HUD as minutes and seconds, 3:20.
            Frames.RunUntil(() => CanvasGame.s.txtClock.text == "3:20", "the master's clock on the HUD");
        }

        [Fact]
        public void M1_ARoomThatNeverStartsOrCannotBeCreatedSendsThePlayerBackToTheLobby()
        {
            using var run = new GameRun();
            var hana = SecondPlayer.Host(run.Colyseus.Port, "Hana", "red", new Vector3(0, 1, -130), "Military Base", 300);
            hana.SetRoomProps(new { curGameState = (int)GameState.None });   // its host never picked a team
            run.Reach("Lobby", "tankoff-lobby");
            run.Lobby();
            Frames.RunUntil(() => run.Page["tankoff-lobby", "lobby.rooms"] is JArray rooms && rooms.Count == 1, "Hana's room in the list");
            run.Page.Command("tankoff-lobby", "join-room", new { id = hana.Client.Room.RoomId, map = "Military Base" });
            run.Reach("Garage", "tankoff-garage");
            using var log = new Log();
            // The game time at "go" is stored so the test can require that more than 8 s passed
            // before the wait gave up.
            float go = Time.time;
            run.Page.Command("tankoff-garage", "garage-go");
            Frames.RunUntil(() => log.Count("curGameState stayed None after 8s") > 0, "the wait for the room's state given up");
            Assert.True(Time.time - go > 8);
            run.Reach("Lobby", "tankoff-lobby");

            run.Colyseus.Dispose();   // the room server goes away
            // With the server gone, the map still loads; after more than 20 s the HUD reports the
            // failure and the player lands in the lobby.
            run.Page.Command("tankoff-lobby", "create-room", new { mapIndex = 0 });
            run.Reach("Garage", "tankoff-garage");
            go = Time.time;
            run.Page.Command("tankoff-garage", "garage-go");
            Frames.RunUntil(() => SceneManager.GetActiveScene().name == "Military Base", "the map");
            Frames.RunUntil(() => CanvasGame.s.tInfoCenter.text == "Unable to connect", "the connect timeout", 60);
            Assert.True(Time.time - go > 20);
            run.Reach("Lobby", "tankoff-lobby");
        }

        [Fact]
        public void M10_WithoutTheOverlayTheRoundEndsOnTheResultsScreenThenTheNextRoundStarts()
        {
            Environment.SetEnvironmentVariable("UWB_DESKTOP_UI_DISABLE", "1");   // the player launched with the overlay off
            // The finally block clears the variable even when an assert fails, so the overlay
            // setting does not carry over to later runs.
            try
            {
                using var run = new GameRun();
                run.GuestToGarage();
                // A 4 s round and 3 s between rounds keep the test short; both are set before
                // ToBattle so they apply to this round.
                GameData.s.settings.totalTimePerRound = 4;
                GameData.s.settings.waitBetweenRounds = 3;
                run.ToBattle("blue");
                Frames.RunUntil(() => ResultsScreen.s != null && ResultsScreen.s.gameObject.activeSelf, "the round's end", 30);
                ResultsScreen board = ResultsScreen.s;
                Assert.Equal(GameState.Results, Game.s.gameState);
                // With no kills on either side the round is a draw, and the last row shows the
                // client's name with zero kills, deaths and XP.
                Assert.Equal("It's a Draw!", board.msgTxt.text);
                Assert.EndsWith("1.  " + Game.s.client.nickname + "   0   0   0   +0", board.rowsTxt.text);   // the humans only
                Frames.RunUntil(() => board.countdownTxt.text.StartsWith("Next Round In: "), "the countdown");

                // In the next round the room again stores the full 4 s as curTimeLeft, while the
                // local clock already reads between 3 and 4.
                Frames.RunUntil(() => Game.s.gameState == GameState.Battle, "the next round", 30);
                Assert.False(board.gameObject.activeSelf);
                Assert.InRange(Game.s.curTimeLeft, 3, 4);
                Assert.Equal(4.0, (double)PhotonNetwork.room.CustomProperties["curTimeLeft"], 0);
            }
            finally { Environment.SetEnvironmentVariable("UWB_DESKTOP_UI_DISABLE", null); }
        }

        [Fact]
        public void M10_TheTeamWithMoreKillsWinsTheRoundTheRoomKeepsTheScoreAndTheWinnersXpCountsDouble()
        {
            using var run = new GameRun();
            run.GuestToGarage();
            // A 5 s round lets the results appear soon after the kill.
            GameData.s.settings.totalTimePerRound = 5;
            run.ToBattle("red");
            Player me = Game.s.client;
            var bob = SecondPlayer.Join(run.Colyseus.Port, "Bob", "blue", new Vector3(0, 1, 130));
            Frames.RunUntil(() => Game.s.getOtherHumanPlayers().Length == 1, "Bob in the match");
            run.Reach("Military Base", "tankoff-game");

            // Bob's shell kills us: our game announces the kill, the master (us) keeps the score in the room
            bob.Rpc("RPCdoDamage", "Others", bob.ViewId, me.photonID, -150f, new { x = 0f, y = 0f, z = 0f }, (int)PlayerEntity.InjuryCause.Projectile);
            bob.Client.Send("setPlayerProps", new { actorId = bob.ActorId, props = new { killsWon = "1", xpEarned = "40" } });   // his game counts its kill
            // The kill counts once the client has one death and blue has one team kill.
            Frames.RunUntil(() => me.deathsDone == 1 && Game.s.teamBlueKills == 1, "the kill");
            // The master writes blueKills into the room properties, and the second client's
            // roomState messages show it.
            Frames.RunUntil(() => bob.Client.All("roomState").Any(m => (int?)m["props"]?["blueKills"] == 1), "the score in the room");

            Frames.RunUntil(() => (string)run.Page["tankoff-game", "results.headline"] == "Blue Team Wins!", "the results on the page", 30);
            Assert.Equal(("blue", "results"), (Game.s.winningTeam, (string)run.Page["tankoff-game", "phase"]));
            var rows = (JArray)run.Page["tankoff-game", "results.rows"];
            // Rows are sorted by XP earned: the killer's 40 is shown as +80 because his team won,
            // and the client shows 1 death and +0.
            Assert.Equal(new[] { "Bob", me.nickname }, rows.Select(r => (string)r["name"]));   // by XP earned
            Assert.Equal(("1", "+80", "blue"), ((string)rows[0]["kills"], (string)rows[0]["xpEarned"], (string)rows[0]["teamName"]));
            Assert.Equal(("1", "+0"), ((string)rows[1]["deaths"], (string)rows[1]["xpEarned"]));
        }

        [Fact]
        public void M2_WithNoRoomServerTrainingPlaysOfflineWithBots()
        {
            using var run = new GameRun();
            run.Php.ColyseusEndpoint = "";   // the version gate names no room server: the network stays offline
            run.Reach("Lobby", "tankoff-lobby");
            run.Lobby();
            run.Page.Command("tankoff-lobby", "start-training");
            Frames.RunUntil(() => SceneManager.GetActiveScene().name == "Military Base", "the map");
            // The offline battle must start within the given wait, with the client on red and 5
            // bots.
            Frames.RunUntil(() => Game.s.hasClient && Game.s.gameState == GameState.Battle, "the offline battle", 5);
            Assert.True(Game.netOff && Game.isSinglePlayer && !PhotonNetwork.inRoom);
            Assert.Equal("red", Game.s.client.teamName);   // GameManager.singlePlayerTeam
            Assert.Equal(5, BotManager.s.bots.Count);

            // the client fires (no RPC offline), and the match goes on past the room's connect timeout
            WeaponLauncher launcher = Game.s.client.curEntity.gun.weaponLauncher;
            // Holding the left button until the ammo count drops shows a shot fired locally.
            InputState.SetMouseButton(0, true);
            Frames.RunUntil(() => launcher.cAmmo < launcher.AmmoMax, "a shot");
            InputState.SetMouseButton(0, false);
            // 21 s of play runs past the connect timeout, which the M1 test saw exceed 20 s, and
            // the game must still be in the battle on the map.
            GameRun.Play(21);
            Assert.Equal(("Military Base", GameState.Battle), (SceneManager.GetActiveScene().name, Game.s.gameState));

            // a bot's turbo lasts only while it is asked for
            mgCar bot = BotManager.s.bots[0].drivingCar;
            // Turning boost off in the bot's brain leaves the tank's own switch as the only source
            // of turbo, so the test sees turbo start when the switch is forced on and end within
            // 0.5 s after it is turned off.
            bot.botBrain.enableBoost = false;
            mgTank tank = bot.GetComponent<mgTank>();
            tank.botTurboAlwaysOn = true;
            Frames.RunUntil(() => bot.turboActive, "a bot's turbo");
            tank.botTurboAlwaysOn = false;
            GameRun.Play(0.5);
            Assert.False(bot.turboActive);
        }

        [Fact]
        public void M3_TwoPlayersInOneRoomSeeEachOtherSpawnMoveAndLeave()
        {
            using var run = new GameRun();
            run.GuestToGarage();
            run.ToBattle("red");
            Player me = Game.s.client;

            // The second client joins on blue and spawns at (0, 1, 130), where its tank is
            // expected within 1 unit.
            var bob = SecondPlayer.Join(run.Colyseus.Port, "Bob", "blue", new Vector3(0, 1, 130));
            Frames.RunUntil(() => Game.s.otherPlayers.Any(p => p.nickname == "Bob"), "Bob in the match");
            Player bobHere = Game.s.otherPlayers.Single(p => p.nickname == "Bob");
            // The joined player is on blue, an enemy, and not the local client.
            Assert.Equal(("blue", true, false), (bobHere.teamName, bobHere.isEnemy, bobHere.isClient));
            Assert.True(Vector3.Distance(new Vector3(0, 1, 130), bobHere.curEntity.tf.position) < 1);
            // The second client received our spawn as a "Player" prefab carrying our view id.
            Assert.Contains(bob.Spawns, s => (int)s["viewId"] == me.photonID && (string)s["prefabName"] == "Player");
            Assert.Contains("Bob  [0]", (string)PhotonNetwork.room.CustomProperties["roomNicknames"]);   // the master's roster for the lobby

            // Bob drives: his tank moves here; ours streams to him
            bob.Stream(new Vector3(10, 1, 120), new Vector3(5, 0, 0), 1);
            // The stream sets position (10, 1, 120), velocity (5, 0, 0) and throttle 1, and the
            // copy here follows it.
            Frames.RunUntil(() => bobHere.curEntity.tf.position.x > 0 && bobHere.drivingCar.throttle == 1, "Bob's tank moving here");
            // Our own tank's stream reaches the second client within 1 unit of our actual
            // position.
            Frames.RunUntil(() => bob.StreamOf(me.photonID) is object[] s && ((Vector3)s[0] - me.curEntity.tf.position).magnitude < 1, "our tank streamed to Bob");

            // Bob leaves: his player and tank go
            bob.Leave();
            Frames.RunUntil(() => !Game.s.otherPlayers.Contains(bobHere), "Bob's player cleaned up");
            // Assert.False on the old player reference passes once Unity has destroyed the object,
            // because a destroyed object converts to false.
            Assert.False(bobHere);
            Assert.DoesNotContain("Bob", (string)PhotonNetwork.room.CustomProperties["roomNicknames"]);
            // The test plays one more second after the leave.
            GameRun.Play(1);
        }

        /// <summary>Esc, then a button of the pause menu.</summary>
        private static void PauseMenu(Func<PauseMenuPanel, Button> button)
        {
            // Esc is down for a single frame only, so the menu opens once instead of toggling
            // every frame.
            InputState.SetKey(KeyCode.Escape, true);
            Engine.Frame();
            InputState.SetKey(KeyCode.Escape, false);
            // The test fails right here if Esc did not open the menu, before any button is
            // pressed.
            Assert.True(PauseMenuPanel.s.isVisible);
            button(PauseMenuPanel.s).onClick.Invoke();
        }

        [Fact]
        public void M11_SwitchTeamTakesTheHostBackToTheTeamChoiceInANewRoom()
        {
            using var run = new GameRun();
            run.GuestToGarage();
            run.Page.Command("tankoff-garage", "garage-go");
            // With "go" and no ToBattle, the BotManager's presence marks that the map has loaded.
            Frames.RunUntil(() => BotManager.s != null, "the map");
            BotManager.s.totalBots = 0;   // their kills would move the score
            MatchSteps.ChooseTeam("red");
            // The room name is stored so the switch can be recognised by a room with a different
            // name.
            string firstRoom = PhotonNetwork.room.Name;
            Button switchTeam = PauseMenuPanel.s.btnSwitchTeam;
            Assert.False(switchTeam.IsInteractable());   // even teams: no weaker one to switch to
            // One red kill makes the client's team lead, which leaves blue as the weaker team to
            // switch to.
            Game.s.addTeamKill(TeamName.Red);   // the client's team leads
            Frames.Press(KeyCode.Escape);   // the menu's buttons, hidden until now
            Assert.Equal((true, "Switch Team"), (switchTeam.IsInteractable(), switchTeam.GetComponentInChildren<Text>().text));
            TypedInput.Listen(new System.IO.StringReader("press btnSwitchTeam"));   // the user's click
            // Switching team leaves this room and joins another, so the wait is for a room with a
            // new name.
            Frames.RunUntil(() => PhotonNetwork.inRoom && PhotonNetwork.room.Name != firstRoom, "the map again");
            MatchSteps.ChooseTeam("blue");
            Assert.Equal(("Military Base", "blue"), (SceneManager.GetActiveScene().name, Game.s.client.teamName));
        }

        [Fact]
        public void M11_InactivityLostFocusAndAKickEachSendThePlayerToTheLobby()
        {
            using var run = new GameRun();
            run.GuestToGarage();
            run.ToBattle("red");
            // Each check ends in the lobby, repeats the lobby step and requires that the player is
            // out of the room, with `why` naming the failed case.
            void BackInTheLobby(string why)
            {
                run.Reach("Lobby", "tankoff-lobby");
                run.Lobby();
                Assert.False(PhotonNetwork.inRoom, why);
            }

            // 180 s without a key: 10 s of countdown, then out
            Game.s.client.timeOfLastActivity = Time.time - 181;
            // A last activity 181 s ago is past the 180 s limit, so the logout countdown starts.
            Frames.RunUntil(() => CanvasGame.s.tXPmsg.text.StartsWith("[INACTIVE] You will be logged out in:"), "the logout countdown");
            BackInTheLobby("idle");

            // the window loses the focus for 120 s
            run.Page.Command("tankoff-lobby", "create-room", new { mapIndex = 0 });
            run.Reach("Garage", "tankoff-garage");
            run.ToBattle("red");
            // Frame(1) is used as one-second steps here: after 119 s without focus the player is
            // still in the room, and the next frames take it to the lobby at 120 s.
            Engine.SetApplicationFocus(false);
            for (int s = 0; s < 119; s++) Engine.Frame(1);
            Assert.True(PhotonNetwork.inRoom);
            BackInTheLobby("unfocused");
            Engine.SetApplicationFocus(true);

            // the master kicks a player idle for 190 s; a player who is not the master cannot kick us
            run.Page.Command("tankoff-lobby", "create-room", new { mapIndex = 0 });
            run.Reach("Garage", "tankoff-garage");
            run.ToBattle("red");
            var bob = SecondPlayer.Join(run.Colyseus.Port, "Bob", "blue", new Vector3(0, 1, 130));
            Frames.RunUntil(() => Game.s.getOtherHumanPlayers().Length == 1, "Bob in the match");
            // 191 s of idling passes the 190 s limit, so the master sends RPCkickPlayer with the
            // second client's view id.
            Game.s.getOtherHumanPlayers()[0].timeOfLastActivity = Time.time - 191;   // Bob idle: we kick him
            Frames.RunUntil(() => bob.Client.Last("rpc") is JObject kick && (string)kick["methodName"] == "RPCkickPlayer"
                && (int)kick["args"][0] == bob.ViewId, "Bob kicked");
            using (var log = new Log())
            {
                // A kick sent by a client that is not the master is only logged; the player stays
                // in the room and leavingRoom stays false.
                bob.RpcOn(Game.s.client.photonID, "RPCkickPlayer", "Others", Game.s.client.photonID, bob.ViewId);
                Frames.RunUntil(() => log.Count(bob.ViewId + " kicked: " + Game.s.client.photonID) > 0, "Bob's kick");
            }
            Assert.False(GameManager.s.leavingRoom);
            bob.Leave();
            // The room is then left directly so that the last case can join a hosted room.
            GameManager.s.LeaveRoom(false);
            BackInTheLobby("left");

            // the master's game kicks us
            var hana = SecondPlayer.Host(run.Colyseus.Port, "Hana", "red", new Vector3(0, 1, -130), "Military Base", 300);
            Frames.RunUntil(() => run.Page["tankoff-lobby", "lobby.rooms"] is JArray rooms && rooms.Any(r => (string)r["id"] == hana.Client.Room.RoomId), "Hana's room in the list");
            run.Page.Command("tankoff-lobby", "join-room", new { id = hana.Client.Room.RoomId, map = "Military Base" });
            run.Reach("Garage", "tankoff-garage");
            run.ToBattle(null);
            // The test waits for our view id, because the kick message carries it as the target.
            Frames.RunUntil(() => Game.s.client.photonID > 0, "the room server's id for our tank");
            // A kick from the master sends the player back to the lobby.
            hana.RpcOn(Game.s.client.photonID, "RPCkickPlayer", "Others", Game.s.client.photonID, hana.ViewId);
            BackInTheLobby("kicked");
        }

        [Fact]
        public void M14_TheHudAndThePageShowTheClockAndHealth()
        {
            using var run = new GameRun();
            run.GuestToGarage();
            run.ToBattle("blue");
            run.Reach("Military Base", "tankoff-game");
            int Page(string key) => (int)run.Page["tankoff-game", key];
            Assert.Equal("game", (string)run.Page["tankoff-game", "phase"]);
            // Turns the HUD's "m:ss" into seconds; for example, "4:58" gives 4 × 60 + 58 = 298.
            int Hud() { string[] clock = CanvasGame.s.txtClock.text.Split(':'); return int.Parse(clock[0]) * 60 + int.Parse(clock[1]); }
            // The page's clock must be below 300, within 1 s of the HUD, and show full health.
            Frames.RunUntil(() => Page("game.timeLeft") < 300 && Math.Abs(Hud() - Page("game.timeLeft")) <= 1 && Page("game.health") == 100, "the HUD's clock on the page");

            // Self-destruct brings the page's health to 0 and hides the HUD's health bar.
            PauseMenu(p => p.btnSelfDestruct);
            Frames.RunUntil(() => Page("game.health") == 0, "the health on the page");
            Assert.False(CanvasGame.s.healthBar.activeSelf);
        }

        [Fact]
        public void M16_RecordingShowsEachStreamedStateInTheConsole()
        {
            using var run = new GameRun();
            run.GuestToGarage();
            run.ToBattle("red");
            GameManager.s.isRecording = true;   // the GameManager's inspector switch
            var bob = SecondPlayer.Join(run.Colyseus.Port, "Bob", "blue", new Vector3(0, 1, 130));
            Frames.RunUntil(() =>   // Bob's game streams its state (the console shows the states of the frame)
            {
                // The state is sent again on each frame of the wait, so the console keeps
                // receiving one until the second client's block appears.
                bob.Stream(new Vector3(10, 1, 120), new Vector3(5, 0, 0), 1);
                return Admin.s.consoleText.text.Contains("[db] ===========Bob==============");
            }, "Bob's state in the console");
            string state = Admin.s.consoleText.text;
            // Position is printed with two decimals, and velocity as its magnitude: (5, 0, 0)
            // prints as 5.
            Assert.Contains("[db] pos: (10.00, 1.00, 120.00)\n[db] vel: 5\n", state);
            Assert.Contains("[db] throttle: 1\n", state);
            // Our own streamed state shows up in the console under our nickname.
            Frames.RunUntil(() => Admin.s.consoleText.text.Contains("===========" + Game.s.client.nickname + "="), "our streamed state in the console");
        }

        [Fact]
        public void M22_TheXpSaveReportsTheRoomServersRoundResult()
        {
            using var run = new GameRun();
            run.GuestToGarage();
            // Short round and wait times make the round result arrive quickly; both are set before
            // ToBattle.
            GameData.s.settings.totalTimePerRound = 4;
            GameData.s.settings.waitBetweenRounds = 1;
            run.ToBattle("red");
            PauseMenu(p => p.btnSelfDestruct);   // a death this round
            Frames.RunUntil(() => Game.s.client.deathsDone == 1, "the tank blowing up");

            // The match id is the room name with "-1" added for the first round.
            Frames.RunUntil(() => Tier3MatchResult.MatchId == PhotonNetwork.room.Name + "-1", "the room server's round result", 30);
            // The result is for actor 1 on red, with one death and an XP change of 0.
            Assert.Equal((1, "red", 1, 0), (Tier3MatchResult.ActorNumber, Tier3MatchResult.Team, Tier3MatchResult.Deaths, Tier3MatchResult.XpDelta));
            // no XP earned: only a staged result makes the round's save, with the server's counts
            Frames.RunUntil(() => run.Php.FindAccount("127.0.0.1").Deaths == 1, "the round's XP save", 30);
        }
    }
}
