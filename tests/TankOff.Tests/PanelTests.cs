using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Zalritor;

namespace TankOff.Tests
{
    /// <summary>M12, M13, M15: the match's chat, report, pause menu, graphics panel, controls overlay and anti-cheat, from the start.</summary>
    public class PanelTests
    {
        private static Button Child(Component parent, string name) => parent.transform.Find(name).GetComponent<Button>();

        [Fact]
        public void M12_ChatToTheOtherPlayerBlockHimReportAndAnalyze()
        {
            using var run = new GameRun();
            using var log = new Log();
            // The moderator list is keyed by IP, and the guest logs in from 127.0.0.1.
            run.Php.Lobby.Moderators.Add("127.0.0.1");   // the guest's login (its IP) is a chat moderator
            run.GuestToGarage();
            run.ToBattle("red");
            var bob = SecondPlayer.Join(run.Colyseus.Port, "Bob", "blue", new Vector3(0, 1, 130), "bob");
            Frames.RunUntil(() => Game.s.otherPlayers.Any(p => p.nickname == "Bob"), "Bob in the match");
            Player bobHere = Game.s.otherPlayers.Single(p => p.nickname == "Bob");

            // Return, type, Return: the line goes to the room and shows here
            Frames.Press(KeyCode.Return);
            Assert.True(Game.s.isChatFocused);
            mgChat.s.inputField.text = "hello <b>Bob</b>";
            Frames.Press(KeyCode.Return);
            // "hello <b>Bob</b>" arrives as "hello bBob/b": the angle brackets are gone and the
            // own nickname is prefixed.
            string mine = "[" + phpLogin.formNickname + "] hello bBob/b";
            Frames.RunUntil(() => bob.Client.All("rpc").Any(r => (string)r["methodName"] == "ReceiveProtectedChatMessage"), "the line at Bob's");
            var sent = bob.Client.All("rpc").Single(r => (string)r["methodName"] == "ReceiveProtectedChatMessage")["args"];
            // The RPC carries the line, then the sender's login.
            Assert.Equal((mine, phpLogin.formLogin), ((string)sent[0], (string)sent[1]));
            Assert.Equal(mine, mgChat.s.messages.Single());
            Assert.False(Game.s.isChatFocused);
            bob.Rpc("ReceiveProtectedChatMessage", "Others", "[Bob] hi", "bob", "");
            Frames.RunUntil(() => mgChat.s.messages.Contains("[Bob] hi"), "Bob's line");

            // Esc, Report: Bob's row; Block removes his lines, tells the chat server and drops his next ones
            Frames.Press(KeyCode.Escape);
            PauseMenuPanel.s.btnReport.onClick.Invoke();
            ReportPanel report = PauseMenuPanel.s.GetComponent<ReportPanel>();
            Button row = report.btnsContainer.GetComponentsInChildren<Button>().Single(b => b.name.StartsWith("ReportPlayerBtn"));
            Assert.Equal("Bob - [" + bobHere.curLevel + "]", row.GetComponentInChildren<Text>().text);
            Child(row, "BtnBlock").onClick.Invoke();
            Frames.RunUntil(() => !Child(row, "BtnBlock").interactable, "the block");
            // Blocking replaces Bob's earlier line with "[REMOVED]" in place.
            Assert.Equal(new[] { mine, "[REMOVED]" }, mgChat.s.messages);
            Assert.Contains("bob", run.Php.FindAccount(phpLogin.formLogin).BlockedLogins);
            bob.Rpc("ReceiveProtectedChatMessage", "Others", "[Bob] still here", "bob", "");
            Frames.RunUntil(() => log.Count("Login blocked") > 0, "Bob's line dropped");
            // Bob's line after the block is dropped, so still only the two lines are shown.
            Assert.Equal(2, mgChat.s.messages.Count);

            // Report Bob: confirm, reportPlayer.php gets the report with the chat, "Thank You!"
            row.onClick.Invoke();
            report.btnsContainer.GetComponentsInChildren<Button>().Single(b => b.name.StartsWith("ConfirmPlayerBtn")).onClick.Invoke();
            Assert.False(PauseMenuPanel.s.isVisible);
            Frames.RunUntil(() => run.Php.Reports.Count == 1 && log.Count("inform: Thank You!") == 1, "the report");   // (the HUD shows it for 3 s)
            var posted = run.Php.Reports[0];
            // The report's chat is the shown lines newest first, joined with no separator:
            // "[REMOVED]" then our own line.
            Assert.Equal(("cheating", "bob", "Bob", "[REMOVED]" + mine), (posted["type"], posted["reportLogin"], posted["reportNickname"], posted["chat"]));
            Assert.True(bobHere.reported);

            // A moderator's analyze: Bob's game sends its dump back, which is logged on the PHP server
            Frames.Press(KeyCode.Escape);
            PauseMenuPanel.s.btnReport.onClick.Invoke();
            row = report.btnsContainer.GetComponentsInChildren<Button>().Single(b => b.name.StartsWith("ReportPlayerBtn"));
            // Once reported, the row shows "[REPORTED]" after two spaces in place of the level.
            Assert.Equal("Bob  [REPORTED]", row.GetComponentInChildren<Text>().text);
            Child(row, "BtnAnalyze").onClick.Invoke();
            Frames.RunUntil(() => bob.Client.All("rpc").Any(r => (string)r["methodName"] == "RPCanalyzePlayer"), "the analyze request at Bob's");
            bob.Rpc("RPCreceiveAnalysis", "Others", "speed 99", "bob");
            Frames.RunUntil(() => run.Php.Analyses.Count == 1, "the analysis logged");
            Assert.Equal(("bob", "speed 99"), (run.Php.Analyses[0]["analyzeLogin"], run.Php.Analyses[0]["analysis"]));
            Frames.RunUntil(() => CanvasGame.s.tXPmsg.text == "Analysis Logged!  Thank You!", "the analysis message");

            // Bob, a moderator, analyzes us: our game sends him its tank's numbers
            bob.Client.Send("rpc", new { viewId = Game.s.client.photonID, methodName = "RPCanalyzePlayer", target = "TargetActor",
                targetActorId = PhotonNetwork.player.ID, args = new object[] { new { ID = bob.ActorId } } });
            Frames.RunUntil(() => bob.Client.All("rpc").Any(r => (string)r["methodName"] == "RPCreceiveAnalysis"), "our analysis at Bob's");
            string dump = (string)bob.Client.All("rpc").Single(r => (string)r["methodName"] == "RPCreceiveAnalysis")["args"][0];
            Assert.Contains(" map: Military Base\n", dump);
            Assert.Contains(" proj.damage: " + Game.s.client.curEntity.gun.weaponLauncher.projectilePrefab.GetComponent<mgProjectile>().damage, dump);
        }

        [Fact]
        public void M13_PauseMenuGraphicsKeptInPlayerPrefsAndTheControlsOverlay()
        {
            using var run = new GameRun();
            run.GuestToGarage();
            run.ToBattle("red");
            GameObject overlay = CanvasGame.s.GetComponentInChildren<InstructionsPanel>(true).gameObject;
            // The controls overlay shows on the first match of an install. A W press hides it and
            // records that in the onboarding state.
            Assert.True(overlay.activeSelf);   // first match on this install
            Frames.Press(KeyCode.W);
            Frames.RunUntil(() => !overlay.activeSelf, "the overlay shrinking away");
            Assert.False(Zalritor.Core.Keys.OnboardingState.ShouldShowControlsOverlay);

            // Esc: the menu, the client's XP; Continue closes it
            PauseMenuPanel menu = PauseMenuPanel.s;
            Assert.False(menu.btnContinue.gameObject.activeInHierarchy);   // in its btnsPanel, hidden until Esc
            Frames.Press(KeyCode.Escape);
            Assert.True(menu.isVisible && Game.s.pauseMenuVisible && menu.btnsPanel.activeSelf);
            Assert.Equal("Level: " + Game.calcLevel(Game.s.client.curXP), menu.tLevel.text);
            menu.btnContinue.onClick.Invoke();
            Assert.False(menu.isVisible || Game.s.pauseMenuVisible);

            // Graphics: VSync off, 88 fps, steering inverted — kept in PlayerPrefs
            Frames.RunUntil(() => GraphicsPanel.s.toggleBtns.Count == 7 && QualitySettings.vSyncCount == 1, "the graphics panel set up");
            Frames.Press(KeyCode.Escape);
            menu.btnGraphics.onClick.Invoke();
            Assert.True(GraphicsPanel.s.panel.activeSelf && !menu.btnsPanel.activeSelf);
            Button vsync = GraphicsPanel.s.toggleBtnsContainer.Find("VSync").GetComponent<Button>();
            vsync.onClick.Invoke();
            Assert.Equal((0, "OFF"), (QualitySettings.vSyncCount, vsync.transform.Find("Val").GetComponent<Text>().text));
            GraphicsPanel.s.slidersContainer.Find(GraphicsPanel.sliderName_MaxFramerate).GetComponentInChildren<Slider>().value = 0.5f;
            // A slider value of 0.5 maps to 88 fps.
            Assert.Equal(88, Application.targetFrameRate);
            GraphicsPanel.s.btnContinue.onClick.Invoke();
            Assert.True(menu.btnsPanel.activeSelf && !GraphicsPanel.s.panel.activeSelf);
            menu.btnSteeringInvert.onClick.Invoke();
            Assert.True(GameData.s.settings.invertBackwardsSteering);

            // Restart: the round starts over; self-destruct: the client's tank blows up
            GameRun.Play(2);
            menu.btnRestart.onClick.Invoke();
            // Precision 1 means one decimal place, so the restarted timer must round to the full
            // round time.
            Assert.Equal(GameData.s.settings.totalTimePerRound, Game.s.curTimeLeft, 1);
            Frames.Press(KeyCode.Escape);
            menu.btnSelfDestruct.onClick.Invoke();
            Assert.False(Game.s.client.curEntity.isAlive);

            // Quit Match, the next match: the settings are back, the overlay stays away
            Frames.Press(KeyCode.Escape);
            menu.btnLobby.onClick.Invoke();
            run.Reach("Lobby", "tankoff-lobby");
            run.Lobby();
            // The live values are reset by hand, so the next match can only get them back from
            // PlayerPrefs.
            QualitySettings.vSyncCount = 1;
            Application.targetFrameRate = -1;
            GameData.s.settings.invertBackwardsSteering = false;
            run.Page.Command("tankoff-lobby", "create-room", new { mapIndex = 0 });
            run.Reach("Garage", "tankoff-garage");
            run.ToBattle("red");
            Assert.False(CanvasGame.s.GetComponentInChildren<InstructionsPanel>(true).gameObject.activeSelf);
            Assert.True(GameData.s.settings.invertBackwardsSteering);
            Frames.RunUntil(() => QualitySettings.vSyncCount == 0 && Application.targetFrameRate == 88, "the kept graphics settings");
        }

        [Fact]
        public void M15_ASpeedingPlayerIsReportedAndASpeedHackReportsItselfAndBans()
        {
            using var run = new GameRun();
            run.GuestToGarage();
            run.ToBattle("red");
            var bob = SecondPlayer.Join(run.Colyseus.Port, "Bob", "blue", new Vector3(0, 1, 130), "bob");
            Frames.RunUntil(() => Game.s.otherPlayers.Any(p => p.nickname == "Bob"), "Bob in the match");
            Player bobHere = Game.s.otherPlayers.Single(p => p.nickname == "Bob");

            // Bob speeds up to 600 m/s on the real clock, which HackOff measures against (gently: a half-second sample of more
            // than 400 m over the one before is taken for a teleport): reported once his average is over 260
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Frames.RunUntil(() =>
            {
                float t = (float)clock.Elapsed.TotalSeconds;
                // Z follows 130 + 50t² for the first 6 s (speed 100t), then 600t − 1800, meeting
                // at 1930 m with 600 m/s. A half-second sample then moves 300 m, under the 400 m
                // taken for a teleport. Speed passes 260 m/s at t = 2.6 s.
                bob.Stream(new Vector3(0, 1, 130 + (t < 6 ? 50 * t * t : 600 * t - 1800)), new Vector3(0, 0, Mathf.Min(100 * t, 600)));
                return run.Php.Reports.Count > 0;
            }, "the speeding report", 40);
            var posted = run.Php.Reports.Single();
            Assert.Equal(("Speeding", "bob", "Bob"), (posted["type"], posted["reportLogin"], posted["reportNickname"]));
            Assert.True(int.Parse(posted["reportSpeed"]) > 260 && bobHere.reported);
            // A speeding report carries no chat field, unlike a cheating report.
            Assert.False(posted.ContainsKey("chat"));

            // The speed-hack detector fires on this machine: the game reports itself and shows the Banned scene
            PlayerPrefs.SetString("PL", "earlier");
            Object.FindObjectOfType<HackOffSpeed>().OnSpeedHackDetected();
            Frames.RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Banned", "the Banned scene");
            posted = run.Php.Reports.Last();
            Assert.Equal(("SpeedHack", phpLogin.formLogin, phpLogin.formLogin, "earlier"), (posted["type"], posted["login"], posted["reportLogin"], posted["previousLogin"]));
            Assert.Equal(phpLogin.formLogin, PlayerPrefs.GetString("PL"));
        }
    }
}
