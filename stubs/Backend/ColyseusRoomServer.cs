// Stand-in for the Colyseus room server the game's ColyseusProvider plays on: matchmaking for the SDK's
// create / joinById / joinOrCreate (HTTP POST /matchmake/<method>/<name or id> → seat reservation, then a
// WebSocket /<roomId>?sessionId=<id>), actor numbers and the master client, every message of the provider's
// protocol (JSON frames {"type","message"}), and GET /rooms?roomName= listing each room with its room
// properties as metadata. Rooms, players, views and cached events live in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TankOff.Backend
{
    public sealed class ColyseusRoomServer : LoopbackServer
    {
        public const int DefaultPort = 2567;

        private sealed class Client
        {
            public string SessionId;
            public int ActorId;
            public string Nickname;
            public JObject Props = new JObject();
            public WebSocket Socket;
            public readonly Channel<string> Outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        }

        private sealed class GameRoom
        {
            public string Id, Name, Game;
            public int MaxClients, Reserved, NextActor = 1, NextViewId = 1, Round;
            public int? Master;
            public double TimeLeft;
            public readonly JObject Props = new JObject();
            public readonly List<Client> Clients = new List<Client>();
            public readonly List<JObject> Views = new List<JObject>();
            public readonly JArray CachedEvents = new JArray();
            public bool Locked => Clients.Count + Reserved >= MaxClients;
        }

        private readonly object _gate = new object();
        private readonly Dictionary<string, GameRoom> _rooms = new Dictionary<string, GameRoom>();
        private readonly Dictionary<string, (GameRoom Room, JObject Options)> _seats = new Dictionary<string, (GameRoom, JObject)>();

        public override void Dispose()
        {
            base.Dispose();
            lock (_gate)
                foreach (Client c in _rooms.Values.SelectMany(r => r.Clients)) c.Socket.Abort();
        }

        protected override async Task Handle(HttpListenerContext ctx)
        {
            string[] path = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
            if (ctx.Request.IsWebSocketRequest && path.Length == 1)
                await Connect(ctx, path[0], ctx.Request.QueryString["sessionId"]);
            else if (ctx.Request.HttpMethod == "GET" && path.Length == 1 && path[0] == "rooms")
                await Reply(ctx, 200, ListRooms(ctx.Request.QueryString["roomName"]));
            else if (ctx.Request.HttpMethod == "POST" && path.Length == 3 && path[0] == "matchmake")
            {
                string body = await ReadBody(ctx.Request);
                var (status, reply) = MatchMake(path[1], Uri.UnescapeDataString(path[2]), body.Length > 0 ? JObject.Parse(body) : new JObject());
                await Reply(ctx, status, reply.ToString(Formatting.None));
            }
            else await Reply(ctx, 404, Error(404, "no route " + ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath).ToString(Formatting.None));
        }

        private string ListRooms(string roomName)
        {
            lock (_gate)
                return new JArray(_rooms.Values.Where(r => roomName == null || r.Name == roomName).Select(r => new JObject
                {
                    ["roomId"] = r.Id, ["name"] = r.Name, ["clients"] = r.Clients.Count, ["maxClients"] = r.MaxClients,
                    ["locked"] = r.Locked, ["metadata"] = r.Props.DeepClone(),
                })).ToString(Formatting.None);
        }

        private (int, JObject) MatchMake(string method, string target, JObject options)
        {
            lock (_gate)
            {
                string game = (string)options["game"] ?? "";
                GameRoom room;
                switch (method)
                {
                    case "create":
                        room = NewRoom(target, game, options);
                        break;
                    case "joinById":
                        if (!_rooms.TryGetValue(target, out room)) return (404, Error(4212, "room \"" + target + "\" not found"));
                        if (room.Locked) return (409, Error(4212, "room \"" + target + "\" is locked"));
                        break;
                    case "joinOrCreate":
                        room = _rooms.Values.FirstOrDefault(r => r.Name == target && r.Game == game && !r.Locked) ?? NewRoom(target, game, options);
                        break;
                    // Colyseus also offers a "join" matchmaking method that only joins an existing
                    // room, and a "reconnect" method. Here both fall through to this 404 with code
                    // 4210.
                    default:
                        return (404, Error(4210, "no matchmake method \"" + method + "\""));
                }
                string sessionId = NewId();
                // The reserved seat keeps the room locked against extra joins and keeps it listed
                // until its WebSocket connects (Remove deletes a room only once Reserved is back
                // to 0), and nothing here ever expires it. Colyseus drops a seat reservation that
                // isn't claimed within its reservation time.
                room.Reserved++;
                _seats[sessionId] = (room, options);
                return (200, new JObject { ["room"] = new JObject { ["roomId"] = room.Id, ["name"] = room.Name }, ["sessionId"] = sessionId });
            }
        }

        private GameRoom NewRoom(string name, string game, JObject options)
        {
            // A room takes 16 clients unless the options give maxClients. A Colyseus room's
            // maxClients is unlimited unless its room class sets it.
            var room = new GameRoom { Id = NewId(), Name = name, Game = game, MaxClients = (int?)options["maxClients"] ?? 16 };
            _rooms[room.Id] = room;
            return room;
        }

        private async Task Connect(HttpListenerContext ctx, string roomId, string sessionId)
        {
            (GameRoom Room, JObject Options) seat = default;
            lock (_gate)
                if (sessionId == null || !_seats.Remove(sessionId, out seat) || seat.Room.Id != roomId) seat = default;
            if (seat.Room == null)
            {
                await Reply(ctx, 404, Error(4212, "no seat reserved for this session in room " + roomId).ToString(Formatting.None));
                return;
            }
            GameRoom room = seat.Room;
            var client = new Client { SessionId = sessionId, Nickname = (string)seat.Options["nickname"] ?? "" };
            try { client.Socket = (await ctx.AcceptWebSocketAsync(null)).WebSocket; }
            catch (Exception)
            {
                lock (_gate) room.Reserved--;
                throw;
            }
            Task pump = Pump(client);
            lock (_gate)
            {
                room.Reserved--;
                client.ActorId = room.NextActor++;
                room.Master ??= client.ActorId;
                room.Clients.Add(client);
                Send(client, "welcome", new JObject
                {
                    ["actorNumber"] = client.ActorId, ["isMaster"] = room.Master == client.ActorId, ["master"] = room.Master,
                    ["roomProps"] = room.Props.DeepClone(), ["maxPlayers"] = room.MaxClients, ["roster"] = Roster(room)["players"],
                    ["viewBacklog"] = new JArray(room.Views.Select(v => v.DeepClone())), ["cachedEvents"] = room.CachedEvents.DeepClone(),
                });
                Broadcast(room, "roster", Roster(room));
            }
            WebSocketCloseStatus? closed = await ReceiveLoop(room, client);
            lock (_gate) Remove(room, client);
            client.Outbox.Writer.TryComplete();
            await pump;
            try
            {
                if (client.Socket.State == WebSocketState.CloseReceived)
                    await client.Socket.CloseOutputAsync(closed ?? WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception) { }
            client.Socket.Dispose();
        }

        private async Task<WebSocketCloseStatus?> ReceiveLoop(GameRoom room, Client client)
        {
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult r;
                try { r = await client.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None); }
                catch (Exception) { return null; }
                if (r.MessageType == WebSocketMessageType.Close) return r.CloseStatus;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                string json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                try
                {
                    JObject m = JObject.Parse(json);
                    lock (_gate) OnMessage(room, client, (string)m["type"], m["message"] as JObject ?? new JObject());
                }
                catch (Exception ex) { Console.Error.WriteLine("ColyseusRoomServer: bad message from actor " + client.ActorId + ": " + ex.Message); }
            }
        }

        private static async Task Pump(Client client)
        {
            try
            {
                await foreach (string json in client.Outbox.Reader.ReadAllAsync())
                    await client.Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception) { /* the connection is gone; its receive loop ends it */ }
        }

        private void OnMessage(GameRoom room, Client from, string type, JObject msg)
        {
            switch (type)
            {
                case "instantiate":
                    var view = new JObject
                    {
                        ["viewId"] = room.NextViewId++, ["ownerActorId"] = from.ActorId, ["prefabName"] = msg["prefabName"],
                        ["position"] = msg["position"], ["rotation"] = msg["rotation"], ["data"] = msg["data"],
                    };
                    room.Views.Add(view);
                    Broadcast(room, "spawn", view); // the owner too: the echo rebinds its pending view
                    break;
                case "rpc":
                    // "All" already ran on the sender; "AllViaServer" comes back to it.
                    string target = (string)msg["target"];
                    var rpc = new JObject { ["viewId"] = msg["viewId"], ["methodName"] = msg["methodName"], ["args"] = msg["args"], ["senderActorId"] = from.ActorId };
                    foreach (Client c in room.Clients)
                        if (target == "AllViaServer" || (target == "All" || target == "Others") && c != from
                            || target == "MasterClient" && c.ActorId == room.Master || target == "TargetActor" && c.ActorId == (int?)msg["targetActorId"])
                            Send(c, "rpc", rpc);
                    break;
                case "stream":
                    Broadcast(room, "stream", new JObject { ["viewId"] = msg["viewId"], ["payload"] = msg["payload"], ["senderActorId"] = from.ActorId }, from);
                    break;
                case "setRoomProps":
                    var changed = msg["props"] as JObject ?? new JObject();
                    Merge(room.Props, changed);
                    Broadcast(room, "roomState", new JObject { ["props"] = changed });
                    if (changed["curTimeLeft"] is JValue timeLeft && (timeLeft.Type == JTokenType.Float || timeLeft.Type == JTokenType.Integer))
                        TrackRoundClock(room, (double)timeLeft);
                    break;
                case "setPlayerProps":
                    Client owner = room.Clients.FirstOrDefault(c => c.ActorId == (int?)msg["actorId"]) ?? from;
                    Merge(owner.Props, msg["props"] as JObject);
                    Broadcast(room, "roster", Roster(room));
                    break;
                case "raiseEvent":
                    string to = (string)msg["target"];
                    var ev = new JObject { ["code"] = msg["code"], ["content"] = msg["content"], ["senderActorId"] = from.ActorId };
                    if ((bool?)msg["cache"] == true) room.CachedEvents.Add(ev.DeepClone());
                    foreach (Client c in room.Clients)
                        if (to == "Others" ? c != from : to != "MasterClient" || c.ActorId == room.Master) Send(c, "event", ev);
                    break;
                case "transferOwnership":
                    JObject owned = room.Views.FirstOrDefault(v => (int)v["viewId"] == (int?)msg["viewId"]);
                    if (owned == null) break;
                    owned["ownerActorId"] = msg["newOwnerActorId"];
                    Broadcast(room, "ownership", new JObject { ["viewId"] = owned["viewId"], ["newOwnerActorId"] = owned["ownerActorId"] });
                    break;
                case "ping":
                    Send(from, "pong", new JObject());
                    break;
                default:
                    Console.Error.WriteLine("ColyseusRoomServer: unknown message type \"" + type + "\" from actor " + from.ActorId);
                    break;
            }
        }

        /// <summary>The master runs the round clock (room property curTimeLeft): when it runs out,
        /// each player gets its result for the round from its own player properties.</summary>
        private void TrackRoundClock(GameRoom room, double timeLeft)
        {
            bool ended = room.TimeLeft > 0 && timeLeft <= 0;
            room.TimeLeft = timeLeft;
            if (!ended) return;
            room.Round++;
            foreach (Client c in room.Clients)
                Send(c, "matchResult", new JObject
                {
                    ["matchId"] = room.Id + "-" + room.Round, ["actorNumber"] = c.ActorId, ["team"] = c.Props["teamName"],
                    ["xpDelta"] = IntProp(c, "xpEarned"), ["kills"] = IntProp(c, "killsWon"), ["deaths"] = IntProp(c, "deathsDone"),
                    ["flags"] = IntProp(c, "flagsWon"), ["goals"] = IntProp(c, "goalsWon"),
                });
        }

        private void Remove(GameRoom room, Client client)
        {
            if (!room.Clients.Remove(client)) return;
            List<JObject> gone = room.Views.Where(v => (int)v["ownerActorId"] == client.ActorId).ToList();
            foreach (JObject view in gone) room.Views.Remove(view);
            if (room.Clients.Count == 0)
            {
                room.Master = null;
                if (room.Reserved == 0) _rooms.Remove(room.Id);
                return;
            }
            if (room.Master == client.ActorId)
            {
                room.Master = room.Clients[0].ActorId;
                Broadcast(room, "masterSwitched", new JObject { ["newMasterActorId"] = room.Master });
            }
            Broadcast(room, "roster", Roster(room));
            // after the roster: the players' games clean up after the leaver (OnPhotonPlayerDisconnected) before its views go
            foreach (JObject view in gone) Broadcast(room, "despawn", new JObject { ["viewId"] = view["viewId"] });
        }

        private static JObject Roster(GameRoom room) => new JObject
        {
            ["players"] = new JArray(room.Clients.Select(c => new JObject
            {
                ["actorId"] = c.ActorId, ["sessionId"] = c.SessionId, ["nickname"] = c.Nickname, ["props"] = c.Props.DeepClone(),
            })),
            ["master"] = room.Master,
            ["playerCount"] = room.Clients.Count,
        };

        private static void Merge(JObject into, JObject props)
        {
            if (props == null) return;
            foreach (JProperty p in props.Properties())
                if (p.Value.Type == JTokenType.Null) into.Remove(p.Name);
                else into[p.Name] = p.Value.DeepClone();
        }

        private static int IntProp(Client c, string key) => int.TryParse(c.Props[key]?.ToString(), out int v) ? v : 0;

        private static void Send(Client c, string type, JToken message) => c.Outbox.Writer.TryWrite(Frame(type, message));

        private static void Broadcast(GameRoom room, string type, JToken message, Client except = null)
        {
            string frame = Frame(type, message);
            foreach (Client c in room.Clients)
                if (c != except) c.Outbox.Writer.TryWrite(frame);
        }

        /// <summary>
        /// Every frame goes out as a text JSON object with "type" and "message" properties.
        /// Colyseus itself sends binary frames: a protocol code, with message payloads encoded as
        /// MessagePack.
        /// </summary>
        private static string Frame(string type, JToken message)
            => "{\"type\":" + JsonConvert.ToString(type) + ",\"message\":" + message.ToString(Formatting.None) + "}";

        private static JObject Error(int code, string error) => new JObject { ["code"] = code, ["error"] = error };

        private static string NewId() => Guid.NewGuid().ToString("N").Substring(0, 9);
    }
}
