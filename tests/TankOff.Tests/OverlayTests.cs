/*
 * Checks the desktop browser overlay in a booted game. It covers the served page and the WebSocket
 * relay that carries UI state frames and commands between the page and the scene's bridge. It also
 * covers the host's resize and restart behaviour, when the overlay shows, and the WebGL render
 * hardening. Outcomes are read from the Log capture and from scene objects, with time advanced by
 * Run or Frames.RunUntil. Tests that boot the Host themselves reset the Engine in finally, so a
 * failed assertion still leaves the engine reset.
 */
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
    /// <summary>W1 and W2: the overlay host, the UI relay and the WebGL helpers, from the start.</summary>
    public class OverlayTests
    {
        /// <summary>
        /// Steps the engine at 60 frames a second, so Run(0.2f) runs about 12 frames.
        /// </summary>
        private static void Run(float seconds)
        {
            for (float t = 0; t < seconds; t += 1f / 60f) Engine.Frame();
        }

        /// <summary>The page's socket on the relay: each frame it receives, as it comes.</summary>
        private static List<JObject> Read(ClientWebSocket socket)
        {
            // Filled by a background task while the test runs, so every reader must lock this
            // list.
            var frames = new List<JObject>();
            Task.Run(async () =>
            {
                var buffer = new byte[1 << 20];
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult r;
                    // The loop ends when the socket closes, throws, or receives a Close frame.
                    // Each receive is parsed as one JSON object.
                    try { r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None); }
                    catch (WebSocketException) { return; }
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    lock (frames) frames.Add(JObject.Parse(Encoding.UTF8.GetString(buffer, 0, r.Count)));
                }
            });
            return frames;
        }

        /// <summary>
        /// Wraps the command as { method: "unity.ui.command", params: { session, command, payload }
        /// } and blocks until the send finishes.
        /// </summary>
        private static void Send(ClientWebSocket socket, string session, string command, object payload) =>
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JObject.FromObject(new { method = "unity.ui.command", @params = new { session, command, payload } }).ToString())),
                WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        /// <summary>
        /// Includes inactive canvases so that a hidden overlay can still be found. Single throws
        /// unless exactly one canvas has that name.
        /// </summary>
        private static GameObject OverlayCanvas() => UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Select(c => c.gameObject).Single(g => g.name == "UwbDesktopUiCanvas");

        [Fact]
        public void StartServesThePageAndTheRelayCarriesFramesAndCommands()
        {
            using var log = new Log();
            using var run = new GameRun();
            Frames.RunUntil(() => log.Last("started UWB desktop UI url=") != null, "the page served");
            string url = Regex.Match(log.Last("started UWB desktop UI url="), @"url=(\S+)").Groups[1].Value;
            int relayPort = WebGLPageTransport.s.RelayPort.Value;
            Assert.EndsWith("?ws=" + Uri.EscapeDataString("ws://127.0.0.1:" + relayPort), url);

            using (var http = new HttpClient())
            {
                string page = http.GetStringAsync(url).Result;
                Assert.Contains("unity.ui.command", page);
                // The page server answers an unknown path with 404.
                Assert.Equal(System.Net.HttpStatusCode.NotFound, http.GetAsync(new Uri(new Uri(url), "/missing.js")).Result.StatusCode);
            }

            // The page's socket on the Lobby's relay: LobbyUIBridge's whole state first, then only what changed.
            Frames.RunUntil(() => log.Last("[UWB] engine started") != null, "the browser's engine");
            using var socket = new ClientWebSocket();
            socket.ConnectAsync(new Uri("ws://127.0.0.1:" + relayPort), CancellationToken.None).Wait();
            List<JObject> frames = Read(socket);
            // Returns the delta of each frame from index from onward, read under the list's lock.
            JObject[] Deltas(int from) { lock (frames) return frames.Skip(from).Select(f => (JObject)f["params"]["delta"]).ToArray(); }
            Frames.RunUntil(() => Deltas(0).Any(), "the first frame");
            JObject first = frames[0];
            Assert.Equal(("unity.ui.frame", "tankoff-lobby", "json"), ((string)first["method"], (string)first["params"]["session"], (string)first["params"]["type"]));
            // The first delta carries the whole state, including the list of three maps.
            Assert.Equal(new[] { "Military Base", "Bayou", "Desert" }, Deltas(0)[0]["createRoom.maps"].Select(m => (string)m["name"]));
            Assert.NotNull(Deltas(0)[0]["phase"]);

            Send(socket, "tankoff-lobby", "set-tab", new { tab = "Leaders" });
            Frames.RunUntil(() => Deltas(1).Any(d => (string)d["lobby.tab"] == "Leaders"), "the lobby's tab");
            // Later deltas leave out keys that have not changed.
            Assert.DoesNotContain(Deltas(1), d => d["createRoom.maps"] != null);   // unchanged: not sent again

            // A command goes to its session's bridge only: the garage's (none here) is dropped, the lobby's after it handled.
            int seen = Deltas(0).Length;
            Send(socket, "tankoff-garage", "set-tab", new { tab = "News" });
            Send(socket, "tankoff-lobby", "set-room-name", new { value = "Ours" });
            Frames.RunUntil(() => Deltas(seen).Any(d => (string)d["createRoom.roomName"] == "Ours"), "the lobby's room name");
            Assert.DoesNotContain(Deltas(seen), d => d["lobby.tab"] != null);

            // The garage's relay replaces the lobby's: the browser is pointed at it.
            int retargeted = log.Count("retargeted browser to active UI relay");
            run.GuestToGarage();
            Frames.RunUntil(() => log.Count("retargeted browser to active UI relay") > retargeted, "the browser on the garage's relay");
            Assert.EndsWith("?ws=" + Uri.EscapeDataString("ws://127.0.0.1:" + WebGLPageTransport.s.RelayPort), log.Last("[UWB] loading"));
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
                Frames.RunUntil(() => log.Last("[UWB] engine started") != null, "the browser's engine");
                Engine.SetScreenSize(1600, 900);
                // At 0.2 seconds after the size change, no resize has happened yet. By about 0.5
                // seconds, the resize to 1600x900 is logged.
                Run(0.2f);
                Assert.Null(log.Last("resized browser"));                // still settling
                Run(0.3f);
                Assert.Contains("resized browser to 1600x900", log.Last("resized browser"));

                // The engine dies: a health check finds it gone and the browser is rebuilt, at most three times in two minutes.
                WebBrowserUIBasic Browser() => UnityEngine.Object.FindFirstObjectByType<WebBrowserUIBasic>(FindObjectsInactive.Include);
                Run(3f);                                                  // a health check sees the first engine connected
                // Each time the client is killed and 6 seconds pass, one more "crash-reap restart"
                // line appears and the rebuilt client is connected again.
                for (int restart = 1; restart <= 3; restart++)
                {
                    Browser().browserClient.Dispose();
                    Run(6f);                                              // rebuilt, and seen connected again
                    Assert.Equal(restart, log.Count("crash-reap restart"));
                    Assert.True(Browser().browserClient.IsConnected);
                }
                // A fourth kill goes past the budget of three, so the host logs that it is
                // exhausted and disables itself.
                Browser().browserClient.Dispose();
                Run(3f);
                Assert.NotNull(log.Last("restart budget exhausted"));
                Assert.False(UnityEngine.Object.FindFirstObjectByType<UwbDesktopUiHost>(FindObjectsInactive.Include).enabled);
                Assert.Empty(Engine.Exceptions);
            }
            finally
            {
                // Restores the 1280x720 screen, even when an assertion has failed.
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
                Frames.RunUntil(() => log.Last("[UWB] engine started") != null, "the browser's engine");
                Assert.True(OverlayCanvas().activeSelf);                 // the lobby and the garage show the overlay
                Engine.LoadScene("Garage");
                Frames.RunUntil(() => OverlayCanvas().activeSelf, "the overlay in the garage");
                // Registers the replacement shaders. The Unlit one has the _BaseColor and _Surface
                // properties that the fallback quad's material sets.
                Engine.RegisterResource("Shaders/SimpleLit", Engine.CreateShader("Universal Render Pipeline/Simple Lit"));
                Engine.RegisterResource("Shaders/Unlit", Engine.CreateShader("Universal Render Pipeline/Unlit", "_BaseColor", "_Surface"));
                // Standard, the internal error shader and a toon shader are the inputs whose
                // handling the assertions below check.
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
                // Set before the Arena scene loads, so the hardening pass runs with that load.
                Engine.Platform = RuntimePlatform.WebGLPlayer;           // the hardening pass runs in a WebGL player only
                Engine.LoadScene("Arena");
                Run(0.1f);
                Assert.False(OverlayCanvas().activeSelf);                // a match hides it...
                ReactUiSystem.SetResultsOverlayForced(true);
                // The overlay's visibility is refreshed after each change to the forced-results
                // flag.
                UwbDesktopUiHost.RefreshOverlayVisibility();
                Assert.True(OverlayCanvas().activeSelf);                 // ...but for the round results
                ReactUiSystem.SetResultsOverlayForced(false);
                UwbDesktopUiHost.RefreshOverlayVisibility();
                Assert.False(OverlayCanvas().activeSelf);

                // A second pass must not replace a material again or add a second fallback quad.
                WebGLRenderHardening.ApplyNow();                         // a second pass changes nothing more
                Engine.Frame();

                // Standard and the error shader both become Simple Lit, including on the inactive
                // wreck. The toon material on the sky is left as it is.
                Assert.Equal(new[] { "Universal Render Pipeline/Simple Lit", "Universal Render Pipeline/Simple Lit" }, tank.sharedMaterials.Select(m => m.shader.name));
                Assert.Equal("Universal Render Pipeline/Simple Lit", hidden.sharedMaterial.shader.name);
                Assert.Equal("Toon/Lit", sky.sharedMaterial.shader.name);
                // BlobShadow (toon) and the tank's Shadow (error shader) are disabled, while
                // ScorchMark (toon) stays enabled.
                Assert.False(blob.enabled);
                Assert.False(tankShadow.enabled);
                Assert.True(mark.enabled);

                Transform quad = blob.transform.Find(WebGLRenderHardening.BlobFallbackChildName);
                // There is still one child after two passes. A blob of size 10×4×1 gets a quad
                // scaled 4.5×2.4×1, with no collider.
                Assert.Equal(1, blob.transform.childCount);
                Assert.Equal(new Vector3(4.5f, 2.4f, 1f), quad.localScale);
                Assert.Null(quad.GetComponent<Collider>());
                Material shade = quad.GetComponent<MeshRenderer>().sharedMaterial;
                // The quad is translucent black at alpha 0.35, with _Surface set to 1 and shadow
                // casting off.
                Assert.Equal(new Color(0f, 0f, 0f, 0.35f), shade.GetColor("_BaseColor"));
                Assert.Equal(1f, shade.GetFloat("_Surface"));
                Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.Off, quad.GetComponent<MeshRenderer>().shadowCastingMode);
                Assert.NotNull(tankShadow.transform.Find(WebGLRenderHardening.BlobFallbackChildName));
                Assert.Null(mark.transform.Find(WebGLRenderHardening.BlobFallbackChildName));
                Assert.Empty(Engine.Exceptions);
            }
            finally
            {
                // Clears the forced-results flag so that it cannot stay set after this test.
                ReactUiSystem.SetResultsOverlayForced(false);
                Engine.Reset();
            }
        }
    }
}
