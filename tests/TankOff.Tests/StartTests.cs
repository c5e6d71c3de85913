/*
 * Plays the whole start of the game in one test. It starts the room, social and HTTP API servers
 * on free ports, boots the player, and drives the lobby and the garage through the page UI relay
 * into a match with bots. It then waits through a round's results and returns to the lobby. Every
 * wait runs frames until a condition holds, and the page connection is reopened after each scene
 * change. The finally block prints script exceptions to the test output and clears the static
 * providers and engine state.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using TankOff.Backend;
using TankOff.UnityPlayer;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;
using Zalritor;
using Zalritor.Net.Nakama;
using Zalritor.UI;

namespace TankOff.Tests
{
    /// <summary>P0: the start, from the first scene to a match with bots and back to the lobby, with the servers running.</summary>
    public class StartTests
    {
        private readonly ITestOutputHelper _out;
        public StartTests(ITestOutputHelper output) => _out = output;

        /// <summary>Frames for the given seconds of game time, no script throwing.</summary>
        private static void Play(double seconds)
        {
            // Runs frames until game time has advanced by the given seconds; the limit is 20 plus
            // that many, so longer plays get a longer limit.
            float end = Time.time + (float)seconds;
            Frames.RunUntil(() => Time.time >= end, seconds + " s of play", 20 + seconds);
        }

        private static Page OpenPage()
        {
            // Waits until the current scene's relay has a port, then connects to it; after a scene
            // change the caller disposes the old page and calls this again.
            Frames.RunUntil(() => WebGLPageTransport.s != null && WebGLPageTransport.s.RelayPort != null, "the scene's UI relay");
            return new Page(WebGLPageTransport.s.RelayPort.Value);
        }

        [Fact]
        public void FromTheFirstSceneThroughALobbyRoomAndTheGarageToAMatchWithBotsAndBack()
        {
            using var dir = new TempDir();
            var accounts = new AccountStore();
            using var php = new PhpApiServer(accounts);
            using var colyseus = new ColyseusRoomServer();
            using var nakama = new NakamaServer(accounts);
            colyseus.Start(NetSession.FreePort());
            nakama.Start(NetSession.FreePort());
            // Points the API server at the local room server before it starts.
            php.ColyseusEndpoint = "http://127.0.0.1:" + colyseus.Port;
            php.Start(NetSession.FreePort());
            Page page = null;
            try
            {
                LaunchStatics.Restore();   // a new player process: not logged in by an earlier test
                Host.Boot(dir.Path);
                // Points the player at the local API server and shortens rounds to 20 seconds, so
                // a round ends within the 60 s waits below.
                GameData.s.settings.host = "http://127.0.0.1:" + php.Port;
                GameData.s.settings.totalTimePerRound = GameData.s.settings.editorTimePerRound = 20;
                // Replaces the provider the start chose with one on the local social server.
                SocialProvider.Current = new NakamaSocialProvider(new NakamaConfig { Port = nakama.Port });

                PlayerPrefs.SetString("savedLogin", "alice");   // a player who once logged in: no guest login on its own
                Frames.RunUntil(() => SceneManager.GetActiveScene().name == "Lobby", "the Lobby after the logo");
                page = OpenPage();
                Frames.RunUntil(() => (string)page["tankoff-lobby", "phase"] == "login", "the page showing the login");

                page.Command("tankoff-lobby", "play-as-guest");
                Frames.RunUntil(() => (string)page["tankoff-lobby", "phase"] == "lobby", "the lobby after the guest login");
                Assert.True((bool)page["tankoff-lobby", "auth.isGuest"]);

                // Creating a room takes the player into the garage scene.
                page.Command("tankoff-lobby", "create-room", new { mapIndex = 0 });
                Frames.RunUntil(() => SceneManager.GetActiveScene().name == "Garage", "the garage");
                // The relay belongs to the scene, so the garage needs a new page connection.
                page.Dispose();
                page = OpenPage();
                Frames.RunUntil(() => page["tankoff-garage", "phase"] != null, "the page showing the garage");
                page.Command("tankoff-garage", "garage-go");
                Frames.RunUntil(() => SceneManager.GetActiveScene().name == "Military Base", "the map");
                Frames.RunUntil(() => PhotonNetwork.inRoom, "the room on the room server");
                Frames.RunUntil(() => CanvasGame.s.chooseTeamPanel.activeSelf, "the team choice");
                // Half a second of play before pressing the red team button.
                Play(0.5);
                CanvasGame.s.chooseTeamPanel.transform.Find("Button_red").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                Frames.RunUntil(() => Game.s.hasClient && BotManager.s.bots.Count > 0, "the client and the bots");
                Frames.RunUntil(() => Game.s.gameState == GameState.Battle, "the battle");
                // Spawn positions, indexed like the bot list, to measure driving against.
                Vector3[] spawned = BotManager.s.bots.Select(b => b.curEntity.tf.position).ToArray();
                Play(5);
                Assert.Equal(5, BotManager.s.bots.Count);
                // At least one bot must end more than 5 units from its spawn after 5 seconds.
                Assert.Contains(BotManager.s.bots, b => Vector3.Distance(b.curEntity.tf.position, spawned[BotManager.s.bots.IndexOf(b)]) > 5);   // they drive

                // the round ends: results on the page, then the next round
                Frames.RunUntil(() => Game.s.gameState == GameState.Results, "the round's end", 60);
                page.Dispose();
                page = OpenPage();
                Frames.RunUntil(() => (string)page["tankoff-game", "phase"] == "results", "the results on the page");
                // Exactly one row: the single human player, with no bots listed.
                JToken row = Assert.Single((JArray)page["tankoff-game", "results.rows"]);   // the humans of the room
                Assert.Equal(Game.s.client.nickname, (string)row["name"]);
                Frames.RunUntil(() => Game.s.gameState == GameState.Battle, "the next round", 60);

                // Esc, "Quit Match": back to the lobby
                InputState.SetKey(KeyCode.Escape, true);
                Engine.Frame();
                InputState.SetKey(KeyCode.Escape, false);
                Assert.True(PauseMenuPanel.s.isVisible);
                PauseMenuPanel.s.btnLobby.onClick.Invoke();
                Frames.RunUntil(() => SceneManager.GetActiveScene().name == "Lobby", "the lobby after the match");
                page.Dispose();
                page = OpenPage();
                Frames.RunUntil(() => (string)page["tankoff-lobby", "phase"] == "lobby", "the page showing the lobby again");
                Play(2);
            }
            finally
            {
                // Runs whether the test passed or failed.
                page?.Dispose();
                // Writes script exceptions to the test output to explain a failure.
                foreach (string line in Engine.Exceptions.Select(e => e.ToString())) _out.WriteLine(line);
                // Static providers outlive the test, so they are cleared for the next one.
                SocialProvider.Current = null;
                NetworkProvider.Current = null;
                Engine.Reset();
            }
        }
    }
}
