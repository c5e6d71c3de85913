/*
 * Spawns and runs a two-team tank match on a game that has already booted offline, then reports on
 * it. StartMatch creates the director on a new GameObject and stores it in s. Boot then loads the
 * config, forces battle state, clears old bots, places the client's tank, spawns the other bots,
 * attaches and configures a driver on every tank, builds the landmark catalogue and can connect an
 * IntentBridge. Begin runs either at once (autoStart) or later through BeginMatch; it starts
 * DecisionLoop, which sends JSON requests for each team on a fixed sim-time interval, and replies
 * are routed to drivers by agent id. While running, Update feeds the team belief stores with
 * perception sweeps, and StopMatch tears this down and returns a final State snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Zalritor.QA;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Zalritor.AI
{
    /// <summary>
    /// Drives the agent-vs-agent match on an already booted offline Game.
    /// The director only reads global state (flags, bases, team layers) and
    /// spawns through the ordinary BotManager.spawnBot path.
    ///
    /// Control is API-only: StartMatch / BeginMatch / State / Stop.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class AgentMatchDirector : MonoBehaviour
    {
        /// <summary>Optional config file, relative to the project folder.
        /// Absent = defaults.</summary>
        public const string ConfigRelativePath = "Temp/agent-match.json";

        /// <summary>
        /// Static handle to the live director. StartMatch sets it and OnDestroy clears it only if
        /// it still points at this instance; every static API method reads through it.
        /// </summary>
        public static AgentMatchDirector s { get; private set; }

        /// <summary>
        /// Defaults that LoadConfig overrides field by field. Any key missing from the JSON keeps
        /// the value written here.
        /// </summary>
        public sealed class Config
        {
            /// <summary>Bots per side (clamped to 1–5).</summary>
            public int teamSize = 3;
            /// <summary>Base seed; each tank gets a seed derived from it.</summary>
            public int seed = 20260727;
            /// <summary>
            /// Identifies the run in telemetry phase events, in the bridge connection and in the
            /// API replies.
            /// </summary>
            public string runId = "run-local";
            /// <summary>
            /// Passed to IntentBridge.Connect only when useBroker is true, and reported in
            /// StartMatch's reply only in that case.
            /// </summary>
            public string brokerUrl = "ws://127.0.0.1:8791";
            /// <summary>If false, no decision bridge is created.</summary>
            public bool useBroker = true;
            /// <summary>Decision cadence in sim seconds (Time.time), used
            /// until the bridge handshake supplies its own interval.</summary>
            public float decisionIntervalSec = 2f;
            /// <summary>Play-session length cap (sim seconds).</summary>
            public float durationSec = 10f;
            /// <summary>
            /// When true, Boot calls Begin straight away. When false, the squads are spawned and
            /// armed but stay idle until BeginMatch.
            /// </summary>
            public bool autoStart = true;
            /// <summary>Movement profile id passed to spawnBot; 4 is
            /// replaced by 1.</summary>
            public int carChoice = 1;
        }

        /// <summary>
        /// Replaced in place by LoadConfig during Boot, before any other step reads it.
        /// </summary>
        private Config _cfg = new Config();
        /// <summary>
        /// One store per team. Update fills them through AgentPerception.SquadSweep, and they are
        /// serialized as enemyContacts in that team's decision request.
        /// </summary>
        private TeamBeliefStore _redBeliefs;
        private TeamBeliefStore _blueBeliefs;
        /// <summary>
        /// Stays null when useBroker is false. Every use checks for null, so the match still runs,
        /// but drivers get no broker assignments.
        /// </summary>
        private IntentBridge _bridge;

        // Squads, by config team name ("red"/"blue").
        private readonly List<AgentTankDriver> _all = new List<AgentTankDriver>();
        /// <summary>
        /// Membership in these lists decides each driver's team during configuration. The order
        /// gives each tank its slot and the number in its agent id.
        /// </summary>
        private readonly List<AgentTankDriver> _red = new List<AgentTankDriver>();
        private readonly List<AgentTankDriver> _blue = new List<AgentTankDriver>();

        // Named-landmark catalogue: "mb-*" ids -> level positions.
        // Discovered, never hard-coded: bases, flag stands, named buildings,
        // midfield and flanks (derived from the bases).
        public const int MaxLandmarks = 24;
        /// <summary>
        /// Maps landmark ids to world positions. It is rebuilt from the scene by BuildLandmarks and
        /// sent with every decision request.
        /// </summary>
        private readonly Dictionary<string, Vector3> _landmarks = new Dictionary<string, Vector3>();
        /// <summary>
        /// Only building landmarks get an entry here; bases, flags, midfield and flanks appear in
        /// _landmarks alone.
        /// </summary>
        private readonly Dictionary<string, string> _landmarkKinds = new Dictionary<string, string>();

        /// <summary>
        /// Counts requests still awaiting a reply in sync-pause mode. The first request sent calls
        /// PauseSim and the last reply calls ResumeSim.
        /// </summary>
        private int _inFlight;                 // sync-pause bookkeeping
        private bool _running;
        /// <summary>
        /// Set only at the very end of a successful Boot, so any early error return leaves
        /// BeginMatch refusing with not-armed.
        /// </summary>
        private bool _armed;
        /// <summary>
        /// Taken from Time.time in Begin. ElapsedSimSec and the duration cap both measure from this
        /// point.
        /// </summary>
        private float _startSimTime;
        /// <summary>
        /// Incremented once per DecisionLoop cycle, even before the handshake completes and nothing
        /// is sent.
        /// </summary>
        private int _decisionRounds;           // pause/request rounds issued
        /// <summary>
        /// Counts assignments that matched a tank in the squad; assignments for unknown tank ids
        /// are not counted.
        /// </summary>
        private int _assignmentsApplied;

        // Recent-shot ring buffer for damage attribution (victim health
        // deltas -> shooter id).
        public const float AttributionWindowSec = 2.5f;
        /// <summary>
        /// Fixed 64-slot ring written by RecordShot. Once it wraps, the newest shot overwrites the
        /// oldest, so only the last 64 shots can ever be attributed.
        /// </summary>
        private readonly ShotRecord[] _recentShots = new ShotRecord[64];
        private int _shotCursor;
        /// <summary>
        /// A default slot has a null shooterId, which is how AttributeDamage skips slots that were
        /// never written.
        /// </summary>
        private struct ShotRecord
        {
            public string shooterId;
            public string targetId;
            /// <summary>
            /// Sim time (Time.time) when the shot was recorded, compared against the attribution
            /// window.
            /// </summary>
            public float t;
        }

        // ------------------------------------------------------------------
        // API surface
        // ------------------------------------------------------------------

        public bool IsRunning { get { return _running; } }
        /// <summary>
        /// Reads 0 whenever the match is not running, including after StopMatch.
        /// </summary>
        public float ElapsedSimSec { get { return _running ? (Time.time - _startSimTime) : 0f; } }
        /// <summary>
        /// Exposes the live _all list through a read-only interface rather than a copy.
        /// </summary>
        public IReadOnlyList<AgentTankDriver> Roster { get { return _all; } }

        /// <summary>Create the director, configure + spawn the squads from an
        /// already-booted Game. Does not advance the match until BeginMatch
        /// (or automatically when config.autoStart).</summary>
        public static object StartMatch()
        {
            // Only a running match blocks a new start. A stopped director does not, and s is
            // simply pointed at the new instance.
            if (s != null && s._running) return new { ok = false, api = "startAgentMatch", error = "already-running", tanks = s._all.Count };
            var g = Game.s;
            if (g == null) return new { ok = false, api = "startAgentMatch", error = "no-game" };
            if (BotManager.s == null) return new { ok = false, api = "startAgentMatch", error = "no-botmanager" };
            // An offline boot must have produced a client, because that client's tank becomes the
            // first tank of its team.
            if (!g.hasClient || g.client == null)
                return new { ok = false, api = "startAgentMatch", error = "no-client", detail = "offline boot did not arm — check Temp/offline-match.flag" };

            // The director gets its own GameObject so it can run coroutines and so Boot can add
            // the IntentBridge component beside it.
            var go = new GameObject("[AgentMatchDirector]");
            var d = go.AddComponent<AgentMatchDirector>();
            s = d;
            // s already points at the new director here, even if Boot returns an error object.
            return d.Boot(g);
        }

        private object Boot(Game g)
        {
            // The config must be loaded before anything below reads _cfg, such as team size, seed
            // or carChoice.
            LoadConfig();
            // Keeps the game updating while the window lacks focus, so the sim clock and the
            // decision coroutine keep advancing.
            Application.runInBackground = true;

            // Put the game into battle state and announce the round once.
            if (g.gameState != GameState.Battle)
            {
                // Runs only when the game is not already in battle, so the round-started event is
                // raised at most once per boot.
                g.gameState = GameState.Battle;
                g.gameActive = true;
                g.paused = false;
                GameEventRaiser.s?.RaiseRoundStarted();
            }

            // Set for the whole match and reset to false in both StopMatch and OnDestroy.
            GunTurret.useFixedPhase = true;

            // Keep BotManager's own update from driving the squads.
            BotManager.s.isActive = false;

            // Remove any pre-existing bots cleanly.
            int cleared = ClearExistingBots(g);

            // Boot aborts if the client has no entity. The game has already been switched to
            // battle and the old bots cleared by this point.
            PlayerEntity clientEntity = g.client.curEntity;
            if (clientEntity == null)
                return new { ok = false, api = "startAgentMatch", error = "client-has-no-entity" };

            // The client's team becomes "my" side. The client fills slot 0 there, so that side
            // spawns perTeam-1 bots and the rival side spawns perTeam.
            bool clientIsBlue = g.client.teamNameEnum == TeamName.Blue;
            string myTeam = clientIsBlue ? "blue" : "red";
            string rivalTeam = clientIsBlue ? "red" : "blue";

            // teamSize 8 becomes 5, and 0 or a negative value becomes 1.
            int perTeam = Mathf.Clamp(_cfg.teamSize, 1, 5);

            // The Client holds the first tank in its own team.
            PlaceClientTank(clientEntity, myTeam, perTeam);
            // all and teams stay index-aligned, and that index later picks each tank's profile and
            // seed offset.
            var all = new List<PlayerEntity> { clientEntity };
            var teams = new List<string> { myTeam };

            // Starts at 1 because index 0 of the client's team is the client's own tank.
            for (int i = 1; i < perTeam; i++)
            {
                PlayerEntity e = SpawnAgentBot(myTeam, i, perTeam);
                // A failed spawn ends Boot here. Bots already spawned stay in the scene and _armed
                // stays false.
                if (e == null) return new { ok = false, api = "startAgentMatch", error = "spawn-failed", team = myTeam, index = i };
                all.Add(e); teams.Add(myTeam);
            }
            for (int i = 0; i < perTeam; i++)
            {
                PlayerEntity e = SpawnAgentBot(rivalTeam, i, perTeam);
                if (e == null) return new { ok = false, api = "startAgentMatch", error = "spawn-failed", team = rivalTeam, index = i };
                all.Add(e); teams.Add(rivalTeam);
            }

            _redBeliefs = new TeamBeliefStore("red");
            _blueBeliefs = new TeamBeliefStore("blue");

            // Sight mask = every layer except the layers the tanks sit on.
            int worldMask = 0;
            // Tanks on layers 8 and 9 give worldMask 0x300, so the sight mask covers every layer
            // except those two and tanks never count as occluders.
            for (int i = 0; i < all.Count; i++) worldMask |= 1 << all[i].gameObject.layer;
            LayerMask matchSightMask = ~worldMask;

            // Profiles are handed out round-robin by spawn index, wrapping with i %
            // profiles.Length.
            HumanProfile[] profiles = HumanProfileLibrary.LoadOrBuild();
            int redIdx = 0, blueIdx = 0;
            for (int i = 0; i < all.Count; i++)
            {
                bool onBlue = teams[i] == "blue";
                // Per-team counters give ids like red-1, red-2. The client, being first in its
                // team, always gets <team>-1.
                int idx = onBlue ? blueIdx++ : redIdx++;
                string agentId = teams[i] + "-" + (idx + 1);
                // A driver already on the tank is reused rather than duplicated.
                var drv = all[i].gameObject.GetComponent<AgentTankDriver>() ?? all[i].gameObject.AddComponent<AgentTankDriver>();
                _all.Add(drv);
                (onBlue ? _blue : _red).Add(drv);
                // Setting a component's name renames its GameObject, and the second pass reads the
                // id back from it.
                drv.name = agentId;
            }
            // Second pass: configure now that both squads are complete.
            for (int i = 0; i < _all.Count; i++)
            {
                // Configuration waits for this pass because each driver needs both the finished
                // own squad and the finished enemy squad.
                bool onBlue = _blue.Contains(_all[i]);
                var own = onBlue ? _blue : _red;
                var other = onBlue ? _red : _blue;
                var ownStore = onBlue ? _blueBeliefs : _redBeliefs;
                string id = _all[i].name;
                // The slot is the tank's position within its own squad, which matches the number
                // in its id minus one.
                int slot = own.IndexOf(_all[i]);
                // Each tank's seed is the base seed plus 7919 times its spawn index; with seed
                // 100, the tank at index 2 gets 100 + 15838 = 15938.
                _all[i].Configure(this, id, onBlue ? "blue" : "red", slot,
                    profiles[i % profiles.Length], ownStore,
                    own, other, _cfg.seed + i * 7919, matchSightMask);
            }

            // Built after spawning, so both StartMatch's reply and every later request carry the
            // catalogue.
            BuildLandmarks();

            if (_cfg.useBroker)
            {
                // The bridge lives on the director's GameObject, and its handlers are subscribed
                // before Connect so they are in place when replies start coming in.
                _bridge = gameObject.AddComponent<IntentBridge>();
                _bridge.OnAssignments += HandleAssignments;
                _bridge.OnNoDecision += HandleNoDecision;
                _bridge.Connect(_cfg.brokerUrl, _cfg.runId, new[] { "red", "blue" });
            }

            // Armed only after squads, landmarks and bridge are all set up.
            _armed = true;
            if (_cfg.autoStart) Begin();

            // The route lengths use Vector3.zero for a missing base or flag, and read -1 when
            // RouteLength finds no path.
            return new
            {
                ok = true,
                api = "startAgentMatch",
                running = _running,
                autoStarted = _cfg.autoStart,
                runId = _cfg.runId,
                teamSize = perTeam,
                tanks = _all.Count,
                red = _red.Count,
                blue = _blue.Count,
                client = _all.Count > 0 ? _all[0].name : null,
                clientTeam = myTeam,
                cleared,
                brokerUrl = _cfg.useBroker ? _cfg.brokerUrl : null,
                landmarks = _landmarks.Count,
                landmarkIds = LandmarkIds(),
                routeRedToBlueFlag = RouteLength(
                    Base.red != null && Base.red.tf != null ? Base.red.pos : Vector3.zero,
                    FlagManager.s != null && FlagManager.s.flagBlue != null && FlagManager.s.flagBlue.tf != null ? FlagManager.s.flagBlue.tf.position : Vector3.zero),
                routeBlueToRedFlag = RouteLength(
                    Base.blue != null && Base.blue.tf != null ? Base.blue.pos : Vector3.zero,
                    FlagManager.s != null && FlagManager.s.flagRed != null && FlagManager.s.flagRed.tf != null ? FlagManager.s.flagRed.tf.position : Vector3.zero),
                profiles = ProfileNames(),
            };
        }

        /// <summary>
        /// Starts a match that Boot armed with autoStart off. It fails if nothing is armed or a
        /// match is already running.
        /// </summary>
        public static object BeginMatch()
        {
            if (s == null || !s._armed) return new { ok = false, api = "beginAgentMatch", error = "not-armed" };
            if (s._running) return new { ok = false, api = "beginAgentMatch", error = "already-running" };
            s.Begin();
            return new { ok = true, api = "beginAgentMatch", runId = s._cfg.runId, tanks = s._all.Count, durationSec = s._cfg.durationSec };
        }

        /// <summary>
        /// Drivers are activated before _running is set and the loop starts, so the first decision
        /// round sees active tanks.
        /// </summary>
        private void Begin()
        {
            for (int i = 0; i < _all.Count; i++) if (_all[i] != null) _all[i].Activate();
            _running = true;
            _startSimTime = Time.time;
            // The coroutine ends by itself once _running is false.
            StartCoroutine(DecisionLoop());
            // Logs the configured teamSize, which can differ from the clamped per-team count that
            // was actually spawned.
            Zalritor.Telemetry.MatchEvents.MatchPhase("start", "runId=" + _cfg.runId + " perTeam=" + _cfg.teamSize + " seed=" + _cfg.seed);
        }

        // ------------------------------------------------------------------
        // Config loading + squad spawn
        // ------------------------------------------------------------------

        private void LoadConfig()
        {
            // Application.dataPath plus ".." resolves to the project folder, so the file is read
            // from Temp under that folder.
            string path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", ConfigRelativePath));
            if (!File.Exists(path))
            {
                Debug.Log("[AgentMatchDirector] no " + ConfigRelativePath + " — using defaults.");
                return;
            }
            // A parse or read failure only logs a warning. Fields assigned before the failing line
            // keep their loaded values, and later fields keep their defaults.
            try
            {
                var o = JObject.Parse(File.ReadAllText(path));
                // Value<int?> gives null for a missing key, and the ?? then keeps the current
                // value.
                _cfg.teamSize = o.Value<int?>("teamSize") ?? _cfg.teamSize;
                _cfg.seed = o.Value<int?>("seed") ?? _cfg.seed;
                _cfg.runId = o.Value<string>("runId") ?? _cfg.runId;
                _cfg.brokerUrl = o.Value<string>("brokerUrl") ?? _cfg.brokerUrl;
                _cfg.useBroker = o.Value<bool?>("useBroker") ?? _cfg.useBroker;
                _cfg.decisionIntervalSec = o.Value<float?>("decisionIntervalSec") ?? _cfg.decisionIntervalSec;
                _cfg.durationSec = o.Value<float?>("durationSec") ?? _cfg.durationSec;
                _cfg.autoStart = o.Value<bool?>("autoStart") ?? _cfg.autoStart;
                _cfg.carChoice = o.Value<int?>("carChoice") ?? _cfg.carChoice;
                // carChoice 4 is rewritten to 1 after loading, so spawnBot never receives 4 from
                // this config.
                if (_cfg.carChoice == 4) _cfg.carChoice = 1;
            }
            catch (Exception ex) { Debug.LogWarning("[AgentMatchDirector] bad " + ConfigRelativePath + ": " + ex.Message + " — using defaults."); }
        }

        /// <summary>Place the Client's own tank on its team base so symmetric
        /// matches start symmetric. Same placement rule as the bots.</summary>
        private void PlaceClientTank(PlayerEntity clientEntity, string team, int perTeam)
        {
            Base b = team == "blue" ? Base.blue : Base.red;
            // The base's spawnTF is preferred, with the base transform as fallback. With neither,
            // the client stays where it is.
            Transform tf = b != null ? (b.spawnTF != null ? b.spawnTF : b.tf) : null;
            if (tf == null || clientEntity == null) return;
            // Uses the same lateral rule as SpawnAgentBot at index 0. With perTeam 3 the client
            // sits at -9 m and the bots at 0 and +9 m along the base's right axis.
            Vector3 p = tf.position + tf.right * (-(perTeam - 1) * 0.5f) * 9f;
            // Velocities are zeroed so the teleport does not carry earlier momentum into the new
            // spot.
            var rb = clientEntity.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero;
            }
            // Raised 1 m above the spawn point and given the base's facing.
            clientEntity.transform.SetPositionAndRotation(p + Vector3.up * 1.0f, tf.rotation);
        }

        /// <summary>Deregister + destroy preexisting bots through the ordinary
        /// removeOtherPlayer path. No-op when there are none.</summary>
        private int ClearExistingBots(Game g)
        {
            var bm = BotManager.s;
            if (bm == null || bm.bots == null) return 0;
            int cleared = 0;
            for (int i = 0; i < bm.bots.Count; i++)
            {
                var p = bm.bots[i];
                if (p == null) continue;
                // Each bot is handled separately, so an exception on one does not stop the rest.
                // Only bots that got through without throwing are counted.
                try
                {
                    if (g != null) g.removeOtherPlayer(p);
                    if (p.curEntity != null && p.curEntity.gameObject != null) UnityEngine.Object.Destroy(p.curEntity.gameObject);
                    cleared++;
                }
                catch { /* already cleaned for that bot */ }
            }
            // The list is replaced regardless, so BotManager no longer tracks any earlier bot,
            // including one whose removal threw.
            bm.bots = new List<Player>();
            return cleared;
        }

        private string[] LandmarkIds()
        {
            var a = new string[_landmarks.Count];
            _landmarks.Keys.CopyTo(a, 0);
            return a;
        }

        private string[] ProfileNames()
        {
            var a = new string[_all.Count];
            // Reports "?" for a driver with no profile.
            for (int i = 0; i < _all.Count; i++) a[i] = _all[i].Profile != null ? _all[i].Profile.profileName : "?";
            return a;
        }

        /// <summary>Spawn one bot for a team via BotManager.spawnBot, at a
        /// temporary transform placed at the team's spawn point.</summary>
        private PlayerEntity SpawnAgentBot(string team, int index, int perTeam)
        {
            Base b = team == "blue" ? Base.blue : Base.red;
            Transform tf = b != null ? (b.spawnTF != null ? b.spawnTF : b.tf) : null;
            // A throwaway GameObject whose only job is to carry the spawn transform into spawnBot.
            var go = new GameObject("AgentSpawn_" + team + "_" + index);
            if (tf != null)
            {
                go.transform.SetPositionAndRotation(tf.position, tf.rotation);
                // Lateral separation along the base axis, 9 m apart.
                float lateral = (index - (perTeam - 1) * 0.5f) * 9f;
                go.transform.position += tf.right * lateral;
            }
            else go.transform.position = transform.position + Vector3.right * (index * 9f);

            var player = BotManager.s.spawnBot(_cfg.carChoice, team, go.transform);
            // The temporary spawn object is destroyed five seconds later rather than at once.
            UnityEngine.Object.Destroy(go, 5f);
            // A null return makes Boot abort with spawn-failed.
            return player != null ? player.curEntity : null;
        }

        /// <summary>Register the scene's named buildings as landmarks,
        /// classified relative to the red-to-blue axis.</summary>
        private void BuildSceneLandmarks()
        {
            // A missing blue base falls back to Vector3.forward and a missing red base to the
            // origin, which still gives a usable axis.
            Vector3 bluePos = Base.blue != null && Base.blue.tf != null ? Base.blue.pos : Vector3.forward;
            Vector3 redPos = Base.red != null && Base.red.tf != null ? Base.red.pos : Vector3.zero;
            Vector3 axis = bluePos - redPos;
            // The axis is flattened to the ground plane. If it is shorter than 1 m, it falls back
            // to world forward so the normalize has a real direction.
            axis.y = 0; if (axis.sqrMagnitude < 1f) axis = Vector3.forward;
            axis.Normalize();
            // For an axis along +z this gives +x, so positive lateral offsets are classed east.
            Vector3 side = Vector3.Cross(Vector3.up, axis);
            Vector3 mid = (redPos + bluePos) * 0.5f;
            AddNamed("Big_building_A", "warehouse", axis, side, mid);
            AddNamed("Big_building_B", "hangar", axis, side, mid);
        }

        /// <summary>Find named in-world objects, classify each relative to
        /// the scene (red/mid/blue by axial position, west/east by lateral),
        /// and register at most one landmark per (kind, sector).</summary>
        private void AddNamed(string objectName, string kind, Vector3 axis, Vector3 side, Vector3 mid)
        {
            // Scans every Transform in the scene on each call and matches by name prefix, so
            // numbered copies of a building also qualify.
            var tfs = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None);
            int found = 0;
            for (int i = 0; i < tfs.Length; i++)
            {
                Transform tf = tfs[i];
                if (tf == null || !tf.name.StartsWith(objectName)) continue;
                Vector3 d = tf.position - mid;
                float ax = Vector3.Dot(d, axis), lat = Vector3.Dot(d, side);
                // Uses 40 m bands on both axes. A building 50 m past midfield toward blue and 10 m
                // to the side becomes mb-warehouse-blue-centre.
                string z = ax < -40f ? "red" : (ax > 40f ? "blue" : "mid");
                string l = lat < -40f ? "west" : (lat > 40f ? "east" : "centre");
                string id = "mb-" + kind + "-" + z + "-" + l;
                // The first object found in a sector keeps it. The search is unsorted, so which of
                // several objects in one sector wins is not fixed.
                if (_landmarks.ContainsKey(id)) continue;
                // Reaching the cap ends the whole scan, not just this object.
                if (_landmarks.Count >= MaxLandmarks) return;
                found++;
                _landmarks[id] = tf.position;
                _landmarkKinds[id] = kind;
            }
        }

        /// <summary>Catalogue the scene's discoverable landmarks. Every id
        /// that cannot be discovered is simply absent.</summary>
        private void BuildLandmarks()
        {
            // Cleared first, so calling this again rebuilds the catalogue from the current scene.
            _landmarks.Clear(); _landmarkKinds.Clear();
            // Bases and flags go in first, so they count toward the MaxLandmarks cap that AddNamed
            // checks.
            if (Base.red != null && Base.red.tf != null) _landmarks["mb-base-red"] = Base.red.pos;
            if (Base.blue != null && Base.blue.tf != null) _landmarks["mb-base-blue"] = Base.blue.pos;
            if (FlagManager.s != null)
            {
                if (FlagManager.s.flagRed != null && FlagManager.s.flagRed.tf != null) _landmarks["mb-flag-red"] = FlagManager.s.flagRed.tf.position;
                if (FlagManager.s.flagBlue != null && FlagManager.s.flagBlue.tf != null) _landmarks["mb-flag-blue"] = FlagManager.s.flagBlue.tf.position;
            }
            BuildSceneLandmarks();
            // Midfield = midpoint of the bases.
            if (_landmarks.ContainsKey("mb-base-red") && _landmarks.ContainsKey("mb-base-blue"))
            {
                // Midfield and flanks are derived only when both bases are known, and they are
                // added after the building scan.
                Vector3 mid = (_landmarks["mb-base-red"] + _landmarks["mb-base-blue"]) * 0.5f;
                _landmarks["mb-mid"] = mid;
                // Flanks: 70 m lateral to the mid axis.
                Vector3 axis = _landmarks["mb-base-blue"] - _landmarks["mb-base-red"];
                // The flank direction is the horizontal perpendicular to the red-to-blue line,
                // pointing east in the same sense as BuildSceneLandmarks.
                Vector3 side = Vector3.Cross(Vector3.up, axis.normalized);
                // Flanks sit 70 m to each side of midfield.
                _landmarks["mb-flank-east"] = mid + side * 70f;
                _landmarks["mb-flank-west"] = mid - side * 70f;
            }
        }

        /// <summary>Record an outgoing shot for damage attribution.</summary>
        public void RecordShot(string shooterId, string targetId, float simTime)
        {
            // Overwrites whatever slot the cursor points at, which is the oldest record once the
            // ring is full.
            _recentShots[_shotCursor] = new ShotRecord { shooterId = shooterId, targetId = targetId, t = simTime };
            _shotCursor = (_shotCursor + 1) % _recentShots.Length;
        }

        /// <summary>Most plausible shooter for damage a victim just took:
        /// the most recent shot aimed at that victim inside the attribution
        /// window. "unknown" otherwise.</summary>
        public string AttributeDamage(string victimId, float simTime)
        {
            // Scans all 64 slots because the ring is not ordered by time.
            string best = null;
            float bestT = float.NegativeInfinity;
            for (int i = 0; i < _recentShots.Length; i++)
            {
                var r = _recentShots[i];
                if (r.shooterId == null || r.targetId != victimId) continue;
                // At simTime 10, a shot at 8 is inside the window (2 ≤ 2.5) but one at 7 is
                // outside (3 > 2.5).
                if (simTime - r.t > AttributionWindowSec) continue;
                // Shots stamped later than the query time are ignored.
                if (r.t > simTime) continue;
                // The latest qualifying shot wins when several were aimed at the same victim.
                if (r.t > bestT) { bestT = r.t; best = r.shooterId; }
            }
            return best ?? "unknown";
        }

        /// <summary>Navmesh route length between two world points; endpoints
        /// are snapped onto the navmesh first. -1 when no path exists.</summary>
        public static float RouteLength(Vector3 from, Vector3 to)
        {
            // Static, so StartMatch's reply can call it and it needs no director state.
            var path = new UnityEngine.AI.NavMeshPath();
            Vector3 a = from, b = to;
            // Endpoints snap to the navmesh within 30 m (start) and 40 m (end). If snapping fails,
            // the raw point is used.
            if (UnityEngine.AI.NavMesh.SamplePosition(from, out var hf, 30f, UnityEngine.AI.NavMesh.AllAreas)) a = hf.position;
            if (UnityEngine.AI.NavMesh.SamplePosition(to, out var ht, 40f, UnityEngine.AI.NavMesh.AllAreas)) b = ht.position;
            if (!UnityEngine.AI.NavMesh.CalculatePath(a, b, UnityEngine.AI.NavMesh.AllAreas, path)) return -1f;
            var c = path.corners;
            // A path with fewer than two corners has no segments to measure, so it also yields -1.
            if (c == null || c.Length < 2) return -1f;
            float len = 0f;
            // The length is the sum of straight segments between consecutive corners.
            for (int i = 1; i < c.Length; i++) len += Vector3.Distance(c[i - 1], c[i]);
            return len;
        }

        /// <summary>Resolve a landmark id against the catalogue; unknown ids
        /// yield the fallback.</summary>
        public Vector3 ResolveLandmark(string id, Vector3 fallback)
        {
            Vector3 p;
            // Null, empty and unknown ids all return the caller's fallback.
            return (!string.IsNullOrEmpty(id) && _landmarks.TryGetValue(id, out p)) ? p : fallback;
        }

        /// <summary>Decision cycle: request decisions for both teams, wait the
        /// (sim-clock) interval, repeat until stopped or the duration cap is
        /// reached.</summary>
        private IEnumerator DecisionLoop()
        {
            // Waits one frame before the first request.
            yield return null;
            while (_running)
            {
                // After the handshake, the bridge's interval is used with a 0.25 s floor, so 0.1
                // becomes 0.25. Before the handshake, the config interval applies.
                float interval = _bridge != null && _bridge.HandshakeComplete
                    ? Mathf.Max(0.25f, _bridge.DecisionIntervalSec) : _cfg.decisionIntervalSec;
                // Sends nothing until the handshake completes, but the round is still counted.
                RequestDecisions();
                _decisionRounds++;
                // The wait follows Time.time, so Time.timeScale stretches or shrinks the
                // wall-clock wait.
                float until = Time.time + interval;
                while (Time.time < until && _running) yield return null;
                // Checked only after each wait, so a round can overrun durationSec. With
                // durationSec 10 and a 3 s interval, the stop comes at about 12 s. A value of 0 or
                // below disables the cap.
                if (_cfg.durationSec > 0f && ElapsedSimSec >= _cfg.durationSec)
                {
                    StopMatch("duration-reached");
                    yield break;
                }
            }
        }

        private void RequestDecisions()
        {
            if (_bridge == null || !_bridge.HandshakeComplete) return;
            RequestTeam("red", _red, _redBeliefs);
            RequestTeam("blue", _blue, _blueBeliefs);
        }

        private void RequestTeam(string teamId, List<AgentTankDriver> squad, TeamBeliefStore store)
        {
            // An empty squad sends no request, so it adds nothing to the in-flight count.
            if (squad.Count == 0) return;
            int frame = Time.frameCount;
            float simT = Time.time;
            string body = BuildRequestBody(squad, store, teamId, simT);
            // A null sequence means the request was not sent, and it must not add to the in-flight
            // count.
            string seq = _bridge.SendDecisionRequest(teamId, frame, simT, body);
            if (seq == null) return;
            // Only sync-pause mode tracks in-flight requests. The first one calls PauseSim.
            if (_bridge.Mode == "sync-pause")
            {
                _inFlight++;
                if (_inFlight == 1) PauseSim();
            }
        }

        private void ReleaseInFlight()
        {
            // Floored at zero, so extra or late replies cannot push the count negative.
            if (_bridge == null || _bridge.Mode != "sync-pause") return;
            _inFlight = Mathf.Max(0, _inFlight - 1);
            if (_inFlight == 0) ResumeSim();
        }

        // Simulation pause hooks; currently no-ops.
        private static void PauseSim() { }
        private static void ResumeSim() { }
        private static void ResumeSimIfPaused() { }

        private void HandleAssignments(string teamId, IntentAssignment[] assignments)
        {
            // Released before the null check, so even an empty reply balances the count from its
            // request.
            ReleaseInFlight();
            if (assignments == null) return;
            // Any team id other than "blue" is routed to the red squad.
            var squad = teamId == "blue" ? _blue : _red;
            for (int i = 0; i < assignments.Length; i++)
            {
                var a = assignments[i];
                for (int k = 0; k < squad.Count; k++)
                {
                    // Assignments are matched by AgentId and only the first matching tank gets
                    // each one. An unmatched tankId is dropped silently.
                    if (squad[k] == null || squad[k].AgentId != a.tankId) continue;
                    squad[k].ApplyAssignment(a);
                    _assignmentsApplied++;
                    Zalritor.Telemetry.MatchEvents.IntentAssigned(a.tankId, teamId, AgentIntents.ToWire(a.intent), a.targetRef, a.rationale);
                    break;
                }
            }
        }

        private void HandleNoDecision(string teamId, string reason)
        {
            ReleaseInFlight();
        }

        /// <summary>
        /// Runs perception for both squads every frame while running, stamped with sim time.
        /// </summary>
        private void Update()
        {
            if (!_running) return;
            AgentPerception.SquadSweep(_red, _redBeliefs, Time.time);
            AgentPerception.SquadSweep(_blue, _blueBeliefs, Time.time);
        }

        // ------------------------------------------------------------------
        // End of match
        // ------------------------------------------------------------------

        public static object Stop(string reason = "manual")
        {
            // Fails if no match is running, including a second Stop.
            if (s == null || !s._running) return new { ok = false, api = "stopAgentMatch", error = "not-running" };
            return s.StopMatch(reason);
        }

        private object StopMatch(string reason)
        {
            // Clearing _running first makes DecisionLoop exit at its next check.
            _running = false;
            GunTurret.useFixedPhase = false;
            ResumeSimIfPaused();
            // Pending requests are forgotten, and the handlers are unsubscribed just below, so
            // late replies are not handled.
            _inFlight = 0;
            // The snapshot is taken before the bridge disconnects and drivers are disabled, so it
            // still holds live bridge counters but shows running as false.
            var final = State();
            Zalritor.Telemetry.MatchEvents.MatchPhase("end", "reason=" + reason);
            if (_bridge != null)
            {
                _bridge.OnAssignments -= HandleAssignments;
                _bridge.OnNoDecision -= HandleNoDecision;
                _bridge.Disconnect();
            }
            // Drivers are disabled, not destroyed, so the tanks stay in the scene.
            for (int i = 0; i < _all.Count; i++) if (_all[i] != null) _all[i].enabled = false;
            return final;
        }

        private void OnDestroy()
        {
            // Clears s only if it is still this instance, so destroying an older director does not
            // unhook a newer one.
            if (s == this) s = null;
            GunTurret.useFixedPhase = false;
            ResumeSimIfPaused();
        }

        /// <summary>Read-only match state.</summary>
        public static object State()
        {
            // Reports even a stopped director, as long as s is set.
            if (s == null) return new { ok = false, api = "getAgentMatchState", error = "no-director" };
            var list = new List<object>();
            float nearCmd = float.MaxValue; float distMax = 0f;
            int stuck = 0, shots = 0;
            int alive = 0;
            for (int i = 0; i < s._all.Count; i++)
            {
                var d = s._all[i];
                if (d == null) continue;
                var pos = d.transform.position;
                stuck += d.StuckRecoveries; shots += d.ShotsFired;
                // nearestCommand is the smallest DistanceTravelled in the roster and distTravelMax
                // the largest.
                nearCmd = Mathf.Min(nearCmd, d.DistanceTravelled); distMax = Mathf.Max(distMax, d.DistanceTravelled);
                // alive counts tanks that have moved more than 1 m. It does not use IsAlive.
                if (d.DistanceTravelled > 1f) alive++;
                list.Add(new
                {
                    id = d.AgentId,
                    team = d.TeamId,
                    profile = d.Profile != null ? d.Profile.profileName : "?",
                    isAlive = d.IsAlive,
                    health = Mathf.RoundToInt(d.Health),
                    position = new { x = pos.x, y = pos.y, z = pos.z },
                    speed = d.Velocity.magnitude,
                    dist = d.DistanceTravelled,
                    idleSec = d.IdleSeconds,
                    stuckRecoveries = d.StuckRecoveries,
                    pathFailures = d.PathFailures,
                    shotsFired = d.ShotsFired,
                    shotsSpoiled = d.ShotsSpoiled,
                    deaths = d.Deaths,
                    respawns = d.Respawns,
                    diversions = d.Diversions,
                    goalReachable = d.GoalReachable,
                    stuckLog = d.StuckLog,
                    damageTaken = d.DamageTaken,
                    intent = AgentIntents.ToWire(d.Assignment.intent),
                    targetRef = d.Assignment.targetRef,
                    fromBroker = d.Assignment.fromBroker,
                    throttle = d.CommandedThrottle,
                    steer = d.CommandedSteer,
                    speed_rb = d.RigidbodySpeed,
                    freezeMode = d.FreezeMode,
                    isKinematic = d.IsKinematic,
                    inRecovery = d.InRecovery,
                    aimTarget = d.AimTargetId,
                    aimError = d.AimErrorDeg,
                    sweeps = d.Perception != null ? d.Perception.SweepCount : 0,
                    casts = d.Perception != null ? d.Perception.CastCount : 0,
                    visible = d.Perception != null ? d.Perception.VisibleLastSweep : 0,
                    perception = d.Perception == null ? null : new
                    {
                        enemyList = d.Perception.EnemyListCount,
                        loops = d.Perception.LoopEntries,
                        seen = d.Perception.CandidatesSeen,
                        rejSelfDead = d.Perception.RejSelfDead,
                        rejNoList = d.Perception.RejNoEnemyList,
                        rejNoStore = d.Perception.RejNoStore,
                        rejEnemyNull = d.Perception.RejEnemyNull,
                        rejEnemyDead = d.Perception.RejEnemyDead,
                        rejRange = d.Perception.RejRange,
                        rejArc = d.Perception.RejArc,
                        rejOccluded = d.Perception.RejOccluded,
                        maxRangeSq = d.Perception.MinDistSeen == float.MaxValue ? -1f : d.Perception.MinDistSeen,
                        maxArcSeen = d.Perception.MaxArcSeen,
                        blocker = d.Perception.LastBlockerName,
                        sensorRange = d.Perception.maxSightRange,
                        sensorFov = d.Perception.viewAngleDeg,
                    },
                });
            }
            // An empty roster leaves nearCmd at MaxValue, which is reported as 0.
            return new
            {
                ok = true,
                api = "getAgentMatchState",
                running = s._running,
                runId = s._cfg.runId,
                elapsedSimSec = s.ElapsedSimSec,
                tanks = s._all.Count,
                redOnline = s._red.Count,
                blueOnline = s._blue.Count,
                alive,
                nearestCommand = nearCmd == float.MaxValue ? 0f : nearCmd,
                distTravelMax = distMax,
                stuckRecoveries = stuck,
                shotsFired = shots,
                deaths = TotalDeaths(),
                decisionRounds = s._decisionRounds,
                assignmentsApplied = s._assignmentsApplied,
                redBeliefs = s._redBeliefs != null ? s._redBeliefs.Count : 0,
                blueBeliefs = s._blueBeliefs != null ? s._blueBeliefs.Count : 0,
                sweeps = TotalSweeps(),
                casts = TotalCasts(),
                visibleRed = s._redBeliefs != null ? s._redBeliefs.SightingCount : 0,
                visibleBlue = s._blueBeliefs != null ? s._blueBeliefs.SightingCount : 0,
                bridgeConnected = s._bridge != null && s._bridge.IsConnected,
                bridgeHandshake = s._bridge != null && s._bridge.HandshakeComplete,
                bridgeMode = s._bridge != null ? s._bridge.Mode : null,
                requestsSent = s._bridge != null ? s._bridge.RequestsSent : 0,
                responses = s._bridge != null ? s._bridge.ResponsesReceived : 0,
                staleIntents = s._bridge != null ? s._bridge.StaleIntents : 0,
                decisionErrors = s._bridge != null ? s._bridge.DecisionErrors : 0,
                translatorRejects = s._bridge != null ? s._bridge.RejectedAssignments : 0,
                lastError = s._bridge != null ? s._bridge.LastError : null,
                telemetryAppended = Zalritor.Telemetry.MatchEvents.Appended,
                timeScale = Time.timeScale,
                roster = list,
            };
        }

        /// <summary>
        /// Relies on s being set. State calls it only after its null check.
        /// </summary>
        private static int TotalDeaths()
        {
            int n = 0;
            for (int i = 0; i < s._all.Count; i++) if (s._all[i] != null) n += s._all[i].Deaths;
            return n;
        }

        private static int TotalSweeps()
        {
            int n = 0; for (int i = 0; i < s._all.Count; i++) if (s._all[i] != null && s._all[i].Perception != null) n += s._all[i].Perception.SweepCount; return n;
        }

        private static int TotalCasts()
        {
            int n = 0; for (int i = 0; i < s._all.Count; i++) if (s._all[i] != null && s._all[i].Perception != null) n += s._all[i].Perception.CastCount; return n;
        }

        /// <summary>
        /// Returns object members without the outer braces, starting at "tanks", so the caller must
        /// wrap them into a full JSON object.
        /// </summary>
        private string BuildRequestBody(List<AgentTankDriver> squad, TeamBeliefStore store, string teamId, float simT)
        {
            // Invariant culture keeps the decimal separator a dot whatever the machine locale.
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder(1024);
            sb.Append("\"tanks\":[");
            for (int i = 0; i < squad.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(squad[i].ToJsonObject());
            }
            // enemyContacts is whatever the team's belief store serializes for the current sim
            // time.
            sb.Append("],\"enemyContacts\":").Append(store.ToJsonBody(simT));
            bool isBlue = teamId == "blue";
            // ownFlag and enemyFlag are picked by the requesting team, so each side sees the flags
            // from its own view.
            var ownFlag = FlagManager.s != null ? (isBlue ? FlagManager.s.flagBlue : FlagManager.s.flagRed) : null;
            var enemyFlag = FlagManager.s != null ? (isBlue ? FlagManager.s.flagRed : FlagManager.s.flagBlue) : null;
            sb.Append(",\"flagState\":{\"ownFlag\":").Append(FlagJson(ownFlag)).Append(",\"enemyFlag\":").Append(FlagJson(enemyFlag)).Append('}');
            sb.Append(",\"landmarks\":[");
            bool first = true;
            foreach (var kvp in _landmarks)
            {
                if (!first) sb.Append(',');
                first = false;
                // Ids are written without escaping. Coordinates use "0.#", so 12.34 becomes 12.3
                // and 5.0 becomes 5.
                sb.Append("{\"id\":\"").Append(kvp.Key).Append("\",\"type\":\"landmark\",\"pos\":{\"x\":")
                  .Append(kvp.Value.x.ToString("0.#", inv)).Append(",\"y\":").Append(kvp.Value.y.ToString("0.#", inv)).Append(",\"z\":").Append(kvp.Value.z.ToString("0.#", inv)).Append("}}");
            }
            sb.Append(']');
            return sb.ToString();
        }

        private string FlagJson(Flag f)
        {
            var inv = CultureInfo.InvariantCulture;
            // A missing flag or flag transform is reported as home at the origin with no carrier.
            if (f == null || f.tf == null) return "{\"status\":\"home\",\"pos\":{\"x\":0,\"y\":0,\"z\":0},\"carrierId\":null}";
            // Carried takes precedence over home, and home over dropped.
            string status = f.isAttachedToPentity ? "carried" : (f.attachedToBase ? "home" : "dropped");
            string carrier = "null";
            // carrierId names the carrier only when it has an AgentTankDriver; any other carrier
            // is reported as null.
            if (f.ownerPentity != null)
            {
                var drv = f.ownerPentity.GetComponent<AgentTankDriver>();
                if (drv != null) carrier = "\"" + drv.AgentId + "\"";
            }
            var p = f.tf.position;
            return "{\"status\":\"" + status + "\",\"pos\":{\"x\":" + p.x.ToString("0.#", inv) + ",\"y\":" + p.y.ToString("0.#", inv) + ",\"z\":" + p.z.ToString("0.#", inv) + "},\"carrierId\":" + carrier + "}";
        }
    }
}
