/*
 * Drives the renderer bridge from end to end without a browser. A private page transport records
 * every JSON-RPC message Unity sends. It answers the session-create request at once, so Open
 * completes without frames, and it can post page input back through MessageReceived. Scene helpers
 * build meshes and an arena through the Engine scene registry, and each test joins RenderClient,
 * SceneSnapshotter, SceneDiffer, AssetMirror and BridgeInputInjector by hand. The tests check the
 * baseline, chunked asset uploads, diffs and diagnostics, the input rules for sequence, session
 * and fields, mesh encoding from an unreadable mesh, and when the bridge component installs
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brarivia.RendererBridge;
using Brarivia.RendererBridge.Assets;
using Brarivia.RendererBridge.Input;
using Brarivia.RendererBridge.Scene;
using Brarivia.RendererBridge.Transport;
using Brarivia.UnityContracts.V1;
using Newtonsoft.Json.Linq;
using TankOff.UnityPlayer;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TankOff.Tests
{
    /// <summary>R1: the renderer bridge (005). Its page and jslib exist only in a WebGL player, so here the test is the
    /// page: a transport that records what Unity sends, accepts the session and hands page input back.</summary>
    public class RendererBridgeTests
    {
        /// <summary>
        /// Reports itself always available, so the client treats it as a live page; Describe,
        /// Diagnostics, ForceBaseline and Dispose return fixed values or do nothing.
        /// </summary>
        private sealed class Page : IRenderPageTransport
        {
            /// <summary>
            /// Every outgoing message, parsed, in send order; Params filters it by method.
            /// </summary>
            public readonly List<JObject> Sent = new List<JObject>();
            public bool IsAvailable => true;
            public event Action<string> MessageReceived;
            public string Describe() => "{\"available\":true}";
            public string Diagnostics() => "{\"state\":\"active\"}";
            public void ForceBaseline(string reason) { }
            public void Dispose() { }

            /// <summary>
            /// Records the message and then, for a session create only, posts the reply before Send
            /// returns. The reply echoes the request id and sessionId with state "active", which is
            /// why SessionAccepted already holds right after Open.
            /// </summary>
            public void Send(string json)
            {
                var message = JObject.Parse(json);
                Sent.Add(message);
                if ((string)message["method"] == "unity.render.session.create")
                    Post(new JObject { ["jsonrpc"] = "2.0", ["id"] = message["id"], ["result"] = new JObject { ["sessionId"] = message["params"]["sessionId"], ["state"] = "active" } });
            }

            /// <summary>
            /// Raises MessageReceived synchronously with the serialized text, so any handler, and
            /// any error it records, runs inside this call.
            /// </summary>
            public void Post(JObject message) => MessageReceived?.Invoke(message.ToString());

            /// <summary>
            /// Collects the params object of each sent message with the given method, in send
            /// order.
            /// </summary>
            public List<JObject> Params(string method) => Sent.Where(m => (string)m["method"] == method).Select(m => (JObject)m["params"]).ToList();

            /// <summary>
            /// Posts a keyboard event for the client's current session; code doubles as the key
            /// value, repeat is false and no modifier is held. The caller picks the sequence, so a
            /// test can replay or skip numbers.
            /// </summary>
            public void Key(RenderClient client, long sequence, string action, string code) => Post(Input(client.SessionId, sequence, new JObject
            {
                ["kind"] = "keyboard", ["action"] = action, ["code"] = code, ["key"] = code, ["repeat"] = false, ["modifiers"] = Modifiers(),
            }));
        }

        /// <summary>
        /// All four modifier flags, each false.
        /// </summary>
        private static JObject Modifiers() => new JObject { ["alt"] = false, ["control"] = false, ["meta"] = false, ["shift"] = false };

        /// <summary>
        /// Builds a JSON-RPC notification with no id for unity.render.input.event. The timestamp is
        /// fixed at 16.5 ms and the session id is used as given, so a test can send one that does
        /// not match.
        /// </summary>
        private static JObject Input(string sessionId, long sequence, JObject inputEvent) => new JObject
        {
            ["jsonrpc"] = "2.0", ["method"] = "unity.render.input.event",
            ["params"] = new JObject { ["sessionId"] = sessionId, ["sequence"] = sequence, ["timestampMs"] = 16.5, ["event"] = inputEvent },
        };

        /// <summary>
        /// A single right-angled triangle with legs of the given size in the XY plane, normals
        /// along Vector3.back and indices 0, 2, 1; those indices come back unchanged in the
        /// uploaded payload.
        /// </summary>
        private static Mesh Triangle(string name, float size) => new Mesh
        {
            name = name,
            vertices = new[] { Vector3.zero, new Vector3(size, 0f, 0f), new Vector3(0f, size, 0f) },
            normals = new[] { Vector3.back, Vector3.back, Vector3.back },
            uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f) },
            triangles = new[] { 0, 2, 1 },
        };

        /// <summary>
        /// Creates a named object with a mesh filter and a renderer whose material has no shader,
        /// is named after the object plus "Paint" and is tinted with the color, which the baseline
        /// reports as baseColor.
        /// </summary>
        private static GameObject Drawn(string name, Mesh mesh, Color color)
        {
            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = name + "Paint", color = color };
            return go;
        }

        /// <summary>The arena the bridge streams: a main camera, a sun, a sphere, the fixture the page moves, a skinned body
        /// the contract can't carry, and the bridge's own component (inert without the page).</summary>
        private static GameObject LoadArena()
        {
            // Starts the arena from a reset engine, so objects and exceptions from earlier tests
            // don't leak in.
            Engine.Reset();
            // Assigned inside the scene builder, so it is set only once LoadScene has run the
            // builder; the method returns it after the first frame.
            GameObject fixture = null;
            Engine.RegisterScene("Arena", () =>
            {
                // Tagged MainCamera, and the baseline's activeCameraId names this entity; its 50
                // degree field of view comes back as verticalFovDegrees.
                var camera = new GameObject("MainCamera") { tag = "MainCamera" };
                camera.AddComponent<Camera>().fieldOfView = 50f;
                camera.transform.position = new Vector3(0f, 2f, -10f);
                var sun = new GameObject("Sun").AddComponent<Light>();
                sun.type = LightType.Directional;
                sun.shadows = LightShadows.Soft;
                GameObject.CreatePrimitive(PrimitiveType.Sphere).transform.position = new Vector3(3f, 0f, 0f);
                fixture = Drawn("Fixture", Triangle("Wedge", 1f), Color.red);
                // Moves the fixture while its W action is held, as the first test measures.
                fixture.AddComponent<RendererBridgeFixtureMotion>();
                // A skinned renderer, which the baseline lists under unsupportedComponents instead
                // of streaming it.
                new GameObject("Soldier").AddComponent<SkinnedMeshRenderer>();
                // The bridge component itself; with no page it stays inert, as the first test
                // checks at its end.
                new GameObject("Bridge").AddComponent<RendererBridgeBootstrap>();
            });
            Engine.LoadScene("Arena");
            // Runs one frame, so the scene's components have started before the test captures it.
            Engine.Frame();
            return fixture;
        }

        [Fact]
        public void SessionStreamsBaselineDiffsAndAssetsAndPageInputMovesTheFixture()
        {
            GameObject fixture = LoadArena();
            var page = new Page();
            // Joined as RendererBridgeBootstrap joins them, over the page stand-in.
            var client = new RenderClient(page, 128);
            var snapshotter = new SceneSnapshotter(client.Diagnostics);
            var differ = new SceneDiffer();
            var assets = new AssetMirror(client);
            var input = new BridgeInputInjector();
            // Page input reaches the player only through this subscription: the client checks each
            // event (its errors land in Diagnostics.LastError), then the injector applies it.
            client.InputReceived += input.Inject;

            // Declares the capabilities the session may use; the page replies inside Send, so the
            // asserts below need no frames.
            client.Open(new[] { "static-mesh", "pbr-metallic-roughness", "perspective-camera", "orthographic-camera" }, "preview");
            Assert.True(client.SessionAccepted);
            Assert.Equal("active", client.Diagnostics.State);

            // Snapshot sequence 1; the diff later captures sequence 2.
            SceneSnapshot baseline = snapshotter.Capture(1);
            assets.OfferAssets(baseline.Assets);
            client.SendBaseline(new UnityRenderSnapshotBaselineRequest { SnapshotId = baseline.Id, Sequence = baseline.Sequence, ActiveCameraId = baseline.ActiveCameraId, Entities = baseline.Entities, UnsupportedComponents = baseline.UnsupportedComponents });
            // The differ must start from the same baseline the page received, because the later
            // diff is computed against baseline.Id.
            differ.Reset(baseline);

            JObject sent = page.Params("unity.render.snapshot.baseline").Single();
            Assert.Equal(client.SessionId, (string)sent["sessionId"]);
            // Keyed by entity name, so the checks below follow the arena setup; two entities with
            // one name would throw here.
            var entities = ((JArray)sent["entities"]).Cast<JObject>().ToDictionary(e => (string)e["name"]);
            Assert.Equal((string)entities["MainCamera"]["entityId"], (string)sent["activeCameraId"]);
            Assert.Equal("perspective", (string)entities["MainCamera"]["camera"]["kind"]);
            Assert.Equal(50.0, (double)entities["MainCamera"]["camera"]["verticalFovDegrees"]);
            Assert.Equal("directional", (string)entities["Sun"]["light"]["kind"]);
            // Color.red is (1, 0, 0), so the fixture's base color has r equal to 1.
            Assert.Equal(1.0, (double)entities["Fixture"]["materials"][0]["baseColor"]["r"]);
            Assert.Equal("SkinnedMeshRenderer", (string)sent["unsupportedComponents"].Single()["component"]);

            // Each mesh is offered once, sent in chunks under its content hash, and closed.
            var offers = page.Params("unity.render.asset.offer");
            // Two offers, one per mesh asset the baseline references.
            Assert.Equal(2, offers.Count);
            string wedge = (string)entities["Fixture"]["mesh"]["assetHash"];
            // Concatenates the wedge's chunks in send order and decodes them; the hash check
            // proves the chunks add up to exactly the bytes the hash names.
            byte[] uploaded = page.Params("unity.render.asset.chunk").Where(c => (string)c["assetHash"] == wedge)
                .SelectMany(c => Convert.FromBase64String((string)c["payloadBase64"])).ToArray();
            Assert.Equal(wedge, BridgeHash.Sha256(uploaded));
            // The payload is UTF-8 JSON whose indices keep the triangle's 0, 2, 1 order.
            Assert.Equal(new[] { 0, 2, 1 }, JObject.Parse(Encoding.UTF8.GetString(uploaded))["indices"].ToObject<int[]>());
            // One end message per offered asset, matching the two offers.
            Assert.Equal(2, page.Params("unity.render.asset.end").Count);

            // The page presses W: the fixture steps right and keeps moving through its <Keyboard>/w action.
            page.Key(client, 1, "down", "KeyW");
            Engine.Frame();
            Engine.Frame();
            float x = fixture.transform.position.x;
            // After two frames the fixture has moved about 2/60 in x; the range allows ±5% around
            // that, about 0.0317 to 0.035.
            Assert.InRange(x, 1.9f / 60f, 2.1f / 60f);
            // Sequence 2 exceeds 1, so it is accepted; the release must stop the motion before the
            // next frame moves the fixture.
            page.Key(client, 2, "up", "KeyW");
            Engine.Frame();
            Engine.Frame();
            // Exact equality: neither frame after the release moved the fixture.
            Assert.Equal(x, fixture.transform.position.x);
            Assert.Null(client.Diagnostics.LastError);

            // Only what moved goes out in the diff; a new mesh is offered, known ones are cache hits.
            Drawn("Crate", Triangle("CrateMesh", 2f), Color.grey);
            SceneSnapshot next = snapshotter.Capture(2);
            assets.OfferAssets(next.Assets);
            client.SendDiff(differ.Diff(next, baseline.Id));
            JObject diff = page.Params("unity.render.snapshot.diff").Single();
            Assert.Equal(baseline.Id, (long)diff["baselineId"]);
            // Only the new crate and the moved fixture are in the deltas; the camera, sun, sphere,
            // soldier and bridge did not change. The names are sorted, so their order in the
            // message doesn't matter.
            Assert.Equal(new[] { "Crate", "Fixture" }, diff["deltas"].Select(d => (string)d["entity"]["name"]).OrderBy(n => n));
            // Offers so far: two from the baseline plus one for the crate mesh. The sphere and
            // wedge, seen again, count as cache hits instead.
            Assert.Equal(3, page.Params("unity.render.asset.offer").Count);

            BridgeDiagnostics diagnostics = client.Diagnostics;
            // Sphere, wedge and crate.
            Assert.Equal(3, diagnostics.MeshCount);
            Assert.Equal(1, diagnostics.LightCount);
            Assert.Equal(2, diagnostics.AssetCacheHits);
            // Every offered byte was uploaded.
            Assert.Equal(diagnostics.AssetOfferedBytes, diagnostics.AssetUploadedBytes);
            Assert.Equal(1, diagnostics.UnsupportedComponents["SkinnedMeshRenderer"]);
            // Seven entities: camera, sun, sphere, fixture, soldier, bridge and crate.
            Assert.Contains("\"EntityCount\":7", diagnostics.ToJson());

            // Without the page (not a WebGL player) the bridge component answers but stays inert.
            var bridge = RendererBridgeBootstrap.Instance;
            Assert.Contains("\"activeCameraId\"", bridge.Describe());
            // Outside a WebGL player the bridge's own transport is not available, so it reports
            // disabled.
            Assert.Equal("{\"state\":\"disabled\"}", bridge.Diagnostics());
            // No script threw in any frame of the test.
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void PageInputOutsideTheContractIsRejectedAndFocusLossReleasesWhatThePageHolds()
        {
            // No scene is loaded; the test drives the client and the injector directly.
            Engine.Reset();
            var page = new Page();
            var client = new RenderClient(page, 128);
            var input = new BridgeInputInjector();
            var observed = new List<UnityRenderInput>();
            // Records each event the injector applies, so the refused messages show up as missing
            // entries.
            input.InputObserved += observed.Add;
            client.InputReceived += input.Inject;
            // Opens with no arguments; the page still accepts the session, so input for
            // client.SessionId is valid.
            client.Open();

            // Sequence 5 is the first input and is accepted, so sequences need not start at 1.
            page.Key(client, 5, "down", "KeyA");
            // A repeated sequence is refused even with a different key, so D never reaches the
            // player.
            page.Key(client, 5, "down", "KeyD"); // replayed sequence
            Assert.Equal("Renderer input sequence is invalid.", client.Diagnostics.LastError);
            // Wrong session id with a fresh sequence: refused on the session check.
            page.Post(Input("render_other", 6, new JObject { ["kind"] = "focus", ["focused"] = false }));
            Assert.Equal("Renderer input session does not match the active session.", client.Diagnostics.LastError);
            // Right session and sequence, but the event has an extra field: refused as an unknown
            // field.
            page.Post(Input(client.SessionId, 7, new JObject { ["kind"] = "focus", ["focused"] = false, ["extra"] = 1 }));
            Assert.Equal("Renderer message contains an unknown field.", client.Diagnostics.LastError);
            // Accepted after the three refusals, so a refused message does not block later input;
            // the page's button 2 becomes Unity mouse button 1.
            page.Post(Input(client.SessionId, 8, new JObject
            {
                ["kind"] = "pointer", ["action"] = "down", ["pointerId"] = 1, ["x"] = 0.25, ["y"] = 0.25, ["button"] = 2,
                ["deltaX"] = 0, ["deltaY"] = 0, ["modifiers"] = Modifiers(),
            }));
            // Held alongside the page's keys, so the end can show that focus loss leaves it alone.
            InputState.SetKey(KeyCode.Space, true); // the player's own keyboard
            Engine.Frame();
            Assert.True(UnityEngine.Input.GetKey(KeyCode.A));
            Assert.False(UnityEngine.Input.GetKey(KeyCode.D));
            Assert.True(UnityEngine.Input.GetMouseButtonDown(1)); // the page's right button
            // The page's (0.25, 0.25) comes out as pixel (320, 540).
            Assert.Equal(new Vector3(320f, 540f, 0f), UnityEngine.Input.mousePosition);
            // Two of the five posted messages were applied: the A key and the pointer press.
            Assert.Equal(2, observed.Count);

            // Sequence 9, above the last accepted 8.
            page.Post(Input(client.SessionId, 9, new JObject { ["kind"] = "focus", ["focused"] = false }));
            Engine.Frame();
            // Focus loss releases the held A, seen as a key-up this frame, and the page's right
            // button.
            Assert.True(UnityEngine.Input.GetKeyUp(KeyCode.A));
            Assert.False(UnityEngine.Input.GetMouseButton(1));
            // Space came from the player's own keyboard, not the page, so it stays held.
            Assert.True(UnityEngine.Input.GetKey(KeyCode.Space));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void MeshWithoutReadWriteIsEncodedFromItsGpuBuffersLikeAReadableOne()
        {
            Engine.Reset();
            Mesh mesh = Triangle("Hull", 3f);
            // Encodes while the mesh is readable, as the reference.
            string readable = Encoding.UTF8.GetString(BridgeMeshPayload.Encode(mesh));
            // Marks the mesh not readable, so encoding must take the GPU buffer path.
            MeshImport.SetReadable(mesh, false);
            // Both paths must produce identical JSON text.
            Assert.Equal(readable, Encoding.UTF8.GetString(BridgeMeshPayload.Encode(mesh)));

            // One vertex and no triangles.
            var point = new Mesh { name = "Point", vertices = new[] { Vector3.zero } };
            MeshImport.SetReadable(point, false);
            // Once unreadable, this mesh throws InvalidOperationException instead of producing a
            // payload.
            Assert.Throws<InvalidOperationException>(() => BridgeMeshPayload.Encode(point));
        }

        [Fact]
        public void BridgeInstallsFromTheStartOnlyWhenAskedAndStaysInertWithoutThePage()
        {
            // Deleted when the method ends.
            using var dir = new TempDir();
            // With the auto-install flag at its default, booting leaves no bridge.
            Host.Boot(dir.Path);
            Assert.Null(RendererBridgeBootstrap.Instance);

            // A static flag; the finally block sets it back, so later boots in other tests stay
            // without the bridge.
            RendererBridgeBootstrap.AutoInstallWebGL = true;
            try
            {
                Host.Boot(dir.Path);
                // One frame lets the installed object start before Instance is read.
                Engine.Frame();
                var bridge = RendererBridgeBootstrap.Instance;
                Assert.Equal("BrariviaRendererBridge", bridge.gameObject.name);
                // Moved into the DontDestroyOnLoad scene, so scene loads do not remove it.
                Assert.Equal("DontDestroyOnLoad", bridge.gameObject.scene.name);
                // There is no page outside a WebGL player, so it reports disabled.
                Assert.Equal("{\"state\":\"disabled\"}", bridge.Diagnostics());
                Assert.Empty(Engine.Exceptions);
            }
            finally { RendererBridgeBootstrap.AutoInstallWebGL = false; }
        }
    }
}
