using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TankOff.Backend;
using UnityEngine;
using Xunit;
using Zalritor;
using Zalritor.AI;

namespace TankOff.Tests
{
    /// <summary>M19: the agent match (AgentMatchDirector, AgentTankDriver, AgentPerception, IntentBridge) against the intent broker.</summary>
    public class AgentMatchTests
    {
        /// <summary>A cheat's answer as the harness reads it (the QA example's JSON).</summary>
        internal static JObject Cheat(string id) => JObject.Parse(TankOff.Examples.QaExample.Answer(id));

        /// <summary>Temp/agent-match.json under the project folder, the director's config; gone with the test.</summary>
        internal sealed class AgentMatchConfig : System.IDisposable
        {
            /// <summary>
            /// Resolved against the folder above Application.dataPath with the director's own
            /// ConfigRelativePath, so the file lands where the director reads it.
            /// </summary>
            readonly string _path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", AgentMatchDirector.ConfigRelativePath));

            public AgentMatchConfig(object config)
            {
                // The folder may not exist yet, and WriteAllText would fail without it.
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, JObject.FromObject(config).ToString());
            }

            /// <summary>
            /// The file is deleted so a later test never picks up this broker's URL.
            /// </summary>
            public void Dispose() => File.Delete(_path);
        }

        [Fact]
        public void SquadsDriveOnTheBrokersAssignmentsSeeEachOtherAndTheirShotsAreAccounted()
        {
            using var run = new GameRun();
            using var broker = new IntentBroker();
            broker.Start(NetSession.FreePort());
            using var config = new AgentMatchConfig(new { brokerUrl = "ws://127.0.0.1:" + broker.Port, durationSec = 0 });
            run.GuestToGarage();
            run.ToBattle();
            string log = Path.GetFullPath(Path.Combine(Application.dataPath, "..", Zalritor.Telemetry.MatchEvents.LogRelativePath));
            // The log may already hold lines from earlier runs; only text past this length is
            // searched for hits.
            long logged = File.Exists(log) ? new FileInfo(log).Length : 0;

            JObject start = Cheat("startAgentMatch");
            Assert.True((bool)start["ok"], start.ToString());
            Assert.Equal(6, (int)start["tanks"]);
            Assert.Equal(5, (int)start["cleared"]);   // the match's own bots made way
            Assert.Equal("red-1", (string)start["client"]);
            Assert.Contains("mb-flag-blue", start["landmarkIds"].Values<string>());
            Vector3 route = FlagManager.s.flagBlue.tf.position - Base.red.pos;   // on the flat NavMesh, a straight path
            Assert.Equal(new Vector2(route.x, route.z).magnitude, (float)start["routeRedToBlueFlag"], 0);

            JObject state = null;   // (no duration cap: the match runs until the hit the test waits for)
            // A hit counts only when the attacker is on the other team: a victim named red-… needs
            // an attacker named blue-…, and the reverse.
            bool EnemyHit() => File.ReadAllText(log).Substring((int)logged).Split('\n').Where(l => l.Contains("\"type\":\"hit\"")).Select(JObject.Parse)
                .Any(h => ((string)h["attacker"]).StartsWith(((string)h["victim"]).StartsWith("red") ? "blue-" : "red-"));   // the shooter named
            // state is set inside the predicate, so the asserts below read the last answer that
            // met the condition; the wait is capped at 60.
            Frames.RunUntil(() => (int)(state = Cheat("getAgentMatchState"))["assignmentsApplied"] >= 6 && (int)state["shotsFired"] > 0
                && state["roster"].Any(t => (float)t["damageTaken"] > 0) && File.Exists(log) && EnemyHit(), "assignments, shots and an enemy's hit", 60);
            Assert.True((bool)state["bridgeHandshake"]);
            Assert.True((int)state["redBeliefs"] > 0 && (int)state["blueBeliefs"] > 0);   // perception posted sightings
            Assert.All(state["roster"], t => Assert.True((bool)t["fromBroker"], (string)t["id"]));
            Assert.True(state["roster"].Select(t => (string)t["intent"]).Distinct().Count() > 1);   // the broker's roles, not one default
            Assert.All(state["roster"], t => Assert.True((float)t["dist"] > 5, (string)t["id"] + " drove"));

            JObject stop = Cheat("stopAgentMatch");
            Assert.False((bool)stop["running"]);
            Assert.All(AgentMatchDirector.s.Roster, d => Assert.False(d.enabled));
        }
    }
}
