using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TankOff.UnityPlayer;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.StandIn;
using VoltstroStudios.UnityWebBrowser;
using Zalritor;
using Zalritor.UI;
using Xunit;

namespace TankOff.Tests
{
    /// <summary>A bridge as the lobby, garage and match bridges are built on UiBridgeBase (those come with 006).</summary>
    public class OverlayTestBridge : UiBridgeBase
    {
        public string Phase = "lobby";
        public int Count;
        public bool WithExtra = true;
        public readonly List<string> Commands = new List<string>();

        protected override string SessionId => "tankoff-test";

        private void Start()
        {
            Transport = WebGLPageTransport.s;
            PublishNow();
        }

        protected override void PublishFrame()
        {
            if (Transport == null) return;
            BeginFrame();
            Stage("phase", EscapeJson(Phase));
            Stage("count", Count.ToString());
            if (WithExtra) Stage("extra", "[1,2]");
            FlushFrame();
        }

        public void HandleCommand(string json) => Commands.Add(json);
    }

    /// <summary>W1 and W2: the overlay host, the UI relay and the WebGL helpers, from the start.</summary>
    public class OverlayTests
    {
        /// <summary>Runs frames until <paramref name="done"/> holds (real time passes too, for the relay's threads).</summary>
        private static void Pump(Func<bool> done, int frames = 600)
        {
            for (int i = 0; i < frames && !done(); i++)
            {
                Engine.Frame();
                Thread.Sleep(5);
            }
            Assert.True(done());
        }

        private static void Run(float seconds)
        {
            for (float t = 0; t < seconds; t += 1f / 60f) Engine.Frame();
        }

        private static JObject Receive(ClientWebSocket socket)
        {
            var buffer = new byte[65536];
            Task<WebSocketReceiveResult> receive = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            Pump(() => receive.IsCompleted);
            return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, receive.Result.Count));
        }

        private static void Send(ClientWebSocket socket, object message) =>
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JObject.FromObject(message).ToString())),
                WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        private static GameObject OverlayCanvas() => UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Select(c => c.gameObject).Single(g => g.name == "UwbDesktopUiCanvas");

        [Fact]
        public void StartServesThePageAndTheRelayCarriesFramesAndCommands()
        {
            using var dir = new TempDir();
            using var log = new Log();
            try
            {
                Host.Boot(dir.Path);
                Engine.LoadScene("Lobby");
                LobbyUIBridge.s.enabled = false;   // the test's bridge in its place
                var bridge = new GameObject("LobbyBridge").AddComponent<OverlayTestBridge>();
                Pump(() => log.Last("started UWB desktop UI url=") != null);
                string url = Regex.Match(log.Last("started UWB desktop UI url="), @"url=(\S+)").Groups[1].Value;
                int relayPort = WebGLPageTransport.s.RelayPort.Value;
                Assert.EndsWith("?ws=" + Uri.EscapeDataString("ws://127.0.0.1:" + relayPort), url);

                using (var http = new HttpClient())
                {
                    string page = http.GetStringAsync(url).Result;
                    Assert.Contains("unity.ui.command", page);
                    Assert.Equal(System.Net.HttpStatusCode.NotFound, http.GetAsync(new Uri(new Uri(url), "/missing.js")).Result.StatusCode);
                }

                // The page's socket on the lobby's relay.
                Pump(() => log.Last("[UWB] engine started") != null);
                using var socket = new ClientWebSocket();
                socket.ConnectAsync(new Uri("ws://127.0.0.1:" + relayPort), CancellationToken.None).Wait();

                JObject frame = Receive(socket);                       // everything, for the page that just connected
                Assert.Equal("unity.ui.frame", (string)frame["method"]);
                Assert.Equal("tankoff-test", (string)frame["params"]["session"]);
                Assert.Equal("json", (string)frame["params"]["type"]);
                Assert.Equal(JObject.Parse("{\"phase\":\"lobby\",\"count\":0,\"extra\":[1,2]}"), frame["params"]["delta"]);

                bridge.Count = 3;
                bridge.WithExtra = false;
                frame = Receive(socket);                               // only what changed; a key gone reads null
                Assert.Equal(JObject.Parse("{\"count\":3,\"extra\":null}"), frame["params"]["delta"]);

                Send(socket, new { method = "unity.ui.command", @params = new { session = "tankoff-garage", command = "garage-go", payload = new { } } });
                Send(socket, new { method = "unity.ui.command", @params = new { session = "tankoff-test", command = "select-tank", payload = new { index = 2 } } });
                Pump(() => bridge.Commands.Count > 0);
                Run(0.2f);
                Assert.Single(bridge.Commands);
                Assert.Equal(2, (int)JObject.Parse(bridge.Commands[0])["params"]["payload"]["index"]);

                // A disabled bridge publishes nothing more.
                bridge.enabled = false;
                bridge.Phase = "garage";
                Run(0.5f);
                var pending = socket.ReceiveAsync(new ArraySegment<byte>(new byte[1024]), CancellationToken.None);
                Assert.False(pending.Wait(200));

                // The garage's relay replaces the lobby's: the browser is pointed at it.
                Engine.LoadScene("Garage");
                Pump(() => log.Count("retargeted browser to active UI relay") > 0);
                Assert.Contains("[UWB] loading http://127.0.0.1:", log.Last("[UWB] loading"));
                Assert.Empty(Engine.Exceptions);
            }
            finally { Engine.Reset(); }
        }

        [Fact]
        public void HostResizesTheBrowserAfterTheWindowSettlesAndRebuildsItWithinItsRestartBudget()
        {
            using var dir = new TempDir();
            using var log = new Log();
            try
            {
                Host.Boot(dir.Path);
                Engine.LoadScene("Lobby");
                Pump(() => log.Last("[UWB] engine started") != null);
                Engine.SetScreenSize(1600, 900);
                Run(0.2f);
                Assert.Null(log.Last("resized browser"));                // still settling
                Run(0.3f);
                Assert.Contains("resized browser to 1600x900", log.Last("resized browser"));

                // The engine dies: a health check finds it gone and the browser is rebuilt, at most three times in two minutes.
                WebBrowserUIBasic Browser() => UnityEngine.Object.FindFirstObjectByType<WebBrowserUIBasic>(FindObjectsInactive.Include);
                Run(3f);                                                  // a health check sees the first engine connected
                for (int restart = 1; restart <= 3; restart++)
                {
                    Browser().browserClient.Dispose();
                    Run(6f);                                              // rebuilt, and seen connected again
                    Assert.Equal(restart, log.Count("crash-reap restart"));
                    Assert.True(Browser().browserClient.IsConnected);
                }
                Browser().browserClient.Dispose();
                Run(3f);
                Assert.NotNull(log.Last("restart budget exhausted"));
                Assert.False(UnityEngine.Object.FindFirstObjectByType<UwbDesktopUiHost>(FindObjectsInactive.Include).enabled);
                Assert.Empty(Engine.Exceptions);
            }
            finally
            {
                Engine.SetScreenSize(1280, 720);
                Engine.Reset();
            }
        }

        [Fact]
        public void OverlayShowsOnlyInLobbyGarageAndResultsAndHardeningSwapsBrokenShaders()
        {
            using var dir = new TempDir();
            using var log = new Log();
            try
            {
                Host.Boot(dir.Path);
                Engine.LoadScene("Lobby");
                Pump(() => log.Last("[UWB] engine started") != null);
                Assert.True(OverlayCanvas().activeSelf);                 // the lobby and the garage show the overlay
                Engine.LoadScene("Garage");
                Pump(() => OverlayCanvas().activeSelf);
                Engine.RegisterResource("Shaders/SimpleLit", Engine.CreateShader("Universal Render Pipeline/Simple Lit"));
                Engine.RegisterResource("Shaders/Unlit", Engine.CreateShader("Universal Render Pipeline/Unlit", "_BaseColor", "_Surface"));
                Shader standard = Engine.CreateShader("Standard"), broken = Engine.CreateShader("Hidden/InternalErrorShader"), toon = Engine.CreateShader("Toon/Lit");
                MeshRenderer tank = null, hidden = null, sky = null;
                DecalProjector blob = null, tankShadow = null, mark = null;
                Engine.RegisterScene("Arena", () =>
                {
                    tank = new GameObject("Tank").AddComponent<MeshRenderer>();
                    tank.sharedMaterials = new[] { new Material(standard), new Material(broken) };
                    hidden = new GameObject("Wreck").AddComponent<MeshRenderer>();
                    hidden.sharedMaterial = new Material(standard);
                    hidden.gameObject.SetActive(false);
                    sky = new GameObject("Sky").AddComponent<MeshRenderer>();
                    sky.sharedMaterial = new Material(toon);
                    blob = new GameObject("BlobShadow").AddComponent<DecalProjector>();
                    blob.material = new Material(toon);
                    blob.size = new Vector3(10f, 4f, 1f);
                    tankShadow = new GameObject("Shadow").AddComponent<DecalProjector>();
                    tankShadow.transform.SetParent(tank.transform, false);
                    tankShadow.material = new Material(broken);
                    mark = new GameObject("ScorchMark").AddComponent<DecalProjector>();
                    mark.material = new Material(toon);
                });
                Engine.LoadScene("Arena");
                Run(0.1f);
                Assert.False(OverlayCanvas().activeSelf);                // a match hides it...
                ReactUiSystem.SetResultsOverlayForced(true);
                UwbDesktopUiHost.RefreshOverlayVisibility();
                Assert.True(OverlayCanvas().activeSelf);                 // ...but for the round results
                ReactUiSystem.SetResultsOverlayForced(false);
                UwbDesktopUiHost.RefreshOverlayVisibility();
                Assert.False(OverlayCanvas().activeSelf);

                WebGLRenderHardening.ApplyNow();                         // a second pass changes nothing more
                Engine.Frame();

                Assert.Equal(new[] { "Universal Render Pipeline/Simple Lit", "Universal Render Pipeline/Simple Lit" }, tank.sharedMaterials.Select(m => m.shader.name));
                Assert.Equal("Universal Render Pipeline/Simple Lit", hidden.sharedMaterial.shader.name);
                Assert.Equal("Toon/Lit", sky.sharedMaterial.shader.name);
                Assert.False(blob.enabled);
                Assert.False(tankShadow.enabled);
                Assert.True(mark.enabled);

                Transform quad = blob.transform.Find(WebGLRenderHardening.BlobFallbackChildName);
                Assert.Equal(1, blob.transform.childCount);
                Assert.Equal(new Vector3(4.5f, 2.4f, 1f), quad.localScale);
                Assert.Null(quad.GetComponent<Collider>());
                Material shade = quad.GetComponent<MeshRenderer>().sharedMaterial;
                Assert.Equal(new Color(0f, 0f, 0f, 0.35f), shade.GetColor("_BaseColor"));
                Assert.Equal(1f, shade.GetFloat("_Surface"));
                Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.Off, quad.GetComponent<MeshRenderer>().shadowCastingMode);
                Assert.NotNull(tankShadow.transform.Find(WebGLRenderHardening.BlobFallbackChildName));
                Assert.Null(mark.transform.Find(WebGLRenderHardening.BlobFallbackChildName));
                Assert.Empty(Engine.Exceptions);
            }
            finally
            {
                ReactUiSystem.SetResultsOverlayForced(false);
                Engine.Reset();
            }
        }
    }
}
