using System.Linq;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using Zalritor;

namespace TankOff.Tests
{
    /// <summary>M7–M9: the game modes from the start — capture the flag, Soccar, the race.</summary>
    public class ModesTests
    {
        /// <summary>A map of GameData's list through the lobby's create-room and the garage's go, in its room on the room server
        /// (no bots unless asked: their play would mix with the test's); the host picks the red team (unless null), and the
        /// battle waits for the room to confirm the client's view (its photonID, which the flag owner property names).</summary>
        private static void ToMatch(GameRun run, int mapIndex, string team = "red", int bots = 0)
        {
            run.GuestToGarage(mapIndex);
            run.Page.Command("tankoff-garage", "garage-go");
            // Waits on the scene name rather than a fixed delay, because the bot count and the
            // team choice below need the map's managers to exist.
            Frames.RunUntil(() => SceneManager.GetActiveScene().name == GameData.s.settings.maps[mapIndex].name, "the map");
            // Set once the map is loaded, so the count is in place before any bots spawn. At zero,
            // only the client drives.
            BotManager.s.totalBots = bots;
            // With a null team there is no team choice, as in the race. Only the room join is
            // awaited, and the client's photonID is not checked.
            if (team == null) { Frames.RunUntil(() => PhotonNetwork.inRoom, "the map's room"); return; }
            MatchSteps.ChooseTeam(team);
            // Waits until the photonID is positive, because room properties such as flagOwner_*
            // are compared with its string form.
            Frames.RunUntil(() => Game.s.client.photonID > 0, "the client's view confirmed by the room");
        }

        /// <summary>Moves the entity (a test's hand on the wheel: the stand-in has no contact solver).</summary>
        private static void Put(PlayerEntity e, Vector3 at)
        {
            // Clears the velocity so leftover speed cannot carry the entity off the spot between
            // frames.
            e.rb.linearVelocity = Vector3.zero;
            // Places the entity one unit above the given point.
            e.rb.position = at + Vector3.up;
        }

        /// <summary>Holds the entity at the spot, frame after frame, until <paramref name="done"/>.</summary>
        private static void Hold(PlayerEntity e, Vector3 at, System.Func<bool> done, string what) =>
            Frames.RunUntil(() => { Put(e, at); return done(); }, what);

        /// <summary>
        /// Read again on every use, so each check sees the room's current properties.
        /// </summary>
        private static Hashtable Room => PhotonNetwork.room.CustomProperties;

        [Fact]
        public void M7_CaptureTheFlag_GrabCarryCaptureDropAndReturn()
        {
            using var run = new GameRun();
            ToMatch(run, 0);
            FlagManager flags = FlagManager.s;
            Flag blue = flags.flagBlue;
            Transform spawns = GameObject.Find("FlagSpawns").transform;
            Assert.True(blue.attachedToBase && flags.flagRed.attachedToBase);
            // The flag spawn indices come from the room, so each flag sits on the FlagSpawns child
            // the room chose, not on a fixed base.
            Assert.Equal(spawns.GetChild((int)Room["flagPosNum_blue"]).position, blue.tf.position);
            Assert.Equal(spawns.GetChild((int)Room["flagPosNum_red"]).position, flags.flagRed.tf.position);
            Vector3 home = blue.tf.position;
            Player me = Game.s.client;

            // grab on the trigger, carry
            Hold(me.curEntity, home, () => blue.ownerPentity == me.curEntity, "the grab");
            // The room names the carrier by the string form of the photonID, not by an int.
            Frames.RunUntil(() => (string)Room["flagOwner_blue"] == me.photonID.ToString(), "the room's flag owner");
            float t = Time.time + 0.2f;
            // The carry drives to the origin for 0.2 s. The flag has to follow, staying within 5
            // units of the entity.
            Hold(me.curEntity, Vector3.zero, () => Time.time > t, "the carry");
            Assert.True(Vector3.Distance(blue.tf.position, me.curEntity.tf.position) < 5);

            // capture at the own base: score, XP, room and player properties; the flag goes home
            Hold(me.curEntity, Base.red.tf.position, () => Game.s.teamRedFlags == 1, "the capture");
            // Matched with a pattern because the key may be missing until the master writes it.
            Frames.RunUntil(() => Room["redFlags"] is int n && n == 1, "the room's score");
            // Player properties hold numbers as strings, so "1" is compared, not 1.
            Frames.RunUntil(() => (string)PhotonNetwork.player.CustomProperties["flagsWon"] == "1", "the player's flagsWon property");
            Assert.True(me.xpEarned > 0);
            Frames.RunUntil(() => (string)PhotonNetwork.player.CustomProperties["xpEarned"] == me.xpEarned.ToString(), "the player's XP property");
            Assert.True(blue.attachedToBase);
            Assert.Equal(home, blue.tf.position);

            // the capture pauses the battle: no grab until it goes on
            Assert.Equal(GameState.FlagCaptured, Game.s.gameState);
            // During FlagCaptured, a full second on the home spot must not give a grab. The same
            // spot grabs once the state is back to Battle.
            t = Time.time + 1;
            Hold(me.curEntity, home, () => Time.time > t, "a second on the flag");
            Assert.Null(blue.ownerPentity);
            Hold(me.curEntity, home, () => blue.ownerPentity == me.curEntity, "the grab once the battle goes on");
            Assert.Equal(GameState.Battle, Game.s.gameState);

            // drop on death
            me.curEntity.addHealth(-200, PlayerEntity.InjuryCause.Projectile);
            Assert.True(blue.attachedToBase && blue.ownerPentity == null);
            // A cleared carrier is the empty string, not a missing key.
            Frames.RunUntil(() => (string)Room["flagOwner_blue"] == "", "the room's flag owner cleared");

            // return after the delivery timeout
            Frames.RunUntil(() => me.curEntity.isAlive, "the revival", 30);
            Hold(me.curEntity, home, () => blue.ownerPentity == me.curEntity, "the third grab");
            // The key is held down so the roughly 200 s of frames below cannot end the session.
            InputState.SetKey(KeyCode.C, true);   // a player at the keys (no inactivity logout)
            // The carry timeout is bracketed. At 199 s after the third grab (398 frames of 0.5 s)
            // the flag is still held, and by 201 s it is home.
            t = Time.time + 199;
            for (; Time.time < t; Engine.Frame(0.5f)) Put(me.curEntity, Vector3.zero);
            Assert.Same(me.curEntity, blue.ownerPentity);
            for (; Time.time < t + 2; Engine.Frame(0.5f)) Put(me.curEntity, Vector3.zero);
            // Checked after the long run so that an exception in any of those frames fails here.
            Assert.Empty(Engine.Exceptions);
            Assert.True(blue.attachedToBase && blue.ownerPentity == null);
            Assert.Equal(home, blue.tf.position);
        }

        [Fact]
        public void M7_OfflineTrainingTheFlagsStartAtTheirBasesAndCaptureCounts()
        {
            using var run = new GameRun();
            // An empty endpoint leaves no provider to connect to, so Game.isSinglePlayer holds
            // below.
            run.Php.ColyseusEndpoint = "";   // no room server: the training match plays offline
            run.Reach("Lobby", "tankoff-lobby");
            run.Lobby();
            run.Page.Command("tankoff-lobby", "start-training");
            Frames.RunUntil(() => Game.s != null && Game.s.isPlayLevel && Game.s.hasClient && Game.s.gameState == GameState.Battle, "the offline battle");
            Flag blue = FlagManager.s.flagBlue;
            Assert.True(Game.isSinglePlayer && blue.attachedToBase && FlagManager.s.flagRed.attachedToBase);
            // Offline there are no room flag-spawn indices, and the flags start on the bases
            // themselves.
            Assert.Equal(Base.blue.tf.position, blue.tf.position);

            Player me = Game.s.client;
            Hold(me.curEntity, blue.tf.position, () => blue.ownerPentity == me.curEntity, "the grab");
            Hold(me.curEntity, Base.red.tf.position, () => Game.s.teamRedFlags == 1, "the capture");
            // Offline the count is read from the player's field. The online check reads the player
            // properties.
            Assert.Equal(1, me.flagsWon);
            Assert.True(me.xpEarned > 0 && blue.attachedToBase);
        }

        [Fact]
        public void M7_AnotherPlayersCaptureCountsOnlyWithTheFlagAndTheFlagGoesHomeWhenTheCarrierLeaves()
        {
            using var run = new GameRun();
            ToMatch(run, 0);
            Flag red = FlagManager.s.flagRed;
            var bob = SecondPlayer.Join(run.Colyseus.Port, "Bob", "blue", new Vector3(0, 1, 130));
            Frames.RunUntil(() => Game.s.getPlayerWithPhotonID(bob.ViewId) != null, "Bob in the match");
            PlayerEntity bobs = Game.s.getPlayerWithPhotonID(bob.ViewId).curEntity;

            // Sent before the grab and, as the check below shows, handled in that order.
            // teamBlueFlags still being 0 after the grab proves this claim was refused.
            bob.Rpc("RPCflagWon", "Others", bob.ViewId, "Bob captured the flag!");   // claimed without the flag: refused
            bob.Rpc("RPCgrabFlag", "Others", 0, bob.ViewId, "red");   // (handled after the claim)
            Frames.RunUntil(() => red.ownerPentity == bobs, "Bob's grab");
            Assert.Equal(0, Game.s.teamBlueFlags);
            // The real claim is sent only after the room records Bob as the red flag's carrier.
            Frames.RunUntil(() => (string)Room["flagOwner_red"] == bob.ViewId.ToString(), "the master's record of the carrier");
            bob.Rpc("RPCflagWon", "Others", bob.ViewId, "Bob captured the flag!");
            Frames.RunUntil(() => Game.s.teamBlueFlags == 1 && Room["blueFlags"] is int n && n == 1, "Bob's capture");
            Assert.True(red.attachedToBase && (string)Room["flagOwner_red"] == "");

            // A grab during FlagCaptured is ignored, as the client's own case shows, so the second
            // grab waits for Battle.
            Frames.RunUntil(() => Game.s.gameState == GameState.Battle, "the battle again");
            bob.Rpc("RPCgrabFlag", "Others", 0, bob.ViewId, "red");
            Frames.RunUntil(() => red.ownerPentity == bobs, "Bob's second grab");
            // Bob leaves while carrying, so the flag has to go home and the carrier has to be
            // cleared with no death.
            bob.Leave();
            Frames.RunUntil(() => red.attachedToBase && red.ownerPentity == null && (string)Room["flagOwner_red"] == "", "the flag home");
        }

        [Fact]
        public void M8_Soccar_TouchGoalForTheRightTeamRoundResetAndCountdown()
        {
            using var run = new GameRun();
            ToMatch(run, 1);
            SoccarBall ball = SoccarBall.s;
            Player me = Game.s.client;
            Vector3 spot = ball.tf.position;

            // the car runs into the ball and off it: the touch is the client's, the room's toucher too
            Put(me.curEntity, spot);
            // The car sits on the ball for 0.1 s and is then moved 30 units back, giving a touch
            // that ends.
            GameRun.Play(0.1);
            Put(me.curEntity, spot + new Vector3(0, 0, -30));
            Frames.RunUntil(() => ball.lastTouchedBy == me, "the touch");
            // Unlike the flag carrier, the toucher is stored as an int photonID.
            Frames.RunUntil(() => Room["SoccarBallToucher"] is int t && t == me.photonID, "the room's toucher");

            // the touch's push (the stand-in has no contact solver) sends the ball into the blue goal: a goal for red
            ball.rb.velocity = new Vector3(0, 0, 150);
            Frames.RunUntil(() => Game.s.teamRedGoals == 1, "the goal");
            Assert.Equal(0, Game.s.teamBlueGoals);
            Assert.True(ball.inGoalMode);
            // The ball is back on its spot while goal mode is still on, before the round reset.
            Assert.True(Vector3.Distance(spot, ball.tf.position) < 1);   // back on the spot
            Frames.RunUntil(() => (string)PhotonNetwork.player.CustomProperties["goalsWon"] == "1", "the player's goalsWon property");
            Frames.RunUntil(() => Room["redGoals"] is int n && n == 1, "the room's score");

            // after scoreTimeDur: the ball back on the spot, the car on its kick-off spot and frozen for a 3 s countdown
            Frames.RunUntil(() => !ball.inGoalMode, "the round reset", 30);
            // The client plays red, so spawnPos_red is its kick-off spot.
            Assert.True(Vector3.Distance(GameObject.Find("spawnPos_red").transform.position, me.curEntity.tf.position) < 2);
            Assert.True(GameManager.s.countingToNextRound);
            Assert.True(me.cFreezeMode > 0);
            // The countdown shows "3" as soon as the reset happens.
            Assert.Equal("3", CanvasGame.s.tInfoCenter.text);
            Frames.RunUntil(() => !GameManager.s.countingToNextRound, "the countdown", 30);
            Assert.Equal(0, me.cFreezeMode);
            Assert.Equal(GameState.Battle, Game.s.gameState);
            Assert.Equal(1, Game.s.teamRedGoals);
        }

        [Fact]
        public void M8_AnotherPlayersGoalAndOwnGoalScoreForTheRightTeams()
        {
            using var run = new GameRun();
            ToMatch(run, 1);
            SoccarBall ball = SoccarBall.s;
            var bob = SecondPlayer.Join(run.Colyseus.Port, "Bob", "blue", new Vector3(0, 1, 100));
            Frames.RunUntil(() => Game.s.getPlayerWithPhotonID(bob.ViewId) != null, "Bob in the match");

            bob.Rpc("RPCGoalWon", "Others", bob.ViewId, new { x = 0f, y = 3f, z = -215f });   // blue scores in the red goal
            Frames.RunUntil(() => Game.s.teamBlueGoals == 1 && Room["blueGoals"] is int n && n == 1, "Bob's goal");
            Assert.Equal(0, Game.s.teamRedGoals);
            Assert.True(ball.inGoalMode);

            Frames.RunUntil(() => !ball.inGoalMode, "the round reset", 30);
            bob.Rpc("RPCGoalLose", "Others", bob.ViewId, new { x = 0f, y = 3f, z = 215f });   // blue's own goal
            Frames.RunUntil(() => Game.s.teamRedGoals == 1 && Room["redGoals"] is int n && n == 1, "Bob's own goal");
            // Blue's own goal changes only red's score, so blue keeps its earlier 1.
            Assert.Equal(1, Game.s.teamBlueGoals);
        }

        [Fact]
        public void M9_Race_RoomCountdownStoplightStartFinishRanksAndResults()
        {
            using var run = new GameRun();
            GameData.s.settings.totalTimePerRound = GameData.s.settings.editorTimePerRound = 200;   // the round's clock shows the results (the bot's lap takes about 150 s)
            // The race has no team choice. Its one bot supplies a finisher ahead of the client.
            ToMatch(run, 2, team: null, bots: 1);

            // the room carries the race's properties; the countdown freezes the client's car on the line
            Assert.Equal(GameData.s.settings.totalTimeRaceCountdown, System.Convert.ToSingle(Room["totalTimeRaceCountdown"]));
            Frames.RunUntil(() => Game.s.gameState == GameState.Countdown, "the countdown");
            Player me = Game.s.client;
            Player bot = Assert.Single(BotManager.s.bots);
            Assert.True(me.cFreezeMode > 0);
            Assert.True(System.Convert.ToDouble(Room["startTimeRaceCountdown"]) > 0);
            // The room's countdown is a whole number of seconds from 0 to 5.
            Frames.RunUntil(() => Room["countdownToRace"] is int c && c >= 0 && c < 6, "the seconds to the start in the room's lobby properties");
            run.Reach("Desert", "tankoff-game");

            // the stoplight: the flag girl, then the lights; the race starts and the car is let go
            Stoplight light = GameManagerRace.s.stoplight;
            Frames.RunUntil(() => light.FlagGirlBody.activeSelf, "the flag girl");
            Frames.RunUntil(() => light.redLight.gameObject.activeSelf, "the red light");
            Frames.RunUntil(() => Game.s.gameState == GameState.Racing, "the start");
            Assert.Equal(0, me.cFreezeMode);
            Frames.RunUntil(() => light.yellowLight.gameObject.activeSelf && !light.redLight.gameObject.activeSelf, "the yellow light");
            Frames.RunUntil(() => light.greenLight.gameObject.activeSelf && !light.yellowLight.gameObject.activeSelf, "the green light");

            // round the track: the race bot drives its lap and crosses the finish first (ranked where the bots run), then the client (through the master)
            Frames.RunUntil(() => bot.rankWon == 1, "the bot's finish", 240);
            // The client laps only after the bot has finished, so it must rank 2.
            Lap(me.drivingCar);
            Frames.RunUntil(() => me.rankWon == 2, "the client's finish");
            // the room's echo of the props sent a moment before (rankWon still 999) can land after the local set
            Frames.RunUntil(() => (string)PhotonNetwork.player.CustomProperties["rankWon"] == "2", "the client's rank in its props");
            Assert.True(me.rankWonElapsedTime > bot.rankWonElapsedTime);
            // Unity's equality makes a destroyed component compare equal to null.
            Frames.RunUntil(() => light == null, "the stoplight gone when its count is done");

            // the results: one row per finisher, by rank
            Frames.RunUntil(() => (string)run.Page["tankoff-game", "phase"] == "results", "the results on the page", 60);
            var rows = (Newtonsoft.Json.Linq.JArray)run.Page["tankoff-game", "results.rows"];
            // The rows are in rank order: the bot first, then the client.
            Assert.Equal(new[] { bot.nickname, me.nickname }, rows.Select(r => (string)r["name"]));
            Assert.True((bool)rows[1]["isClient"]);
            // The page shows the elapsed time as its ToString form.
            Assert.Equal(me.rankWonElapsedTime.ToString(), (string)rows[1]["rankWonElapsedTime"]);
        }

        [Fact]
        public void M9_OfflineRaceStartsOnItsOwnAndRanksTheClientAndABot()
        {
            using var run = new GameRun();
            run.Php.ColyseusEndpoint = "";   // no room server: the race plays offline with the map's test player
            run.GuestToGarage(2);
            run.Page.Command("tankoff-garage", "garage-go");
            // Index 2 of the map list is the "Desert" scene.
            Frames.RunUntil(() => SceneManager.GetActiveScene().name == "Desert", "the race's map");
            // Set right after the load, before the offline countdown spawns anyone.
            BotManager.s.totalBots = 1;
            // Offline, the race starts on its own countdown, with no room properties.
            Frames.RunUntil(() => Game.s.gameState == GameState.Racing, "the start after the countdown", 30);
            Player me = Game.s.client, bot = Assert.Single(BotManager.s.bots);
            Assert.True(Game.isSinglePlayer && me.cFreezeMode == 0);

            Lap(me.drivingCar);
            Frames.RunUntil(() => me.rankWon == 1, "the client's finish");
            // Winning offline adds 1 to the races-won counter stored under the current login.
            Assert.Equal(1, PlayerPrefs.GetInt(Zalritor.Core.Keys.PlayerPrefsKeys.PerLoginRacesWon(phpLogin.formLogin)));   // a race won
            // The bot finishes its own lap after the client, so it ranks 2.
            Frames.RunUntil(() => bot.rankWon == 2, "the bot's finish, its own lap", 240);
        }

        /// <summary>Takes the car once round the path and into the finish at its first point (faster than any drive: the
        /// tank's HackOff, which would report it as speeding — offline with no room to name —, is stopped).</summary>
        private static void Lap(mgCar car)
        {
            car.player.GetComponent<HackOff>().StopAllCoroutines();
            var points = Paths.s.points;
            // i runs from 1 to Count, and i % Count wraps the last step to point 0. With 5 points
            // the visits are 1, 2, 3, 4, 0, so the lap ends on the first point, the finish.
            for (int i = 1; i <= points.Count; i++)
            {
                Put(car, points[i % points.Count].position);
                // Gives 0.1 s on each point so the crossing is registered before the next jump.
                GameRun.Play(0.1);
            }
        }
    }
}
