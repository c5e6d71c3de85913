using System.Collections.Generic;
using System.Linq;
using Colyseus;
using Zalritor.Net.Colyseus;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Zalritor;

namespace TankOff.Tests
{
    /// <summary>The match steps of a run from the start.</summary>
    public static class MatchSteps
    {
        /// <summary>From the garage: go, then <see cref="ChooseTeam"/>.</summary>
        public static void ToBattle(this GameRun run, string team = "red")
        {
            run.Page.Command("tankoff-garage", "garage-go");
            ChooseTeam(team);
        }

        /// <summary>The map's room on the room server, then the team: the host picks it on the team choice panel
        /// (<paramref name="team"/>), a joiner gets one (null); then the battle.</summary>
        public static void ChooseTeam(string team)
        {
            // Waits for the map scene's Game and the room together: the team panel and the room's
            // name are read only once both exist.
            Frames.RunUntil(() => Game.s != null && Game.s.isPlayLevel && PhotonNetwork.inRoom, "the map's room");
            // Null means a joiner: no panel is clicked, and the game hands out the team itself.
            if (team != null)
            {
                Frames.RunUntil(() => CanvasGame.s.chooseTeamPanel.activeSelf, "the team choice");
                GameRun.Play(0.5);   // the panel takes no click in its first 0.25 s
                // The button is found by name, e.g. "Button_red" for team "red"; invoking onClick
                // skips the input system.
                CanvasGame.s.chooseTeamPanel.transform.Find("Button_" + team).GetComponent<Button>().onClick.Invoke();
            }
            // hasClient as well as Battle, so callers can read Game.s.client right away.
            Frames.RunUntil(() => Game.s.hasClient && Game.s.gameState == GameState.Battle, "the battle");
        }
    }

    /// <summary>A second player in the match the game is in: a plain client of the room server doing what the other
    /// player's game does — its player properties (GameManager.startClient), its tank from the "Player" prefab,
    /// mgNetPlayer's stream of a tank, RPCs on its tank, leaving.</summary>
    public sealed class SecondPlayer
    {
        public readonly PlainClient Client;
        public readonly int ActorId;
        public int ViewId { get; private set; }

        private SecondPlayer(PlainClient client)
        {
            Client = client;
            // Nothing else can be sent until the welcome arrives, because setPlayerProps and the
            // spawn lookup both need its actorNumber.
            Frames.RunUntil(() => client.Last("welcome") != null, "the second player's welcome");
            ActorId = (int)client.Last("welcome")["actorNumber"];
        }

        /// <summary>Joins the game's room on the room server at that port, with its player properties, and spawns its tank.</summary>
        public static SecondPlayer Join(int roomServerPort, string nickname, string team, Vector3 at, string login = null)
        {
            // Reads the game's current room, so the game must already be in a room before Join is
            // called.
            string roomId = PhotonNetwork.room.Name;
            var p = new SecondPlayer(PlainClient.Join("http://127.0.0.1:" + roomServerPort,
                c => c.JoinById<NoState>(roomId, new Dictionary<string, object> { ["nickname"] = nickname })));
            p.Spawn(nickname, team, at, login);
            return p;
        }

        /// <summary>Creates a room on that map as a host's game does (GameManager.connectToRoom's room properties), already in
        /// battle with that much time left, and spawns its tank.</summary>
        public static SecondPlayer Host(int roomServerPort, string nickname, string team, Vector3 at, string map, double timeLeft)
        {
            // Create rather than join: this player becomes the room's first client and so its
            // master.
            var p = new SecondPlayer(PlainClient.Join("http://127.0.0.1:" + roomServerPort,
                c => c.Create<NoState>("zalritor", new Dictionary<string, object> { ["maxClients"] = 12, ["nickname"] = nickname, ["game"] = "zalritor" })));
            // The roster format is the nickname, two spaces, "[0]" and a comma, e.g. "Hana  [0],";
            // M3 looks for "Bob  [0]" in the same property. netVersion comes from the game's own
            // map data, so it matches what the game computes for that map.
            var props = new Dictionary<string, object>
            {
                ["levelName"] = map, ["displayId"] = 4321, ["minLevel"] = 0, ["maxLevel"] = -1, ["netVersion"] = GameData.s.getMapInfo(map).GetNetVersion(false),
                ["roomNicknames"] = nickname + "  [0],", ["roomLogins"] = nickname + ",", ["createdByLevel"] = 0, ["flagCapturesDropBothFlags"] = false,
                ["blueKills"] = 0, ["redKills"] = 0, ["blueFlags"] = 0, ["redFlags"] = 0, ["flagOwner_red"] = "", ["flagOwner_blue"] = "",
                ["basePosNum_red"] = 1, ["basePosNum_blue"] = 1, ["flagPosNum_red"] = 0, ["flagPosNum_blue"] = 0,
                ["curTimeLeft"] = timeLeft, ["curGameState"] = (int)GameState.Battle,
            };
            // The room props go out before the tank, so a game joining later sees a room already
            // in battle.
            p.Client.Send("setRoomProps", new { props });
            p.Spawn(nickname, team, at, null);
            return p;
        }

        /// <summary>
        /// Every player property is sent as a string, the counters included.
        /// </summary>
        private void Spawn(string nickname, string team, Vector3 at, string login)
        {
            var p = this;
            var props = new Dictionary<string, object>
            {
                ["teamName"] = team, ["xpEarned"] = "0", ["killsWon"] = "0", ["deathsDone"] = "0", ["goalsWon"] = "0", ["flagsWon"] = "0",
                ["xp"] = "0", ["login"] = login ?? nickname, ["nickname"] = nickname, ["upgrades"] = "0.0.0.0.0.0.0.", ["drivingCarID"] = "0",
                ["chosenCarNum"] = "1", ["isBot"] = "0",
            };
            // Sent before the instantiate, so the player's team is in the room before its tank is.
            p.Client.Send("setPlayerProps", new { actorId = p.ActorId, props });
            // The rotation is the identity quaternion, (0, 0, 0, 1).
            p.Client.Send("instantiate", new { prefabName = "Player", position = new { at.x, at.y, at.z }, rotation = new { x = 0, y = 0, z = 0, w = 1 } });
            // The tank may be in the welcome's backlog or in a later spawn message; Spawns covers
            // both.
            Frames.RunUntil(() => p.Spawns.Any(s => (int)s["ownerActorId"] == p.ActorId), "the second player's tank");
            // Last, so if there are several spawns for this actor, the newest view id is used.
            p.ViewId = (int)p.Spawns.Last(s => (int)s["ownerActorId"] == p.ActorId)["viewId"];
        }

        /// <summary>The room's properties, as the master's game writes them.</summary>
        public void SetRoomProps(object props) => Client.Send("setRoomProps", new { props });

        /// <summary>The tanks spawned in the room, as the server told this player (those before it joined with its welcome).</summary>
        public List<JObject> Spawns => ((JArray)Client.Last("welcome")["viewBacklog"]).Cast<JObject>().Concat(Client.All("spawn")).ToList();

        /// <summary>Its tank's state as mgNetPlayer streams it: position, rotation, angular velocity, velocity, aim, throttle,
        /// engine throttle, steer, turbo.</summary>
        public void Stream(Vector3 pos, Vector3 vel, float throttle = 0)
        {
            // The array's order and types must match what the decoder expects. The aim point is 50
            // units ahead of the position: a position of (10, 1, 120) aims at (10, 1, 170).
            Client.Send("stream", new
            {
                viewId = ViewId,
                payload = StreamSerializer.Encode(new object[] { pos, Quaternion.identity, Vector3.zero, vel, pos + Vector3.forward * 50, throttle, throttle, 0f, false }),
            });
        }

        /// <summary>The last state another player's tank streamed to this player.</summary>
        public object[] StreamOf(int viewId) => Client.All("stream").Where(m => (int)m["viewId"] == viewId)
            .Select(m => StreamSerializer.Decode((string)m["payload"])).LastOrDefault();

        /// <summary>An RPC on its tank to the others ("Others"), a player ("TargetActor") or the master.</summary>
        public void Rpc(string method, string target, params object[] args) => RpcOn(ViewId, method, target, args);

        /// <summary>An RPC on another player's tank (as a kick is sent on the kicked player's).</summary>
        public void RpcOn(int viewId, string method, string target, params object[] args) => Client.Send("rpc", new { viewId, methodName = method, target, args });

        public void Leave() => Client.Room.Leave();
    }
}
