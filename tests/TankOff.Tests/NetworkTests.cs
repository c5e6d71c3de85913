/*
 * Drives the PUN-style PhotonNetwork API against NetSession's room server. PlainClient stands in
 * for a second player, while Listener and NetProbe log what arrives on the local side. N1 checks
 * that the version gate swaps the no-op provider for the Colyseus one and that the room list shows
 * the room with its properties. N2 covers creating rooms, joining by id, leaving, failed joins,
 * disconnecting and the master handover. N3 covers spawning, RPC routing, streams, properties,
 * events, ownership, ping and the round result, and N4 covers the offline provider with no server.
 * Each wait runs frames until a logged condition holds, and assertions then read the state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Colyseus;
using TankOff.UnityPlayer;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Zalritor.Net.Colyseus;
using Zalritor.SOA;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TankOff.Tests
{
    /// <summary>N1–N4: the PUN shim (012) over the Colyseus provider (001) against the room server, and offline.</summary>
    public class NetworkTests
    {
        /// <summary>
        /// Builds the dictionaries used for join options and message payloads. A duplicate key
        /// makes ToDictionary throw.
        /// </summary>
        private static Dictionary<string, object> Options(params (string Key, object Value)[] entries) => entries.ToDictionary(e => e.Key, e => e.Value);

        /// <summary>
        /// Builds the Hashtable form that SetCustomProperties takes for room and player properties.
        /// </summary>
        private static Hashtable Props(params (string Key, object Value)[] entries)
        {
            var props = new Hashtable();
            foreach (var (key, value) in entries) props.Add(key, value);
            return props;
        }

        [Fact]
        public void N1_VersionGateInstallsTheProviderWhichConnectsAndListsTheRooms()
        {
            using var s = new NetSession();
            // Before the gate runs, the current provider is the no-op one.
            Assert.IsType<NoOpProvider>(NetworkProvider.Current);
            s.ApplyVersionGate();
            Assert.IsType<ColyseusProvider>(NetworkProvider.Current);

            var host = PlainClient.Join(s, c => c.Create<NoState>("zalritor", Options(("maxClients", 8), ("game", "zalritor"))));
            host.Send("setRoomProps", new { props = Options(("levelName", "Desert"), ("displayId", 4321), ("tags", new[] { "ctf" })) });
            // A room of another type. The single-room assertion below requires the list to leave
            // it out.
            PlainClient.Join(s, c => c.Create<NoState>("airwars", null));

            Listener log = s.Listen();
            PhotonNetwork.ConnectUsingSettings("TankOff");
            // The list can arrive before the room's properties, so the wait is on levelName rather
            // than on the list alone.
            s.RunUntil(() => PhotonNetwork.GetRoomList().Any(r => r.CustomProperties["levelName"] != null), "the listed room's properties");

            Assert.True(PhotonNetwork.connected);
            Assert.Equal("ConnectedToMaster", log.Calls[0]);
            RoomInfo room = Assert.Single(PhotonNetwork.GetRoomList());
            // The listed name is the server's room id. The count of 1 is the host, and the maximum
            // of 8 comes from maxClients.
            Assert.Equal((host.Room.RoomId, 1, 8), (room.Name, room.PlayerCount, room.MaxPlayers));
            Assert.Equal("Desert", room.CustomProperties["levelName"]);
            // The properties keep their shape on the way through: 4321 stays an int, and the
            // string array arrives as object[].
            Assert.Equal(4321, room.CustomProperties["displayId"]);
            Assert.Equal(new object[] { "ctf" }, room.CustomProperties["tags"]);
            // A key that was never set reads as null instead of throwing.
            Assert.Null(room.CustomProperties["minLevel"]);
            Assert.Contains("RoomList", log.Calls);
        }

        [Fact]
        public void N2_CreateJoinByIdLeaveAndTheMasterSwitchWithASecondPlayer()
        {
            using var s = new NetSession();
            s.ApplyVersionGate();
            var options = new RoomOptions { MaxPlayers = 4 };
            options.CustomRoomProperties.Add("levelName", "Arena");
            Listener log = s.CreateRoom(options);
            Assert.True(PhotonNetwork.inRoom && PhotonNetwork.isMasterClient);
            // The creator of the room is actor 1.
            Assert.Equal(1, PhotonNetwork.player.ID);
            string roomId = PhotonNetwork.room.Name;

            var bob = PlainClient.Join(s, c => c.JoinById<NoState>(roomId, Options(("nickname", "Bob"))));
            s.RunUntil(() => log.Calls.Contains("PlayerConnected 2") && bob.Last("welcome") != null, "Bob in the roster");
            Assert.Equal("Bob", PhotonNetwork.otherPlayers.Single().NickName);
            // Bob joins second, so he is actor 2.
            Assert.Equal(2, (int)bob.Last("welcome")["actorNumber"]);
            // The provider sends the created room's properties right after joining: Bob has them at his
            // welcome or, when he was quicker, in the room state that follows.
            s.RunUntil(() => (string)bob.Last("welcome")["roomProps"]["levelName"] == "Arena"
                || bob.All("roomState").Any(m => (string)m["props"]?["levelName"] == "Arena"), "the room's properties on Bob's side");

            // Leaving is synchronous: inRoom is false and LeftRoom is logged without any wait.
            PhotonNetwork.LeaveRoom();
            Assert.False(PhotonNetwork.inRoom);
            Assert.Equal("LeftRoom", log.Calls.Last());
            s.RunUntil(() => bob.Last("masterSwitched") != null, "the master switch on Bob's side");
            // With actor 1 gone, the server makes Bob, actor 2, the master.
            Assert.Equal(2, (int)bob.Last("masterSwitched")["newMasterActorId"]);

            PhotonNetwork.JoinRoom(roomId);
            s.RunUntil(() => log.Calls.Count(c => c == "JoinedRoom") == 2, "the join by id");
            // Rejoining gives a new actor number, 3, not the old 1, and Bob stays master.
            Assert.Equal((3, false, 2), (PhotonNetwork.player.ID, PhotonNetwork.isMasterClient, PhotonNetwork.masterClient.ID));
            Assert.Equal("Arena", PhotonNetwork.room.CustomProperties["levelName"]);

            bob.Room.Leave();
            s.RunUntil(() => log.Calls.Contains("PlayerDisconnected 2"), "Bob leaving");
            // After Bob leaves, actor 3 takes over. The listener logs masterClient as 3 as well,
            // so it is already updated when the callback runs.
            Assert.Contains("MasterSwitched 3, masterClient 3", log.Calls);
            Assert.True(PhotonNetwork.isMasterClient);
            // The player list shrinks to the local player, as the same object.
            Assert.Same(PhotonNetwork.player, PhotonNetwork.playerList.Single());
        }

        [Fact]
        public void N2_NextRoomStartsCleanAFailedJoinIsReportedAndDisconnectMayLeaveFromItsCallback()
        {
            using var s = new NetSession();
            s.ApplyVersionGate();
            Listener log = s.Listen();
            PhotonNetwork.ConnectUsingSettings("TankOff");
            var bob = PlainClient.Join(s, c => c.Create<NoState>("zalritor", Options(("game", "zalritor"))));
            bob.Send("setRoomProps", new { props = Options(("levelName", "Arena"), ("spawns", Options(("red", 1))), ("order", new[] { 3, 1 })) });

            PhotonNetwork.JoinRoom(bob.Room.RoomId);
            s.RunUntil(() => log.Calls.Contains("JoinedRoom"), "the join");
            // A nested dictionary arrives as a Hashtable. ToInt32 accepts either an int or a long
            // for its number.
            var spawns = Assert.IsType<Hashtable>(PhotonNetwork.room.CustomProperties["spawns"]);
            Assert.Equal(1, System.Convert.ToInt32(spawns["red"]));
            // Numbers inside arrays come back as long, as 3L and 1L.
            Assert.Equal(new object[] { 3L, 1L }, PhotonNetwork.room.CustomProperties["order"]);

            // Creating a room from inside another one moves the player into the new room. The
            // previous room's properties must not carry over.
            PhotonNetwork.CreateRoom("next", new RoomOptions(), TypedLobby.Default);
            s.RunUntil(() => log.Calls.Count(c => c == "JoinedRoom") == 2, "the new room");
            Assert.NotEqual(bob.Room.RoomId, PhotonNetwork.room.Name);
            Assert.Null(PhotonNetwork.room.CustomProperties["levelName"]);

            PhotonNetwork.JoinRoom("no-such-room");
            // A join with an unknown id is reported through OnFailedToConnectToPhoton with
            // ExceptionOnConnect.
            s.RunUntil(() => log.Calls.Contains("Failed ExceptionOnConnect"), "the failed join");

            PhotonNetwork.CreateRoom("again", new RoomOptions(), TypedLobby.Default);
            s.RunUntil(() => log.Calls.Count(c => c == "JoinedRoom") == 3, "the third room");
            // Disconnect is synchronous here. Its callback leaves the room, so the last two
            // entries are Disconnected and then LeftRoom.
            log.LeaveOnDisconnect = true;
            PhotonNetwork.Disconnect();
            Assert.Equal(new[] { "Disconnected", "LeftRoom" }, log.Calls.Skip(log.Calls.Count - 2));
            Assert.False(PhotonNetwork.inRoom || PhotonNetwork.connected);
        }

        [Fact]
        public void N3_SpawnRpcStreamPropertiesEventsOwnershipPingAndTheRoundResult()
        {
            using var s = new NetSession();
            GameObject tank = Engine.CreatePrefab("Tank");
            PhotonView prefabView = tank.AddComponent<PhotonView>();
            NetProbe prefabProbe = tank.AddComponent<NetProbe>();
            // Makes the prefab's view observe the probe by setting the private _observed field, so
            // the probe takes part in streaming.
            typeof(PhotonView).GetField("_observed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(prefabView, new MonoBehaviour[] { prefabProbe });
            var registry = ScriptableObject.CreateInstance<NetworkPrefabRegistry>();
            // Fills the registry's private entry list with the name "Tank". The registry is
            // registered at the resource path before the gate and the room are set up.
            typeof(NetworkPrefabRegistry).GetField("_entries", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(registry, new[] { new NetworkPrefabRegistry.Entry { name = "Tank", prefab = tank } });
            Engine.RegisterResource("Net/NetworkPrefabRegistry", registry);
            s.ApplyVersionGate();
            Listener log = s.CreateRoom();
            string roomId = PhotonNetwork.room.Name;
            var bob = PlainClient.Join(s, c => c.JoinById<NoState>(roomId, Options(("nickname", "Bob"))));
            s.RunUntil(() => PhotonNetwork.otherPlayers.Length == 1, "Bob in the roster");
            PhotonPlayer bobPlayer = PhotonNetwork.otherPlayers[0];

            // Spawn: ours at once under a pending id, rebound by the server's echo; Bob's arrives as a remote view.
            GameObject mine = PhotonNetwork.Instantiate("Tank", new Vector3(1, 0, 0), Quaternion.identity, 0, null);
            PhotonView view = mine.GetComponent<PhotonView>();
            NetProbe probe = mine.GetComponent<NetProbe>();
            // A local spawn has a negative, pending id until the server echoes it back. The probe
            // logs the instantiate and then the rebound to the final positive id.
            Assert.True(view.viewID < 0 && view.isMine);
            s.RunUntil(() => view.viewID > 0, "the spawn echo");
            Assert.Equal(new[] { "Instantiate by 1", "Rebound " + view.viewID }, probe.Calls);
            // Bob's spawn message reaches this side as a view owned by actor 2, at the position he
            // sent.
            bob.Send("instantiate", new { prefabName = "Tank", position = new { x = 5, y = 0, z = 0 }, rotation = new { x = 0, y = 0, z = 0, w = 1 } });
            s.RunUntil(() => Object.FindObjectsOfType<PhotonView>().Any(v => v.ownerId == 2), "Bob's tank");
            PhotonView bobView = Object.FindObjectsOfType<PhotonView>().Single(v => v.ownerId == 2);
            Assert.False(bobView.isMine);
            Assert.Equal(new Vector3(5, 0, 0), bobView.transform.position);
            Assert.Equal("Instantiate by 2", bobView.GetComponent<NetProbe>().Calls.Single());

            // RPCs: All runs here at once and is not echoed back; Others, a player and the master are routed by the server.
            view.RPC("Hit", PhotonTargets.All, 7);
            Assert.Equal("Hit 7 from 1", probe.Calls.Last());
            view.RPC("Hit", PhotonTargets.Others, 6);
            view.RPC("Hit", PhotonTargets.MasterClient, 3);
            view.RPC("Hit", bobPlayer, 4);
            bob.Send("rpc", new { viewId = view.viewID, methodName = "Hit", target = "TargetActor", targetActorId = 1, args = new object[] { 5 } });
            s.RunUntil(() => probe.Calls.Count(c => c.StartsWith("Hit")) == 3 && bob.All("rpc").Count == 3, "the RPCs");
            Assert.Equal(new[] { "Hit 3 from 1", "Hit 5 from 2", "Hit 7 from 1" }, probe.Calls.Where(c => c.StartsWith("Hit")).OrderBy(c => c));
            Assert.Equal(new[] { 4, 6, 7 }, bob.All("rpc").Select(r => (int)r["args"][0]).OrderBy(a => a));

            // Streams: our observed component writes at the send rate; Bob's stream moves his tank here.
            probe.Speed = 12.5f;
            // Decodes the last stream payload Bob received for the local view. It stays null until
            // one arrives.
            object[] Streamed() => bob.All("stream").Where(m => (int)m["viewId"] == view.viewID).Select(m => StreamSerializer.Decode((string)m["payload"])).LastOrDefault();
            // The wait is on 12.5 because earlier payloads may still carry the old speed.
            s.RunUntil(() => Streamed()?[0] is 12.5f, "our stream");
            // The payload holds speed and then position, the order in which OnPhotonSerializeView
            // writes them.
            Assert.Equal(new object[] { 12.5f, new Vector3(1, 0, 0) }, Streamed());
            // Bob's payload is read by his tank's probe, which sets speed 3.5 and moves the tank
            // to (5, 0, 2).
            bob.Send("stream", new { viewId = bobView.viewID, payload = StreamSerializer.Encode(new object[] { 3.5f, new Vector3(5, 0, 2) }) });
            s.RunUntil(() => bobView.GetComponent<NetProbe>().Speed == 3.5f, "Bob's stream");
            Assert.Equal(new Vector3(5, 0, 2), bobView.transform.position);

            // Room and player properties, events, ownership, ping.
            PhotonNetwork.room.SetCustomProperties(Props(("blueKills", 2)));
            PhotonNetwork.player.SetCustomProperties(Props(("chosenCarNum", "2")));
            bob.Send("setPlayerProps", new { actorId = 2, props = Options(("teamName", "red")) });
            // An event with code 198 sent to All also reaches the sender, which logs "Event 198 2
            // from 1".
            NetworkProvider.Current.RaiseEvent(198, 2, RaiseEventTarget.All, false);
            bob.Send("raiseEvent", new { code = 7, content = "hi", target = "Others", cache = false });
            view.TransferOwnership(2);
            s.RunUntil(() => log.Calls.Contains("Ownership " + view.viewID + " 2") && log.Calls.Contains("Event 7 hi from 2")
                && PhotonNetwork.GetPing() > 0 && "red".Equals(PhotonNetwork.otherPlayers[0].CustomProperties["teamName"]), "props, events, ownership and ping");
            Assert.Contains("RoomProps", log.Calls);
            Assert.Contains("Event 198 2 from 1", log.Calls);
            Assert.Equal(2, (int)bob.Last("roomState")["props"]["blueKills"]);
            // The first roster entry is the local player, actor 1, which carries the chosenCarNum
            // property.
            Assert.Equal("2", (string)bob.Last("roster")["players"][0]["props"]["chosenCarNum"]);
            Assert.Equal((198, 1), ((int)bob.Last("event")["code"], (int)bob.Last("event")["senderActorId"]));
            Assert.Equal(2, (int)bob.Last("ownership")["newOwnerActorId"]);
            // Once ownership has gone to actor 2, the view is no longer the local player's.
            Assert.False(view.isMine);

            // The master's round clock runs out: each player gets its round result.
            PhotonNetwork.player.SetCustomProperties(Props(("xpEarned", "40")));
            // The time left is first set to 30 and then to -0.5. The result arrives after that
            // second value.
            PhotonNetwork.room.SetCustomProperties(Props(("curTimeLeft", 30.0)));
            PhotonNetwork.room.SetCustomProperties(Props(("curTimeLeft", -0.5)));
            s.RunUntil(() => log.Calls.Any(c => c.StartsWith("MatchResult")), "the round result");
            // matchId is the room id followed by "-1", and xpDelta is the 40 taken from xpEarned.
            Assert.Equal("MatchResult " + roomId + "-1 xp 40", log.Calls.Single(c => c.StartsWith("MatchResult")));

            // Bob leaves: his tank goes.
            bob.Room.Leave();
            // The ! operator on a Unity object is true once it is destroyed, so this waits for the
            // tank's removal.
            s.RunUntil(() => !bobView, "Bob's tank removed");
        }

        [Fact]
        public void N4_OfflineProviderAnswersConsistently()
        {
            using var dir = new TempDir();
            Frames.BootBare(dir.Path);
            // Clearing the provider first means the check below shows what the switch alone
            // produces.
            NetworkProvider.Current = null;
            Resources.Load<BoolVar>("Net/UseColyseusProvider").SetValue(true); // the switch without an endpoint: stays offline
            Assert.IsType<NoOpProvider>(NetworkProvider.Current);
            Engine.RegisterResource("Crate", Engine.CreatePrefab("Crate"));

            PhotonNetwork.ConnectUsingSettings("TankOff");
            PhotonNetwork.CreateRoom("solo", new RoomOptions(), TypedLobby.Default);
            // Neither connecting nor creating a room changes the offline state.
            Assert.Equal((false, ConnectionState.Disconnected, false), (PhotonNetwork.connected, PhotonNetwork.connectionState, PhotonNetwork.inRoom));
            Assert.Null(PhotonNetwork.room);
            Assert.True(PhotonNetwork.isMasterClient);
            Assert.Same(PhotonNetwork.player, PhotonNetwork.masterClient);
            Assert.Equal(new[] { PhotonNetwork.player }, PhotonNetwork.playerList);
            Assert.Empty(PhotonNetwork.otherPlayers);
            Assert.Empty(PhotonNetwork.GetRoomList());
            // Offline, Instantiate still creates a registered prefab at the given position, and an
            // unknown name gives null.
            Assert.Equal(new Vector3(1, 2, 3), PhotonNetwork.Instantiate("Crate", new Vector3(1, 2, 3), Quaternion.identity).transform.position);
            Assert.Null(PhotonNetwork.Instantiate("Missing", Vector3.zero, Quaternion.identity));
            Engine.Frame();
            Assert.Empty(Engine.Exceptions);
            // There is no NetSession here to clear the provider, so the test clears it itself.
            NetworkProvider.Current = null;
        }
    }

    /// <summary>A networked script on the test prefab, as mgNetPlayer is on the player.</summary>
    public class NetProbe : Photon.PhotonMonoBehaviour
    {
        public readonly List<string> Calls = new List<string>();
        public float Speed;

        /// <summary>
        /// The sender id logs as "Instantiate by 1" for a local spawn and "Instantiate by 2" for
        /// Bob's.
        /// </summary>
        public override void OnPhotonInstantiate(PhotonMessageInfo info) => Calls.Add("Instantiate by " + info.sender?.ID);
        /// <summary>
        /// Called by name when the pending view id is replaced by the server's id.
        /// </summary>
        private void OnPhotonViewIdRebound(int viewId) => Calls.Add("Rebound " + viewId);

        [PunRPC]
        private void Hit(int damage, PhotonMessageInfo info) => Calls.Add("Hit " + damage + " from " + info.sender?.ID);

        /// <summary>
        /// Reading has to mirror writing: a float and then a Vector3. The casts throw if a payload
        /// holds other types or a different order.
        /// </summary>
        public override void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            if (stream.isWriting)
            {
                stream.SendNext(Speed);
                stream.SendNext(transform.position);
            }
            else
            {
                Speed = (float)stream.ReceiveNext();
                transform.position = (Vector3)stream.ReceiveNext();
            }
        }
    }
}
