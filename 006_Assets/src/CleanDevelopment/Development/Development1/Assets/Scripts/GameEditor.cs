/*
 * Provides developer hotkeys and scriptable cheat methods that change the running match, active in
 * the Unity editor or in builds whose product name contains "TEST". Each frame, Update first
 * applies the inspector toggles (infinite turbo, artificial CPU load and frame-rate cap), then
 * maps key presses to the public action methods unless chat has focus. The action methods reach
 * game state through static members such as Game.s and return silently when those are null. The
 * methods returning object report an anonymous object with a success flag, a name, and either a
 * reason or result data. The spawn cheats look up the shared botManager lazily and force the game
 * into battle state after spawning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalritor;
using UnityEngine;

namespace Zalritor
    {
    public class GameEditor : MonoBehaviour
        {
        public static GameEditor s; // instance
        
        public int editorTestMapID;

        [Tooltip("Shift-T")]
        public bool infiniTurbo;

        public bool debugGuns;
        public bool dbResultsScreen;

        /// <summary>
        /// When above zero, Update writes this to Application.targetFrameRate; zero or a negative
        /// value leaves the frame rate untouched.
        /// </summary>
        public int targetFPS;
        /// <summary>
        /// Number of Mathf.Sqrt calls spent each frame to add CPU load; zero or less skips the loop
        /// entirely.
        /// </summary>
        public int forceLag;

        // Private
        bool botsEnabled = true;

        /// <summary>
        /// Cached in Start; the spawn and state cheats search again while it is still null, but
        /// ToggleBots and KillAllBots do not.
        /// </summary>
        BotManager botManager;
        /// <summary>
        /// Latch for MaxUpgrades; nothing in this class resets it, so upgrades are applied at most
        /// once per instance.
        /// </summary>
        bool maxUpgrades;

        /// <summary>
        /// NonSerialized keeps Unity from saving these with the scene, so they start false each
        /// play session and change here only through their toggle methods.
        /// </summary>
        [NonSerialized]
        public bool disableBotShooting;

        [NonSerialized]
        public bool pretendSlowFPS;


        //
        // INIT
        //
        void Awake()
            {
            // The instance is stored before the build check, so GameEditor.s is non-null even
            // where the component then disables itself.
            s = this; // set instance

            // Disable this while in the build
            if (!Application.isEditor && !Application.productName.Contains("TEST"))
                {
                // Disabling stops Unity from calling Update, but the public cheat methods can
                // still be called directly.
                enabled = false;
                }
            }

        // Initialize variables
        void Start ()
            {
            // Takes the first BotManager found in the scene, or null if there is none; the bot
            // hotkeys then do nothing until a spawn cheat finds one.
            botManager = FindObjectOfType<BotManager>();
            }


        //
        // MAIN LOOP
        //
        void Update()
            {
            // Repeats the Awake guard, so the hotkeys stay inert outside the editor and TEST
            // builds even if the component is enabled again.
            if (!Application.isEditor && !Application.productName.Contains("TEST"))
                return;

            // infinite turbo
            if (infiniTurbo && Game.s != null && Game.s.client != null && Game.s.client.curEntity != null)
                Game.s.client.curEntity.turboJuiceBurnRate = 0;

            // Performance - Kill resources
            if (forceLag > 0)
                {
                db.benchStart();

                // Force CPU lag
                for (int i=0; i<forceLag; i++)
                    {
                    // The result is discarded, so each iteration only costs time; forceLag 100000
                    // means 100000 square roots every frame.
                    Mathf.Sqrt(i);
                    }

                //
                db.benchStop();
                }

            // targetFPS
            if (targetFPS > 0)
                {
                // Assigning only when the value differs avoids rewriting the setting each frame,
                // and an inspector change takes effect on the next frame.
                if (Application.targetFrameRate != targetFPS)
                    Application.targetFrameRate = targetFPS;
                }

            // If user is typing in chat; do not process these keys
            if (Game.s.isChatFocused)
                return;

            // Check shift/alt keys
            bool leftShift  = Input.GetKey(KeyCode.LeftShift)  || Input.GetKey(KeyCode.RightShift);
            // Like leftShift, this accepts the key on either side despite its name.
            bool leftAlt    = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            // Most hotkeys below accept Shift or Alt; H needs Alt, F, T and M need Shift, and X
            // needs no modifier.
            bool eitherHeld = leftShift || leftAlt;

            if (Input.GetKeyDown(KeyCode.K) && eitherHeld)
                {
                KillClient();
                }

            if (Input.GetKeyDown(KeyCode.L) && eitherHeld)
                {
                ToggleClientKinematic();
                }

            if (Input.GetKeyDown(KeyCode.H) && leftAlt)
                {
                HurtClient();
                }

            if (Input.GetKeyDown(KeyCode.I) && eitherHeld)
                {
                MakeClientInvincible();
                }

            if (Input.GetKeyDown(KeyCode.B) && eitherHeld)
                {
                ToggleBots();
                }

            if (Input.GetKeyDown(KeyCode.F) && leftShift)
                {
                TogglePretendSlowFPS();
                }

            // X is the only hotkey without a modifier, so a plain X press toggles bot shooting
            // whenever chat is not focused.
            if (Input.GetKeyDown(KeyCode.X))
                {
                ToggleBotShooting();
                }

            if (Input.GetKeyDown(KeyCode.Q) && eitherHeld)
                {
                ForceEndRound();
                }

            if (Input.GetKeyDown(KeyCode.G) && eitherHeld)
                {
                GrabEnemyFlag();
                }

            if (Input.GetKeyDown(KeyCode.T) && leftShift)
                {
                ToggleInfiniTurbo();
                }

            if (Input.GetKeyDown(KeyCode.M) && leftShift)
                {
                MaxUpgrades();
                }

            // C key, to toggle console; must be holding shift or alt
            if (Input.GetKeyDown(KeyCode.C) & eitherHeld)
                {
                ToggleConsole();
                }

            // Control-Shift-C, to clear console
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.C) & leftShift)
                {
                ClearConsole();
                }
            }


        //
        // METHODS
        //

        public void KillClient()
            {
            // Validate vars
            if (Game.s == null || Game.s.client == null || Game.s.client.curEntity == null)
                {
                // Each client action repeats this guard, so pressing its hotkey while the client
                // has no entity is a silent no-op.
                return;
                }

            Game.s.client.curEntity.addHealth(-100, PlayerEntity.InjuryCause.None);
            }

        public void ToggleClientKinematic()
            {
            // Validate vars
            if (Game.s == null || Game.s.client == null || Game.s.client.curEntity == null)
                {
                return;
                }

            // Flips the rigidbody's kinematic flag, so a second press restores the previous state;
            // while it is kinematic, Unity physics stops moving the body.
            Game.s.client.curEntity.rb.isKinematic = !Game.s.client.curEntity.rb.isKinematic;
            }

        public void HurtClient()
            {
            // Validate vars
            if (Game.s == null || Game.s.client == null || Game.s.client.curEntity == null)
                {
                return;
                }

            // A quarter of KillClient's -100, so four presses of Alt-H pass the same total amount
            // to addHealth.
            Game.s.client.curEntity.addHealth(-25, PlayerEntity.InjuryCause.None);
            }

        public void MakeClientInvincible()
            {
            // Validate vars
            if (Game.s == null || Game.s.client == null || Game.s.client.curEntity == null)
                {
                return;
                }

            print("GameEditor: Invincible Client");
            // Only zeroes armorCoef; this is not a toggle, and nothing here restores the earlier
            // value.
            Game.s.client.curEntity.armorCoef = 0;
            }

        public void ToggleBots()
            {
            // Validate vars
            if (botManager == null || botManager.bots == null)
                {
                // Unlike the spawn cheats, this does not search for a BotManager again.
                return;
                }

            // The flag is flipped once and the same value is then pushed to every bot below.
            botsEnabled = !botsEnabled;
            print("GameEditor: botsEnabled=" + botsEnabled);

            // Loop bots
            foreach (Player bot in botManager.bots)
                {
                // SetActive(false) deactivates the entity's GameObject without destroying it, so
                // toggling back reactivates the same bots.
                bot.curEntity.gameObject.SetActive(botsEnabled);
                }

            // Stop or start spawning bots
            BotManager.s.isActive = botsEnabled;
            }

        public void TogglePretendSlowFPS()
            {
            // Set bool
            pretendSlowFPS = !pretendSlowFPS;
            print("pretendSlowFPS: " + pretendSlowFPS);
            }

        public void ToggleBotShooting()
            {
            disableBotShooting = !disableBotShooting;
            print("disableBotShooting: " + disableBotShooting);
            }

        /// <summary>
        /// Force the current round to end
        /// </summary>
        public void ForceEndRound()
            {
            // Only gameManager is checked here, since the client is not touched.
            if (Game.s == null || Game.s.gameManager == null)
                {
                return;
                }

            print("GameEditor: Force End-Round");

            // Zero-out the timer, then end the round
            Game.s.curTimeLeft = 0;
            Game.s.endRound();

            // Prevent host from jumping in immediately again
            Game.s.gameManager.masterClientIsReady = false;
            }

        /// <summary>
        /// Grab the enemy team's flag from anywhere
        /// </summary>
        public void GrabEnemyFlag()
            {
            if (Game.s == null || Game.s.client == null || Game.s.client.curEntity == null)
                {
                return;
                }

            if (FlagManager.s == null)
                {
                return;
                }

            // "blue" selects flagBlue; any other value, including null, selects flagRed.
            Game.s.client.curEntity.grabFlag(Game.s.client.enemyTeamName == "blue"
                ? FlagManager.s.flagBlue
                : FlagManager.s.flagRed);
            }

        /// <summary>
        /// Toggle Infinite Turbo - Ignore turbo usage
        /// </summary>
        public void ToggleInfiniTurbo()
            {
            // While this is on, Update sets the client's burn rate to zero every frame; turning it
            // off does not restore the earlier rate.
            infiniTurbo = !infiniTurbo;
            }

        /// <summary>
        /// Buy Max Upgrades for Client
        /// </summary>
        public void MaxUpgrades()
            {
            if (Game.s == null || Game.s.client == null || Game.s.client.curEntity == null)
                {
                return;
                }

            if (GameData.s == null)
                {
                return;
                }

            // The latch is set before assigning, so later presses do nothing even after the client
            // gets a new entity.
            if (!maxUpgrades)
                {
                maxUpgrades = true;
                // Every stat gets the same level from settings; for example, a maximum of 5
                // produces an array of seven 5s.
                int num = GameData.s.settings.maxUpgradeLevelPerStat;
                Game.s.client.curEntity.assignUpgrades(new int[] { num, num, num, num, num, num, num });
                print("EDITOR: Maximized Upgrades");
                }
            }

        /// <summary>
        /// Toggle console visibility
        /// </summary>
        public void ToggleConsole()
            {
            if (Admin.s == null)
                {
                return;
                }

            print("GameEditor: Toggle Console");
            Admin.s.toggleConsole();
            }

        /// <summary>
        /// Clear console
        /// </summary>
        public void ClearConsole()
            {
            if (Admin.s == null)
                {
                return;
                }

            print("GameEditor: Clear Console");
            Admin.s.clearConsole();
            }

        /// <summary>
        /// Has no hotkey in Update; it uses the same null guards and team-to-flag choice as
        /// GrabEnemyFlag.
        /// </summary>
        public void TeleportToEnemyBase()
            {
            if (Game.s == null || Game.s.client == null || Game.s.client.curEntity == null)
                return;
            if (FlagManager.s == null)
                return;
            Flag f = Game.s.client.enemyTeamName == "blue" ? FlagManager.s.flagBlue : FlagManager.s.flagRed;
            // Returns silently when the chosen flag reference is null.
            if (f == null) return;
            // Only the transform position changes; rotation and rigidbody velocity are left as
            // they were.
            Game.s.client.curEntity.transform.position = f.transform.position;
            print("GameEditor: Teleported client to enemy base");
            }

        /// <summary>
        /// Has no hotkey; unlike ToggleBots, it skips null bots and bots without an entity.
        /// </summary>
        public void KillAllBots()
            {
            if (botManager == null || botManager.bots == null) return;
            foreach (Player bot in botManager.bots)
                {
                // -9999 is far larger than the -100 that KillClient passes for the client.
                if (bot != null && bot.curEntity != null)
                    bot.curEntity.addHealth(-9999f, PlayerEntity.InjuryCause.None);
                }
            print("GameEditor: Killed all bots");
            }

        /// <summary>
        /// Instantiate a networked player prefab beside the client's car
        /// (or at the red spawn) and report where it was placed.
        /// </summary>
        public object SpawnNetworkBotCheat()
            {
            // Each failed check returns early with its own reason string, and nothing is spawned.
            if (Game.s == null || Game.s.gameManager == null)
                return new { success = false, reason = "no-game" };
            if (!PhotonNetwork.inRoom)
                return new { success = false, reason = "not-in-room" };
            GameObject playerPrefab = Game.s.gameManager.playerPrefab;
            if (playerPrefab == null)
                return new { success = false, reason = "no-player-prefab" };

            Vector3 pos;
            Quaternion rot;
            if (Game.s.client != null && Game.s.client.curEntity != null)
                {
                Transform tf = Game.s.client.curEntity.tf;
                // The spawn point is eight units to the car's right and two units above it; a car
                // at the origin facing +Z gives (8, 2, 0), with the car's rotation.
                pos = tf.position + tf.right * 8f + Vector3.up * 2f;
                rot = tf.rotation;
                }
            else if (botManager != null && botManager.redSpawnTF != null)
                {
                // Without a client entity the red spawn transform is used; with neither, the
                // fallback is a point five units above the origin with identity rotation.
                pos = botManager.redSpawnTF.position;
                rot = botManager.redSpawnTF.rotation;
                }
            else
                {
                pos = Vector3.up * 5f;
                rot = Quaternion.identity;
                }

            // PUN instantiates by prefab name in interest group 0 with no instantiation data.
            GameObject spawned = PhotonNetwork.Instantiate(playerPrefab.name, pos, rot, 0, null);
            // Falls back to null when Instantiate returns null, and the result still reports
            // success.
            string echoed = spawned != null ? spawned.name : null;
            print("GameEditor: SpawnNetworkBotCheat instantiated " + playerPrefab.name);
            return new { success = true, name = "spawnNetworkBot", cartName = playerPrefab.name, networkedEntityName = echoed, position = new { x = pos.x, y = pos.y, z = pos.z } };
            }

        /// <summary>
        /// Spawn a deathmatch pair of bots and force the game into battle.
        /// </summary>
        public object SpawnBotDeathmatchCheat()
            {
            // The lookup is repeated here, so this works even if Start ran before any BotManager
            // existed.
            if (botManager == null)
                botManager = FindObjectOfType<BotManager>();
            if (botManager == null)
                return new { success = false, name = "spawnBotDeathmatch", reason = "no-botmanager" };

            // Headless: force runInBackground true so server ticks run
            Application.runInBackground = true;
            // A forceCarChoiceNum above zero is used as is, and zero or a negative value falls
            // back to car 1; for example, 3 gives 3 and 0 gives 1.
            int carId = (botManager.forceCarChoiceNum > 0) ? botManager.forceCarChoiceNum : 1;
            botManager.spawnDeathmatchPair(carId);

            // Force the game into battle so the bots start acting
            if (Game.s != null && Game.s.gameState != GameState.Battle)
            {
                // This is entered only when the game is not already in battle, so
                // RaiseRoundStarted is not raised for a round already in Battle.
                Game.s.gameState = GameState.Battle;
                Game.s.gameActive = true;
                Game.s.paused = false;
                // The null-conditional skips the event when no GameEventRaiser instance exists.
                Zalritor.QA.GameEventRaiser.s?.RaiseRoundStarted();
                print("GameEditor: forced Game.gameState=Battle + gameActive=true for headless deathmatch");
            }

            // Counts every bot the manager holds, including any that existed before this spawn.
            int botCount = (botManager.bots != null) ? botManager.bots.Count : 0;
            print("GameEditor: SpawnBotDeathmatchCheat spawned pair, bots=" + botCount);
            return new { success = true, name = "spawnBotDeathmatch", botCount = botCount };
            }

        /// <summary>
        /// Spawn perTeam bots on each team and force the game into battle.
        /// </summary>
        public object SpawnBotTeamMatchCheat(int perTeam = 2)
            {
            if (botManager == null)
                botManager = FindObjectOfType<BotManager>();
            if (botManager == null)
                return new { success = false, name = "spawnBotTeamMatch", reason = "no-botmanager" };

            Application.runInBackground = true;
            int carId = (botManager.forceCarChoiceNum > 0) ? botManager.forceCarChoiceNum : 1;
            // perTeam is passed straight through; the default is 2, and SpawnBotTeamMatchFullCheat
            // passes 4.
            botManager.spawnTeamMatch(perTeam, carId);

            if (Game.s != null && Game.s.gameState != GameState.Battle)
            {
                Game.s.gameState = GameState.Battle;
                Game.s.gameActive = true;
                Game.s.paused = false;
                Zalritor.QA.GameEventRaiser.s?.RaiseRoundStarted();
                print("GameEditor: forced Game.gameState=Battle + gameActive=true for headless team match");
            }

            int botCount = (botManager.bots != null) ? botManager.bots.Count : 0;
            print("GameEditor: SpawnBotTeamMatchCheat spawned " + botCount + " bots (" + perTeam + " per team)");
            return new { success = true, name = "spawnBotTeamMatch", botCount = botCount, perTeam = perTeam };
            }

        /// <summary>
        /// Full 4v4 team match; same as SpawnBotTeamMatchCheat with perTeam=4.
        /// </summary>
        public object SpawnBotTeamMatchFullCheat() => SpawnBotTeamMatchCheat(perTeam: 4);

        /// <summary>
        /// These four methods forward to AgentMatchDirector and return its result unchanged; Stop
        /// passes the string "cheat".
        /// </summary>
        public object StartAgentMatchCheat() => Zalritor.AI.AgentMatchDirector.StartMatch();

        public object BeginAgentMatchCheat() => Zalritor.AI.AgentMatchDirector.BeginMatch();

        public object StopAgentMatchCheat() => Zalritor.AI.AgentMatchDirector.Stop("cheat");

        public object GetAgentMatchStateCheat() => Zalritor.AI.AgentMatchDirector.State();

        /// <summary>
        /// Return a snapshot of every bot's brain state, position and team,
        /// plus the overall game and bot manager state.
        /// </summary>
        public object GetBotStateCheat()
            {
            if (botManager == null)
                botManager = FindObjectOfType<BotManager>();
            // A null bots list fails the whole snapshot, while null entries inside it are skipped
            // below.
            if (botManager == null || botManager.bots == null)
                return new { success = false, name = "getBotState", reason = "no-bots" };

            var botList = new System.Collections.Generic.List<object>();
            foreach (Player b in botManager.bots)
                {
                if (b == null)
                    continue;

                PlayerEntity e = b.curEntity;
                if (e == null)
                    continue;

                // Brain may be null; all brain access is guarded.
                BotBrain brain = e.botBrain;

                mgGun gun = e.gun;
                // Compares the exact type, so an entity whose runtime type is a subclass of mgCar
                // gets null here and reports throttle and steer as 0.
                mgCar carBase = (e.GetType() == typeof(mgCar)) ? e as mgCar : null;

                // A missing transform or rigidbody falls back to a zero position and zero speed
                // instead of failing the entry.
                Vector3 pos = e.tf != null ? e.tf.position : Vector3.zero;
                float vel  = e.rb != null ? e.rb.linearVelocity.magnitude : 0f;

                // Bot's current target
                PlayerEntity tgt = brain != null ? brain.target : null;
                string tgtName = (tgt != null && tgt.player != null) ? tgt.player.nickname : null;
                // -1 means no target or no target transform, which keeps it apart from a real
                // distance of 0.
                float tgtDist  = (tgt != null && tgt.tf != null)
                    ? Vector3.Distance(pos, tgt.tf.position)
                    : -1f;

                // -1 means getTeamEnemies returned null and -2 means it threw; catching the
                // exception keeps one bot from aborting the whole snapshot.
                int enemyCount = -1;
                try
                    {
                    List<PlayerEntity> enemies = b.getTeamEnemies();
                    enemyCount = (enemies != null) ? enemies.Count : -1;
                    }
                catch
                    {
                    enemyCount = -2;
                    }

                // Each brain-derived field has a fallback; for a bot without a brain, intent reads
                // "None", cFrame -1 and hasDrive false.
                botList.Add(new
                    {
                    nickname       = b.nickname,
                    team           = b.teamName,
                    teamEnum       = b.teamNameEnum.ToString(),
                    alive          = e.isAlive,
                    detectedEnemies = enemyCount,
                    pos            = new { x = pos.x, y = pos.y, z = pos.z },
                    linearSpeed    = vel,
                    target         = tgtName,
                    targetDist     = tgtDist,

                    // bot_brain state
                    intent         = (brain != null) ? brain.intent.ToString() : "None",
                    intentMode     = (brain != null) ? brain.intentMode.ToString() : "None",
                    strategyName   = (brain != null) ? brain.StrategyName : "None",
                    hasDrive       = (brain != null) && brain.HasDriveOverride,
                    // Distance from the bot to the point the brain most recently
                    // asked it to drive to.
                    botTgtDist     = (brain != null && e.tf != null)
                        ? Vector3.Distance(e.tf.position, brain.botTargetPos)
                        : -1f,
                    cFrame         = (brain != null) ? brain.cFrame     : -1,
                    cStuckframes   = (brain != null) ? brain.cStuckframes : -1,
                    hasNavAgent    = (brain != null) && brain.hasNavMeshFollower,

                    // fire state
                    gunFiring      = (gun != null) && gun.isFiring,
                    gunCanHit      = (gun != null) && gun.botCanHitTarget,

                    bellyShotActive = (brain != null) && brain.bellyShotActive,

                    // throttle/steer
                    throttle       = (carBase != null) ? carBase.throttle : 0f,
                    steer          = (carBase != null) ? carBase.steer    : 0f,
                    });
                }

            string gameStateStr = (Game.s != null) ? Game.s.gameState.ToString() : "no-game";
            bool isActive = botManager.isActive;

            // Casting to Behaviour reads Unity's enabled flag of the component, which is separate
            // from the isActive value read above.
            bool botManagerEnabled = ((UnityEngine.Behaviour)botManager).enabled;
            float timeScale = UnityEngine.Time.timeScale;
            bool gameIsActive = (Game.s != null) ? Game.s.gameActive : false;
            // botCount counts the entries built, which can be lower than botManager.bots.Count
            // when bots or their entities are null.
            return new
                {
                success        = true,
                name           = "getBotState",
                botCount       = botList.Count,
                gameState      = gameStateStr,
                botsActive     = isActive,
                botManagerEnabled= botManagerEnabled,
                timeScale      = timeScale,
                gameIsActive = gameIsActive,
                bots           = botList,
                };
            }

        /// <summary>
        /// Spawn a dummy target plus attacking bots and force the game into battle.
        /// </summary>
        public object SpawnBotsVsDummyCheat(int attackers = 4)
            {
            if (botManager == null)
                botManager = FindObjectOfType<BotManager>();
            if (botManager == null)
                return new { success = false, name = "spawnBotsVsDummy", reason = "no-botmanager" };

            Application.runInBackground = true;
            int carId = (botManager.forceCarChoiceNum > 0) ? botManager.forceCarChoiceNum : 1;
            // attackers defaults to 4, and the result echoes it as attackersPerTeam.
            botManager.spawnBotsVsDummy(attackers, carId);

            if (Game.s != null && Game.s.gameState != GameState.Battle)
            {
                // Same forced-battle step as the other spawn cheats, but without a log line.
                Game.s.gameState = GameState.Battle;
                Game.s.gameActive = true;
                Game.s.paused = false;
                Zalritor.QA.GameEventRaiser.s?.RaiseRoundStarted();
            }

            int botCount = (botManager.bots != null) ? botManager.bots.Count : 0;
            print("GameEditor: SpawnBotsVsDummyCheat spawned dummy + " + attackers + " attackers, total=" + botCount);
            return new { success = true, name = "spawnBotsVsDummy", botCount = botCount, attackersPerTeam = attackers };
        }

        /// <summary>
        /// Broadcast the current server timestamp to everyone in the room
        /// via event 199.
        /// </summary>
        public object PingPeerCheat()
        {
            if (!PhotonNetwork.inRoom)
            {
                return new { success = false, name = "pingPeer", reason = "not-in-room" };
            }

            // Read once, so the raised event and the returned result carry the same timestamp.
            int serverTimestamp = PhotonNetwork.ServerTimestamp;
            // Sends event code 199 with the timestamp as its payload to every player in the room,
            // the sender included, with false as the last argument.
            NetworkProvider.Current.RaiseEvent(
                (byte)199,
                (object)serverTimestamp,
                RaiseEventTarget.All,
                false
            );
            // time is this machine's UTC clock in the round-trip "o" format and is independent of
            // the server timestamp.
            return new { success = true, name = "pingPeer", serverTimestamp = serverTimestamp, time = System.DateTime.UtcNow.ToString("o") };
        }
        }
    }
