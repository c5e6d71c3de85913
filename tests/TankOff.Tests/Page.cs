using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TankOff.Backend;
using TankOff.UnityPlayer;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Zalritor;
using Zalritor.Net.Nakama;
using Zalritor.UI;

namespace TankOff.Tests
{
    /// <summary>The game from the start as a new player process, with its servers in process on free loopback ports (the PHP
    /// API, the room server, Nakama) and GameData pointed at them; the overlay page on the scene's UI relay.</summary>
    public sealed class GameRun : IDisposable
    {
        public readonly TempDir Dir = new TempDir();
        public readonly AccountStore Accounts = new AccountStore();
        public readonly PhpApiServer Php;
        public readonly ColyseusRoomServer Colyseus = new ColyseusRoomServer();
        public readonly NakamaServer Nakama;
        public Page Page { get; private set; }

        /// <param name="savedLogin">PlayerPrefs "savedLogin" at launch: an account once logged in (no guest login on its own); null for a first launch.</param>
        /// <param name="productName">The build's product name (a QA build's has "TEST" in it); null: the release build's.</param>
        /// <param name="publisher">The portal the build is made for (the start's --publisher).</param>
        public GameRun(string savedLogin = null, string productName = null, Publisher publisher = Publisher.None)
        {
            // Colyseus and Nakama start first, because the PHP server's Colyseus endpoint needs
            // the room server's port.
            Php = new PhpApiServer(Accounts);
            Nakama = new NakamaServer(Accounts);
            Colyseus.Start(NetSession.FreePort());
            Nakama.Start(NetSession.FreePort());
            Php.ColyseusEndpoint = "http://127.0.0.1:" + Colyseus.Port;
            Php.Start(NetSession.FreePort());
            // Statics go back to launch values before booting, so no earlier test's state reaches
            // this player.
            LaunchStatics.Restore();
            Host.Boot(Dir.Path, productName, publisher);
            // Set after Host.Boot, so the settings point at the in-process PHP server.
            GameData.s.settings.host = "http://127.0.0.1:" + Php.Port;
            SocialProvider.Current = new NakamaSocialProvider(new NakamaConfig { Port = Nakama.Port });
            if (savedLogin != null) PlayerPrefs.SetString("savedLogin", savedLogin);
        }

        /// <summary>Frames until the scene is active and its page (the overlay on the scene's UI relay) shows the session.</summary>
        public void Reach(string scene, string session)
        {
            Frames.RunUntil(() => SceneManager.GetActiveScene().name == scene, "the " + scene);
            // The previous scene's page is dropped before waiting for the new scene's relay.
            Page?.Dispose();
            Frames.RunUntil(() => WebGLPageTransport.s != null && WebGLPageTransport.s.RelayPort != null, "the scene's UI relay");
            Page = new Page(WebGLPageTransport.s.RelayPort.Value);
            // The page counts as ready once the session's phase key has arrived in a frame.
            Frames.RunUntil(() => Page[session, "phase"] != null, "the page showing " + session);
        }

        /// <summary>The lobby page once the login has ended in the lobby phase.</summary>
        public void Lobby() => Frames.RunUntil(() => (string)Page["tankoff-lobby", "phase"] == "lobby", "the lobby phase");

        /// <summary>First launch: the guest login on its own, then create a room on a map of GameData's list: the garage.</summary>
        public void GuestToGarage(int mapIndex = 0)
        {
            Reach("Lobby", "tankoff-lobby");
            Lobby();
            Page.Command("tankoff-lobby", "create-room", new { mapIndex });
            Reach("Garage", "tankoff-garage");
        }

        /// <summary>Frames for the given seconds of game time.</summary>
        public static void Play(double seconds)
        {
            float end = Time.time + (float)seconds;
            // Measured in game time. The wall-clock limit is 20 s plus the seconds asked for.
            Frames.RunUntil(() => Time.time >= end, seconds + " s of play", 20 + seconds);
        }

        public void Dispose()
        {
            // The page closes before the engine resets. Statics are restored after the reset and
            // before the servers stop.
            Page?.Dispose();
            SocialProvider.Current = null;
            NetworkProvider.Current = null;
            Engine.Reset();
            LaunchStatics.Restore();   // the next test's player starts fresh too
            Php.Dispose();
            Colyseus.Dispose();
            Nakama.Dispose();
            Dir.Dispose();
        }
    }

    /// <summary>The game's static fields as a new player process has them, read before any test runs; <see cref="Restore"/> puts
    /// them back (a fresh list or event in place of one the game fills). Static readonly fields are left out: the runtime may have
    /// folded those into compiled code.</summary>
    public static class LaunchStatics
    {
        private static readonly List<(FieldInfo Field, object Value)> s_Values = new List<(FieldInfo, object)>();

        /// <summary>
        /// Runs when the test assembly loads, so the values are read before any test starts the
        /// game.
        /// </summary>
        [ModuleInitializer]
        internal static void Read()
        {
            foreach (Type t in typeof(Game).Assembly.GetTypes())
            {
                // Static fields of open generic types cannot be read without type arguments.
                if (t.ContainsGenericParameters) continue;
                FieldInfo[] fields = t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsLiteral && !f.IsInitOnly).ToArray();
                foreach (FieldInfo f in fields) s_Values.Add((f, f.GetValue(null)));   // reading runs the type's static initializer
            }
        }

        public static void Restore()
        {
            foreach (var (field, value) in s_Values)
                field.SetValue(null, value != null && value.GetType().GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(value.GetType()) : value);
        }
    }

    /// <summary>The overlay page: a WebSocket on the scene's UI relay keeping the latest state of each bridge session.</summary>
    public sealed class Page : IDisposable
    {
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly Dictionary<string, JObject> _state = new Dictionary<string, JObject>();
        private Task _reader;

        public Page(int relayPort)
        {
            _socket.ConnectAsync(new Uri("ws://127.0.0.1:" + relayPort), CancellationToken.None).Wait();
            _reader = Task.Run(Read);
        }

        private async Task Read()
        {
            var buffer = new byte[1 << 20];
            // Parts are appended until EndOfMessage, so one frame may span several receives of up
            // to 1 MiB each.
            while (_socket.State == WebSocketState.Open)
            {
                var text = new StringBuilder();
                WebSocketReceiveResult r;
                do
                {
                    try { r = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None); }
                    catch (WebSocketException) { return; }
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                } while (!r.EndOfMessage);
                JObject msg = JObject.Parse(text.ToString());
                // Only unity.ui.frame messages update state; any other method is ignored.
                if ((string)msg["method"] != "unity.ui.frame") continue;
                string session = (string)msg["params"]["session"];
                lock (_state)
                {
                    if (!_state.TryGetValue(session, out JObject s)) _state[session] = s = new JObject();
                    // Each delta key overwrites the session's stored value. Keys missing from a
                    // delta keep their last value.
                    foreach (var p in (JObject)msg["params"]["delta"]) s[p.Key] = p.Value;
                }
            }
        }

        public JToken this[string session, string key]
        {
            // Null until the session or key has arrived. The clone keeps callers off a token the
            // reader may replace.
            get { lock (_state) return _state.TryGetValue(session, out JObject s) ? s[key]?.DeepClone() : null; }
        }

        public void Command(string session, string command, object payload = null) =>
            _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JObject.FromObject(new
            {
                method = "unity.ui.command",
                @params = new { session, command, payload = payload ?? new { } },
            }).ToString())), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        public void Dispose() => _socket.Dispose();
    }
}
