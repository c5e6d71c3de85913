using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TankOff.UnityPlayer;
using Telsalin.Core.QA;
using Telsalin.Runtime.Events;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using Zalritor;
using Zalritor.AI;

namespace TankOff.Tests
{
    /// <summary>M20: QA — the cheat registry through CheatHost, GameEditor's hotkeys, GameEventRaiser's events in EventBroker.</summary>
    public class CheatTests
    {
        /// <summary>
        /// Static and cleared at the start of each run; the last check compares it with the
        /// registry.
        /// </summary>
        static readonly HashSet<string> Ran = new HashSet<string>();

        /// <summary>Runs a cheat as the harness does (the QA example's answer) and reads it as JSON: every answer says whether it worked.</summary>
        static JObject Cheat(string id, bool worked = true)
        {
            Ran.Add(id);
            JObject answer = JObject.Parse(TankOff.Examples.QaExample.Answer(id));
            // Answers carry either "ok" or "success"; if both are missing, the cast of null
            // throws.
            Assert.Equal(worked, (bool)(answer["ok"] ?? answer["success"]));
            return answer;
        }

        /// <summary>
        /// Held for one frame and released on the next, so a hotkey sees a single press.
        /// </summary>
        static void Keys(params KeyCode[] keys)
        {
            foreach (KeyCode k in keys) InputState.SetKey(k, true);
            Engine.Frame();
            foreach (KeyCode k in keys) InputState.SetKey(k, false);
            Engine.Frame();
        }

        [Fact]
        public void EveryCheatRunsAgainstTheRunningGameHotkeysWorkInATestBuildAndTheGameRaisesItsEvents()
        {
            // The TEST product name makes this a test build, where hotkeys work and GameEditor
            // keeps turbo burn at 0.
            using var run = new GameRun(productName: "TankOff TEST");
            // This points the director at a free port that nothing listens on, so the agent match
            // runs with no broker.
            using var noBroker = new AgentMatchTests.AgentMatchConfig(new { brokerUrl = "ws://127.0.0.1:" + NetSession.FreePort() });
            var raised = Assets.GameEvents.ToDictionary(e => e, e => 0);
            foreach (string e in Assets.GameEvents)
                EventBroker.Get(e).Raised += () => raised[e]++;   // registered from Resources "TelsalinEvents" at launch
            // Ran survives between tests because it is static.
            Ran.Clear();

            // the lobby: no room listed to join; create one (the first map), the garage, go
            run.Reach("Lobby", "tankoff-lobby");
            run.Lobby();
            Assert.Equal("no-rooms", (string)Cheat("joinListedRoom", false)["error"]);
            Assert.Equal(0, (int)Cheat("createRoom")["numLevel"]);
            run.Reach("Garage", "tankoff-garage");
            run.Page.Command("tankoff-garage", "garage-go");
            Frames.RunUntil(() => Game.s != null && Game.s.isPlayLevel && PhotonNetwork.inRoom && CanvasGame.s.chooseTeamPanel.activeSelf, "the team choice");
            GameRun.Play(0.5);   // the panel takes no click in its first 0.25 s

            // no agent match before there is a client; then the team choice
            Assert.Equal("no-director", (string)Cheat("getAgentMatchState", false)["error"]);
            Assert.Equal("no-client", (string)Cheat("startAgentMatch", false)["error"]);
            Assert.Equal("not-armed", (string)Cheat("beginAgentMatch", false)["error"]);
            Assert.Null((string)Cheat("chooseTeamRed")["note"]);   // the picker was shown
            Frames.RunUntil(() => Game.s.hasClient && Game.s.gameState == GameState.Battle && BotManager.s.bots.Count == 5, "the battle");
            Player client = Game.s.client;
            Assert.Equal("red", client.teamName);

            // read-backs
            JObject rosterCount = Cheat("getRosterCount");
            // Six players in all, and the client is not counted among the humans.
            Assert.Equal((5, 0), ((int)rosterCount["bots"], (int)rosterCount["humans"]));
            JObject roster = Cheat("getRoster");
            Assert.Equal(6, (int)roster["count"]);
            Assert.True((bool)roster["players"][0]["isClient"]);
            Assert.Equal("Battle", (string)Cheat("getResultsState")["gameState"]);
            Assert.Equal(6, (int)Cheat("getSceneTankCount")["instanceCount"]);
            Assert.Equal(5, (int)Cheat("getBotState")["botCount"]);

            // the client
            Cheat("hurtClient");
            // hurtClient brings the client's health to exactly 75.
            Assert.Equal(75, client.curEntity.health, 0);
            Cheat("makeClientInvincible");
            Assert.Equal(0, client.curEntity.armorCoef);
            Cheat("toggleClientKinematic");
            Assert.True(client.curEntity.rb.isKinematic);
            // Toggled back so physics runs normally for the steps after this.
            Cheat("toggleClientKinematic");
            Assert.False(client.curEntity.rb.isKinematic);
            using (var log = new Log())   // the client's upgrades came with its spawn: PlayerEntity takes no second set
            {
                float throttle = client.curEntity.throttleCoef;
                Cheat("maxUpgrades");
                // One warning is logged and throttleCoef is unchanged: the cheat's upgrades are
                // refused.
                Assert.Equal((1, throttle), (log.Count("upgrades are already Assigned"), client.curEntity.throttleCoef));
            }
            Cheat("togglePretendSlowFPS");
            Assert.True(GameEditor.s.pretendSlowFPS);
            Cheat("toggleInfiniTurbo");
            Engine.Frame();
            Assert.Equal(0, client.curEntity.turboJuiceBurnRate);   // GameEditor's Update keeps it at 0 (a TEST build)
            bool console = Admin.s.consolePanel.activeSelf;
            Cheat("toggleConsole");
            Assert.NotEqual(console, Admin.s.consolePanel.activeSelf);
            Assert.NotEqual("", Admin.s.consoleText.text);
            Cheat("clearConsole");
            Assert.Equal("", Admin.s.consoleText.text);
            Cheat("teleportToEnemyBase");
            // The teleport puts the client exactly at the blue flag, with no offset.
            Assert.Equal(FlagManager.s.flagBlue.transform.position, client.curEntity.tf.position);
            Cheat("grabEnemyFlag");
            Assert.Same(FlagManager.s.flagBlue, client.curEntity.flagAttached);

            // the bots
            Cheat("toggleBotShooting");
            // With the bots holding fire, the probe's count rises only for the client's shell.
            Assert.True(GameEditor.s.disableBotShooting);
            // the shell probe: the client's one shell (the bots hold their fire)
            int shells = (int)Cheat("getShellProbe")["count"];
            client.curEntity.gun.weaponLauncher.Shoot(client.curEntity.gun, null);
            JObject probe = Cheat("getShellProbe");
            // No frame runs between the shot and the probe, so the newest shell's age is still 0.
            Assert.Equal((shells + 1, 0f), ((int)probe["count"], (float)probe["age"]));
            // hotkeys (this is a TEST build): Alt+H hurts the client, X lets the bots shoot again
            float health = client.curEntity.health;
            Keys(KeyCode.LeftAlt, KeyCode.H);
            Assert.True(client.curEntity.health < health - 20);
            // X is a toggle; this undoes the toggleBotShooting above.
            Keys(KeyCode.X);
            Assert.False(GameEditor.s.disableBotShooting);
            Cheat("killClient");
            Assert.False(client.curEntity.isAlive);

            Cheat("toggleBots");
            Assert.False(BotManager.s.isActive);
            Assert.All(BotManager.s.bots, b => Assert.False(b.curEntity.gameObject.activeSelf));
            Cheat("toggleBots");
            Assert.True(BotManager.s.isActive);
            Cheat("forceEndRound");
            Assert.Equal(GameState.Results, Game.s.gameState);
            // Each spawn cheat sets its own bot count; the 24 left by the last one are what the
            // agent match clears below.
            Assert.Equal(7, (int)Cheat("spawnBotDeathmatch")["botCount"]);   // and the battle again
            Assert.Equal(GameState.Battle, Game.s.gameState);
            Assert.Equal(11, (int)Cheat("spawnBotTeamMatch")["botCount"]);
            Assert.Equal(19, (int)Cheat("spawnBotTeamMatchFull")["botCount"]);
            Assert.Equal(24, (int)Cheat("spawnBotsVsDummy")["botCount"]);
            Cheat("killAllBots");
            Assert.All(BotManager.s.bots, b => Assert.False(b.curEntity.isAlive));

            // the agent match (no broker listening): it takes over the bots, stops, and begins again with its drivers back on
            JObject agents = Cheat("startAgentMatch");
            // The agent match fields 6 tanks and removes all 24 bots.
            Assert.Equal((6, 24), ((int)agents["tanks"], (int)agents["cleared"]));
            Assert.Equal("already-running", (string)Cheat("beginAgentMatch", false)["error"]);
            GameRun.Play(0.5);
            Assert.False((bool)Cheat("stopAgentMatch")["running"]);
            Assert.All(AgentMatchDirector.s.Roster, d => Assert.False(d.enabled));
            Cheat("beginAgentMatch");
            Assert.All(AgentMatchDirector.s.Roster, d => Assert.True(d.enabled));
            // A baseline to show the drivers move again after beginAgentMatch.
            float travelled = (float)Cheat("getAgentMatchState")["distTravelMax"];
            GameRun.Play(1);
            JObject state = Cheat("getAgentMatchState");
            Assert.True((float)state["distTravelMax"] > travelled + 5);
            Assert.NotNull((string)state["lastError"]);   // no broker: the drivers push on their own
            // With no broker, every driver falls back to "push".
            Assert.All(state["roster"], t => Assert.Equal("push", (string)t["intent"]));
            Cheat("stopAgentMatch");
            // A second stop fails because the first one already ended the match.
            Assert.Equal("not-running", (string)Cheat("stopAgentMatch", false)["error"]);

            // the network: a networked player beside the client, a ping to the room
            Assert.Equal("Player", (string)Cheat("spawnNetworkBot")["cartName"]);
            Assert.True((int)Cheat("pingPeer")["serverTimestamp"] != 0);
            GameRun.Play(1);   // the room echoes the spawn
            Cheat("sendChat");   // types a probe into the match's chat and sends it to the room
            Frames.RunUntil(() => ((string)Cheat("getChatState")["lastMessage"]).Contains("qa-probe-chat"), "the probe in the chat");

            // the results screen
            Cheat("debugShowResults");
            Assert.True(GameEditor.s.dbResultsScreen);

            // leave: switch team (the map again, its team choice), the pause menu to the lobby, the chosen map, leave, quit
            Game match = Game.s;
            Cheat("switchTeam");
            // Reloading the map takes longer, so the wait is capped at 30.
            Frames.RunUntil(() => Game.s != match && Game.s != null && PhotonNetwork.inRoom && CanvasGame.s.chooseTeamPanel.activeSelf, "the team choice again", 30);
            GameRun.Play(0.5);
            Cheat("chooseTeamRed");
            Frames.RunUntil(() => Game.s.hasClient && BotManager.s.bots.Count == 5, "the client and the bots again");
            GameRun.Play(0.5);
            Cheat("openPauseMenu");
            Assert.True(PauseMenuPanel.s.isVisible);
            Cheat("returnToLobby");
            run.Reach("Lobby", "tankoff-lobby");
            Cheat("loadChosenMap");
            Frames.RunUntil(() => SceneManager.GetActiveScene().name == "Military Base", "the chosen map");
            Cheat("leaveRoomNow");
            Frames.RunUntil(() => SceneManager.GetActiveScene().name == "Lobby", "the lobby again");
            Assert.True((bool)Cheat("quitGame")["quitIssued"]);
            Assert.True(Engine.QuitRequested);

            // Every registered cheat must have run once here, so a new cheat fails this test until
            // it is exercised.
            Assert.Empty(CheatHost.Current.KnownCheats().Except(Ran));   // every id ran
            // Each of these events must have been raised at least once during the run.
            foreach (string e in new[] { "LoggedIn", "JoinedRoom", "Spawned", "FlagGrabbed", "RoundStarted", "LeftRoom" })
                Assert.True(raised[e] > 0, e + " raised");
        }
    }
}
