/*
 * Gives the network tests a shared setting in which to run. NetSession starts the in-process room
 * server on a port probed as free and boots a bare player in a temporary directory, then undoes
 * both in Dispose. ApplyVersionGate has to run before connecting, because it turns on the Colyseus
 * provider. Listener turns each PUN callback into a short string in Calls, which tests wait on
 * through RunUntil and then assert. PlainClient acts as a second player over the Colyseus client
 * and keeps every message of the listed types for Last and All to query.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Colyseus;
using Newtonsoft.Json.Linq;
using TankOff.Backend;
using TankOff.UnityPlayer;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Zalritor.SOA;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TankOff.Tests
{
    /// <summary>The network jobs' setting: the room server in process on a free port and a booted player.</summary>
    public sealed class NetSession : IDisposable
    {
        /// <summary>
        /// The temporary directory the player boots in. Dispose removes it last, after the engine
        /// has been reset.
        /// </summary>
        private readonly TempDir _dir = new TempDir();
        public readonly ColyseusRoomServer Server = new ColyseusRoomServer();

        public NetSession()
        {
            // The port comes from FreePort, and Endpoint reads it back through Server.Port.
            Server.Start(FreePort());
            Frames.BootBare(_dir.Path);
        }

        public string Endpoint => "http://127.0.0.1:" + Server.Port;

        /// <summary>What phpLogin does with a ZALRITOR_RT answer of the version gate: endpoint, room, then the switch.</summary>
        public void ApplyVersionGate()
        {
            // The switch is set last. N4 shows that the switch alone, with no endpoint, leaves the
            // provider offline, so the endpoint and room name must already be in place when it
            // flips.
            Resources.Load<StringVar>("Net/ZalritorRtEndpoint").Value = Endpoint;
            Resources.Load<StringVar>("Net/ZalritorRtRoomName").Value = "zalritor";
            Resources.Load<BoolVar>("Net/UseColyseusProvider").SetValue(true);
        }

        /// <summary>A receiver of the PUN callbacks, registered as GameManager registers itself.</summary>
        public Listener Listen()
        {
            var go = new GameObject("listener");
            // The shim delivers its callbacks to the objects in this list, so the listener
            // receives nothing without this line.
            PhotonNetwork.SendMonoMessageTargets.Add(go);
            return go.AddComponent<Listener>();
        }

        /// <summary>Connects, creates a room and waits for OnJoinedRoom.</summary>
        public Listener CreateRoom(RoomOptions options = null)
        {
            Listener log = Listen();
            PhotonNetwork.ConnectUsingSettings("TankOff");
            // Null options fall back to a four-player room.
            PhotonNetwork.CreateRoom("my room", options ?? new RoomOptions { MaxPlayers = 4 }, TypedLobby.Default);
            // Runs frames until the listener has logged JoinedRoom. The second argument names the
            // awaited step.
            RunUntil(() => log.Calls.Contains("JoinedRoom"), "OnJoinedRoom");
            return log;
        }

        public void RunUntil(Func<bool> done, string what) => Frames.RunUntil(done, what);

        /// <summary>
        /// The order matters: the server stops, then the provider and the message targets are
        /// cleared and the engine is reset. The next test therefore starts with no provider and no
        /// stale listeners.
        /// </summary>
        public void Dispose()
        {
            Server.Dispose();
            NetworkProvider.Current = null;
            PhotonNetwork.SendMonoMessageTargets.Clear();
            Engine.Reset();
            _dir.Dispose();
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free loopback port. The probe is stopped so that
        /// the server can bind that port.
        /// </summary>
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    /// <summary>Records the PUN callbacks the provider sends, as GameManager and LobbyUIBridge receive them.</summary>
    public class Listener : Photon.PunBehaviour
    {
        /// <summary>
        /// Every callback appends one entry in arrival order, for example "PlayerConnected 2" or
        /// "Failed ExceptionOnConnect".
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        /// <summary>
        /// When this is true, a disconnect while in a room also leaves it, so the log ends with
        /// "Disconnected" and then "LeftRoom".
        /// </summary>
        public bool LeaveOnDisconnect;

        public override void OnConnectedToMaster() => Calls.Add("ConnectedToMaster");
        public override void OnJoinedRoom() => Calls.Add("JoinedRoom");
        public override void OnLeftRoom() => Calls.Add("LeftRoom");
        public override void OnFailedToConnectToPhoton(DisconnectCause cause) => Calls.Add("Failed " + cause);
        public override void OnReceivedRoomListUpdate() => Calls.Add("RoomList");
        public override void OnPhotonPlayerConnected(PhotonPlayer p) => Calls.Add("PlayerConnected " + p.ID);
        public override void OnPhotonPlayerDisconnected(PhotonPlayer p) => Calls.Add("PlayerDisconnected " + p.ID);
        /// <summary>
        /// Both ids are read with ?. so that a null player still logs. When actor 3 takes over, the
        /// entry reads "MasterSwitched 3, masterClient 3".
        /// </summary>
        public override void OnMasterClientSwitched(PhotonPlayer p) => Calls.Add("MasterSwitched " + p?.ID + ", masterClient " + PhotonNetwork.masterClient?.ID);
        public override void OnPhotonCustomRoomPropertiesChanged(Hashtable props) => Calls.Add("RoomProps");

        public override void OnDisconnectedFromPhoton()
        {
            Calls.Add("Disconnected");
            if (LeaveOnDisconnect && PhotonNetwork.room != null) PhotonNetwork.LeaveRoom(); // as GameManager does
        }

        /// <summary>
        /// The array holds the event code, its content and the sender. Code 7 with "hi" from actor
        /// 2 logs "Event 7 hi from 2".
        /// </summary>
        private void OnEvent(object[] e) => Calls.Add("Event " + e[0] + " " + e[1] + " from " + e[2]);
        private void OnOwnershipTransfered(PhotonView v) => Calls.Add("Ownership " + v.viewID + " " + v.ownerId);
        /// <summary>
        /// The dictionary indexer throws if the matchId or xpDelta key is missing.
        /// </summary>
        private void OnMatchResultColyseus(Dictionary<string, object> r) => Calls.Add("MatchResult " + r["matchId"] + " xp " + r["xpDelta"]);
    }

    /// <summary>A second player: a plain client of the Colyseus SDK stand-in that logs what the server sends it.</summary>
    public sealed class PlainClient
    {
        public ColyseusRoom<NoState> Room;
        /// <summary>
        /// Holds each received message of a subscribed type, together with that type, in arrival
        /// order.
        /// </summary>
        public readonly List<(string Type, JObject Message)> Got = new List<(string, JObject)>();

        public static PlainClient Join(NetSession s, Func<ColyseusClient, Task<ColyseusRoom<NoState>>> join) => Join(s.Endpoint, join);

        public static PlainClient Join(string endpoint, Func<ColyseusClient, Task<ColyseusRoom<NoState>>> join)
        {
            // The callback chooses Create or JoinById. Frames run until the task completes, and
            // task.Result rethrows the error if the join failed.
            Task<ColyseusRoom<NoState>> task = join(new ColyseusClient(endpoint));
            Frames.RunUntil(() => task.IsCompleted, "the plain client's join");
            var client = new PlainClient { Room = task.Result };
            // Only these eleven types are recorded; messages of any other type are not kept. The
            // handlers are attached after the join completes.
            foreach (string type in new[] { "welcome", "roster", "roomState", "spawn", "despawn", "rpc", "stream", "event", "ownership", "masterSwitched", "matchResult" })
                client.Room.OnMessage<JObject>(type, m => client.Got.Add((type, m)));
            return client;
        }

        /// <summary>
        /// Returns null when no message of that type has arrived, because LastOrDefault yields a
        /// default tuple whose Message is null.
        /// </summary>
        public JObject Last(string type) => Got.LastOrDefault(g => g.Type == type).Message;
        public List<JObject> All(string type) => Got.Where(g => g.Type == type).Select(g => g.Message).ToList();
        public void Send(string type, object message) => Room.Send(type, message);
    }
}
