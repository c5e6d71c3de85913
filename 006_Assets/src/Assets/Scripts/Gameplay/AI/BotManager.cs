using System.Collections.Generic;
using UnityEngine;
using Zalritor.Core.Math;

namespace Zalritor
{
    /// <summary>
    /// The match's bots: spawns them as local Players driven by a BotBrain, ticks every brain each physics
    /// step while bots are active, and keeps their side of the match — the respawn budget, the team's shot
    /// gate, their flag captures and goals.
    /// </summary>
    public class BotManager : MonoBehaviour
    {
        public static BotManager s;

        [Tooltip("How many bots join a client who is alone in the match.")]
        public int totalBots = 5;
        [Tooltip("Respawns allowed to the client's enemies after startSpawnBots; 0 = no limit.")]
        public int maxEnemySpawns;
        [Tooltip("Car every bot drives; 0 = the team's car.")]
        public int forceCarChoiceNum;
        [Tooltip("Where red bots spawn; empty = the red base.")]
        public Transform redSpawnTF;
        public bool dbMode;

        [Header("Shot gate")]
        [Tooltip("Seconds a team's bots leave between two shots.")]
        public float teamShotSpacing = 0.35f;
        public float nearShotChance = 0.9f;
        public float farShotChance = 0.3f;
        [Tooltip("Distance at which the shot chance has fallen to farShotChance.")]
        public float fireRange = 600f;
        [Tooltip("Closer than this, a failed roll is retried soon (a burst tap).")]
        public float burstDist = 120f;

        /// <summary>Bots are in play: their brains are ticked (the agent match turns this off to drive them itself).</summary>
        public bool isActive;
        public List<Player> bots = new List<Player>();

        int cBotsSpawned;
        int cEnemySpawns;
        readonly Dictionary<string, float> lastTeamShot = new Dictionary<string, float>();

        void Awake()
        {
            s = this;
        }

        void OnDestroy()
        {
            if (s == this)
                s = null;
        }

        void FixedUpdate()
        {
            if (!isActive)
                return;
            for (int i = 0; i < bots.Count; i++)
            {
                Player bot = bots[i];
                if (bot == null || bot.curEntity == null)
                    continue;
                BotBrain brain = bot.curEntity.botBrain;
                if (brain != null && brain.isActiveAndEnabled)
                    brain.fixStepBot();
            }
        }

        // ------------------------------------------------------------------
        //  Spawning
        // ------------------------------------------------------------------

        /// <summary>Fills the match up to totalBots around a client who is alone: every other bot is an enemy
        /// (all of them in Defend), the rest are team-mates.</summary>
        public void startSpawnBots()
        {
            Game g = Game.s;
            isActive = true;
            cEnemySpawns = 0;
            string clientTeam = g.hasClient && !string.IsNullOrEmpty(g.client.teamName) ? g.client.teamName : "blue";
            string enemyTeam = clientTeam == "red" ? "blue" : "red";
            for (int i = bots.Count; i < totalBots; i++)
            {
                string team = Game.playMode == PlayMode.Defend || i % 2 == 0 ? enemyTeam : clientTeam;
                spawnBot(carFor(team), team, null);
            }
        }

        /// <summary>Spawns one bot for the team at <paramref name="at"/> (or its team's spawn) and returns its Player,
        /// entity spawned. The spawn point is copied, so the caller may destroy its transform.</summary>
        public Player spawnBot(int carChoice, string team, Transform at)
        {
            Game g = Game.s;
            int n = ++cBotsSpawned;
            bool raceBot = Game.playMode == PlayMode.Race && GameManagerRace.s != null;   // lines up at the start and drives the track
            Transform spawn = spawnPoint(team, raceBot && at == null ? GameManagerRace.s.getStartTF() : at, n);
            GameObject go = Instantiate(GameManager.s.playerPrefab, spawn ? spawn.position : transform.position,
                                        spawn ? spawn.rotation : Quaternion.identity);
            Player bot = go.GetComponent<Player>();
            bot.isBot = true;
            bot.nickname = GuestNickname.Allocate();
            bot.init(false, -n, -n, team, carChoice, false);

            PlayerEntity entity = bot.curEntity;
            BotBrain brain = entity.GetComponent<BotBrain>();
            if (brain == null)
                brain = entity.gameObject.AddComponent<BotBrain>();
            brain.id = n;
            entity.botBrain = brain;
            if (raceBot && entity is mgCar raceCar)
                raceCar.isRaceBot = true;   // BotBrain's race branch, as the race bot's inspector sets it

            g.addOtherPlayer(bot);
            bot.assignTeam(team);
            if (g.hasClient)
                bot.assignIsEnemy();
            entity.initPos(spawn);
            Flag enemyFlag = FlagManager.s == null ? null : bot.enemyTeamName == "blue" ? FlagManager.s.flagBlue : FlagManager.s.flagRed;
            if (Game.arenaMode == ArenaMode.CaptureTheFlag && !GameData.s.settings.isSoccarGame && enemyFlag != null
                && !bots.Exists(b => b != null && b.teamName == bot.teamName))
            {
                // the team's first bot runs for the enemy flag
                entity.targetFlag = enemyFlag;
                brain.intendCaptureFlag();
            }
            bots.Add(bot);
            return bot;
        }

        public void spawnDeathmatchPair(int carId)
        {
            isActive = true;
            spawnBot(carId, "red", null);
            spawnBot(carId, "blue", null);
        }

        public void spawnTeamMatch(int perTeam, int carId)
        {
            isActive = true;
            for (int i = 0; i < perTeam; i++)
            {
                spawnBot(carId, "red", null);
                spawnBot(carId, "blue", null);
            }
        }

        /// <summary>A blue dummy that never drives (its brain is off), and red attackers.</summary>
        public void spawnBotsVsDummy(int attackers, int carId)
        {
            isActive = true;
            Player dummy = spawnBot(carId, "blue", null);
            dummy.curEntity.botBrain.enabled = false;
            for (int i = 0; i < attackers; i++)
                spawnBot(carId, "red", null);
        }

        int carFor(string team)
        {
            if (forceCarChoiceNum > 0)
                return forceCarChoiceNum;
            return team == "blue" ? 1 : 2;
        }

        Transform spawnPoint(string team, Transform at, int n)
        {
            Vector3 offset = Vector3.zero;
            if (at == null)
            {
                Base b = team == "blue" ? Base.blue : Base.red;
                if (team == "red" && redSpawnTF != null)
                    at = redSpawnTF;
                else if (b != null)
                    at = b.spawnTF != null ? b.spawnTF : b.tf;
                if (at == null)
                    return null;
                offset = at.right * ((n % 5 - 2) * 9f);
            }
            Transform spawn = new GameObject("botSpawn_" + n).transform;
            spawn.SetParent(transform, false);
            spawn.SetPositionAndRotation(at.position + offset, at.rotation);
            return spawn;
        }

        // ------------------------------------------------------------------
        //  Room changes
        // ------------------------------------------------------------------

        /// <summary>A human joined: the bots leave the match to the humans.</summary>
        public void otherPlayerJoinedRoom()
        {
            isActive = false;
            for (int i = 0; i < bots.Count; i++)
            {
                Player bot = bots[i];
                if (bot == null)
                    continue;
                PlayerEntity entity = bot.curEntity;
                if (entity != null && entity.flagAttached != null)
                    entity.flagAttached.drop("Bot left: " + bot.nickname);
                Game.s.removeOtherPlayer(bot);
                if (entity != null)
                    Destroy(entity.gameObject);
                Destroy(bot.gameObject);
            }
            bots.Clear();
        }

        /// <summary>The client is alone again: the bots come back.</summary>
        public void allPlayersLeftRoom()
        {
            startSpawnBots();
        }

        // ------------------------------------------------------------------
        //  Match rules
        // ------------------------------------------------------------------

        /// <summary>Whether a dead bot may respawn: team-mates of the client always, enemies within maxEnemySpawns.</summary>
        public bool countEnemySpawn(Player bot)
        {
            Game g = Game.s;
            if (g.hasClient && bot.teamName == g.client.teamName)
                return true;
            cEnemySpawns++;
            return maxEnemySpawns <= 0 || cEnemySpawns <= maxEnemySpawns;
        }

        /// <summary>
        /// May a bot of this team shoot at a target this far away now? Team-mates stagger their shots; past that a
        /// roll against a chance that falls with distance decides, and a missed roll up close retries as a burst tap.
        /// </summary>
        public BotFireVerdict JudgeBotShot(string teamName, float dist)
        {
            if (GameEditor.s != null && GameEditor.s.disableBotShooting)
                return BotFireVerdict.StaggerBlocked;
            string team = teamName ?? "";
            float last;
            if (lastTeamShot.TryGetValue(team, out last) && Time.time - last < teamShotSpacing)
                return BotFireVerdict.StaggerBlocked;
            float chance = Mathf.Lerp(nearShotChance, farShotChance, dist / fireRange);
            if (Random.value > chance)
                return dist < burstDist ? BotFireVerdict.BurstTap : BotFireVerdict.RollFailed;
            lastTeamShot[team] = Time.time;
            return BotFireVerdict.Fire;
        }

        /// <summary>A bot carrying the enemy flag reached its base: the capture counts for its team.</summary>
        public void flagWon(PlayerEntity pentity)
        {
            Game g = Game.s;
            Player bot = pentity.player;
            Flag flag = FlagManager.s.getFlagNamed(bot.enemyTeamName);
            if (!FlagCaptureGuard.CanScoreFlag(g.gameState, pentity, flag))
                return;

            g.inform(bot.nickname + " captured the flag!", 5);
            g.winningTeam = bot.teamName;
            g.flagCaptured(pentity);
            if (g.winningTeam == "red")
                g.teamRedFlags++;
            else if (g.winningTeam == "blue")
                g.teamBlueFlags++;
            g.updateTeamStats();
        }

        /// <summary>A bot scored: the goal counts for its team.</summary>
        public void goalWon(PlayerEntity pentity)
        {
            Player bot = pentity.player;
            bot.goalsWon++;
            Game.s.addTeamGoal(bot.teamNameEnum, bot);
        }
    }
}
