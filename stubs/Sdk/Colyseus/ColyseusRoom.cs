// Stands in for the Colyseus Unity client SDK (colyseus-unity-sdk, served by no registry): a joined room.
// Messages are JSON text frames {"type":..,"message":..} both ways. What arrives is queued and handed to the
// OnMessage handlers, OnLeave and OnError on the main thread, in the frame loop (one hidden dispatcher
// object), from the frame after the first handler is registered, so nothing the server sends right after
// the join is lost; none after Leave. Unlike the real SDK, Name gives the room id: the game uses Name as the join id.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Colyseus
{
    public delegate void ColyseusCloseEventHandler(int code);
    public delegate void ColyseusErrorEventHandler(int code, string message);

    /// <summary>The state type of a room without synchronized schema state.</summary>
    public class NoState { }

    public class ColyseusRoom<T> : ColyseusDispatcher.IRoom
    {
        private const int ConsentedLeave = 4000, AbnormalClosure = 1006;
        private static readonly JsonSerializerSettings s_Json = new JsonSerializerSettings { Converters = { new UnityStructConverter() } };

        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly ConcurrentQueue<Action> _inbox = new ConcurrentQueue<Action>();
        private readonly Dictionary<string, Action<JToken>> _handlers = new Dictionary<string, Action<JToken>>();
        private bool _closed;
        private volatile bool _leaving;   // once left, the socket delivers no more messages (as a WebSocket past OPEN)

        public string RoomId { get; }
        public string Name => RoomId;

        public event ColyseusCloseEventHandler OnLeave;
        public event ColyseusErrorEventHandler OnError;

        internal ColyseusRoom(string roomId) { RoomId = roomId; }

        internal async Task Connect(Uri uri)
        {
            await _socket.ConnectAsync(uri, CancellationToken.None);
            _ = Task.Run(ReceiveLoop);
        }

        public void OnMessage<M>(string type, Action<M> handler)
        {
            _handlers[type] = message => handler(message == null || message.Type == JTokenType.Null ? default : message.ToObject<M>());
            ColyseusDispatcher.Add(this);
        }

        public async Task Send(string type, object message)
        {
            byte[] frame = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { type, message }, s_Json));
            await _sendLock.WaitAsync();
            try { await _socket.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception ex) { _inbox.Enqueue(() => OnError?.Invoke(0, "send '" + type + "' failed: " + ex.Message)); }
            finally { _sendLock.Release(); }
        }

        public async Task Leave(bool consented = true)
        {
            _leaving = true;
            await _sendLock.WaitAsync();
            try
            {
                if (_socket.State == WebSocketState.Open)
                    await _socket.CloseOutputAsync((WebSocketCloseStatus)ConsentedLeave, "consented", CancellationToken.None);
            }
            catch (Exception) { _socket.Abort(); }
            finally { _sendLock.Release(); }
        }

        private async Task ReceiveLoop()
        {
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            int code = AbnormalClosure;
            try
            {
                while (true)
                {
                    WebSocketReceiveResult r = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        code = (int)(r.CloseStatus ?? WebSocketCloseStatus.Empty);
                        break;
                    }
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    JObject m = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    string type = (string)m["type"];
                    JToken body = m["message"];
                    _inbox.Enqueue(() => Handle(type, body));
                }
                if (_socket.State == WebSocketState.CloseReceived) await Leave();
            }
            catch (Exception) { _socket.Abort(); }
            _inbox.Enqueue(() => { _closed = true; OnLeave?.Invoke(code); });
        }

        private void Handle(string type, JToken body)
        {
            if (_leaving) return;
            if (_handlers.TryGetValue(type ?? "", out Action<JToken> handler)) handler(body);
            else UnityEngine.Debug.LogWarning("[Colyseus] room.OnMessage not registered for: '" + type + "'");
        }

        bool ColyseusDispatcher.IRoom.Dispatch()
        {
            while (!_closed && _inbox.TryDequeue(out Action next)) next();
            return !_closed;
        }
    }

    /// <summary>Hands each room's queued messages to its handlers, once a frame on the main thread.</summary>
    internal sealed class ColyseusDispatcher : UnityEngine.MonoBehaviour
    {
        internal interface IRoom { bool Dispatch(); }

        private static ColyseusDispatcher s_Instance;
        private static readonly List<IRoom> s_Rooms = new List<IRoom>();

        internal static void Add(IRoom room)
        {
            if (!s_Instance)
            {
                // A new player (the last dispatcher went with its engine): rooms of the old one are forgotten.
                s_Rooms.Clear();
                var go = new UnityEngine.GameObject("[Colyseus]");
                DontDestroyOnLoad(go);
                s_Instance = go.AddComponent<ColyseusDispatcher>();
            }
            if (!s_Rooms.Contains(room)) s_Rooms.Add(room);
        }

        private void Update()
        {
            foreach (IRoom room in s_Rooms.ToArray())
                if (!room.Dispatch()) s_Rooms.Remove(room);
        }
    }

    /// <summary>Writes engine structs (Vector3, Quaternion, Color…) as their fields, as the SDK's serializer does.</summary>
    internal sealed class UnityStructConverter : JsonConverter
    {
        public override bool CanRead => false;
        public override bool CanConvert(Type t) => t.IsValueType && t.Namespace == "UnityEngine";

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            foreach (FieldInfo f in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                writer.WritePropertyName(f.Name);
                serializer.Serialize(writer, f.GetValue(value));
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer serializer)
            => throw new NotSupportedException();
    }
}
