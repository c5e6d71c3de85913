/*
 * Drives one AI vehicle. Each call to fixStepBot refreshes the nearest enemy and lets an optional
 * IBotStrategy offer a drive goal through SetDriveOverride. It then builds a world-space goal
 * (botTargetPos) from the current Intention and IntentMode and turns that goal into throttle,
 * steer, jump and turbo requests on the mgCar. Jets add raycast collision evasion, bot-to-bot
 * avoidance and nose-lift forces. Ground bots get a separation push and may hand steering to a
 * NavMeshPathFollower or NavBot. Start must run first to cache the game, car, rigidbody and
 * transform, and the intend* methods and trigger callbacks change intent for the next tick.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace Zalritor
{
    /// <summary>
    /// A MonoBehaviour that sits next to a Player. fixStepBot is a public method rather than a
    /// Unity message, so it only runs when another component calls it each tick.
    /// </summary>
    public class BotBrain : MonoBehaviour
    {
        [Header("--------------------------------- Ignore In Inspector ---------------------------------")]
        public NavBot navBot;
        /// <summary>
        /// Cached in Start so fixStepBot can branch on a bool instead of checking navBot for null.
        /// </summary>
        public bool hasNavBot;
        /// <summary>
        /// Taken from the NavBot child or from this object. For ground bots it takes over steering
        /// and caps throttle.
        /// </summary>
        public NavMeshPathFollower navMeshFollower;
        public bool hasNavMeshFollower;
        /// <summary>
        /// World-space drive goal, rebuilt every tick. getSteerVector also reads it for the
        /// vertical offset, and distToAimTarget measures against the previous tick's value.
        /// </summary>
        public Vector3 botTargetPos;
        /// <summary>
        /// Counts consecutive ticks in which throttle is nonzero while linear speed is under 2 and
        /// angular speed is low. Any tick that breaks one of these conditions resets it to zero.
        /// </summary>
        public int cStuckframes;
        /// <summary>
        /// Start copies it into cFrame. GetInFront also uses it to spread bots sideways around the
        /// target.
        /// </summary>
        public int id;
        public int cFrame;
        /// <summary>
        /// Pinned to permaAnger while that is positive. Otherwise it is multiplied by 0.99 each
        /// tick, so 10 drops to about 3.66 after 100 ticks.
        /// </summary>
        public float anger;
        public Player player;
        public Intention intent;
        /// <summary>
        /// Sub-mode that is only read inside the AttackClient branch, where it picks GetInFront,
        /// ShootAt or ReturnToBase.
        /// </summary>
        public IntentMode intentMode;
        /// <summary>
        /// Recomputed each jet tick from the size of tempOffsetTargetPos. Below 0.1 the bot avoids
        /// other bots, and below 0.02 it also tracks under the client.
        /// </summary>
        public float collisionPanic;

        /// <summary>
        /// Horizontal velocity is multiplied by 1 minus this value every tick. For example, 0.1
        /// keeps 90% of the x and z speed.
        /// </summary>
        [RangeAttribute(0, 1)] public float extraBotFriction;

        public bool onlyShootInViewOfClient;

        [Header("--------------------------------- Targeting ---------------------------------")]
        public PlayerEntity target;                 // primary enemy for shooting/steering (nearest alive team enemy)

        public float offsetYDistCoef;
        /// <summary>
        /// Set only by intendTargetClient with a positive value. While nonzero it fixes anger and
        /// stops Defend mode from dropping the chase.
        /// </summary>
        private float permaAnger;
        public Vector3 flyAwayGoalPos;
        /// <summary>
        /// Accumulated pitch-up amount for jets, capped at 0.5 and shrunk by 5% every tick.
        /// </summary>
        float jetLiftNoseOnTurnsCurrent;

        // Set each tick by updateBellyShot().
        [System.NonSerialized] public bool bellyShotActive;

        // Decision strategy. Lazily set to a DeathmatchStrategy by decideIntent() outside
        // Capture the Flag and Defend; ticked every step while the bot is alive.
        public IBotStrategy strategy;

        // Drive target emitted by the strategy via SetDriveOverride; cleared every tick.
        private Vector3 driveOverridePos;
        /// <summary>
        /// Cleared in fixStepBot just before strategy.Tick. It is true only when the strategy
        /// called SetDriveOverride during the current tick.
        /// </summary>
        private bool hasDriveOverride;
        // Nav-mesh path-follow uses a TF whose position the strategy updates each frame.
        private Transform driveOverrideTF;
        /// <summary>
        /// Measured from the goal left over from the previous tick, before this tick rebuilds it.
        /// GetInFront switches to ShootAt when this is under 800.
        /// </summary>
        public float distToAimTarget;
        /// <summary>
        /// Written twice per tick: first against target for the belly-shot check, then against
        /// target, client or goal for steering and boost.
        /// </summary>
        public float distToEnemy;
        /// <summary>
        /// The distance between bases scaled by 1.25. For example, bases 2000 apart give 2500
        /// before a Capture the Flag chaser is sent home.
        /// </summary>
        float maxDistToBase;
        /// <summary>
        /// Set for jets within 700 of the target flag while not carrying it. It multiplies steer by
        /// 9 and disables evasion raycasts.
        /// </summary>
        bool approachingFlag;
        float timeOfLastRaycast;
        /// <summary>
        /// Reset to 1 each tick and lowered to engageThrottle at close range. A value of zero or
        /// below skips the turn slowdown and goes straight to car.throttle.
        /// </summary>
        float intendThrottle;
        /// <summary>
        /// Holds the car's original throttleCoef, captured once while this is still zero, so the
        /// level bonus is applied to the base value and does not compound each tick.
        /// </summary>
        float raceBaseThrottleCoef;

        /// <summary>
        /// Reset to false at the start of goal building each tick. When true for an
        /// AttackVictimHomes jet, the evasion block is skipped.
        /// </summary>
        [HideInInspector] public bool withinTargetMagnetRange;

        /// <summary>
        /// Ground and Default layers, built in Start and used by every jet evasion raycast.
        /// </summary>
        int layerMask;
        mgCar car;
        Rigidbody rb;
        Transform tf;
        Game g;
        /// <summary>
        /// While true, OnTriggerStay ignores the carrier so FlyStraight is not reassigned every
        /// frame.
        /// </summary>
        bool isOnRunway = false;
        /// <summary>
        /// OnTriggerStay ignores the carrier for 4 seconds after this time. revive sets it to 0,
        /// which lifts that block.
        /// </summary>
        float timeExitedRunway; // time since we exited runway, can only use runway within a range for a period of time

        /// <summary>
        /// Jet evasion offset that persists across ticks. Raycasts add to it, dampRate shrinks it,
        /// and it is added to botTargetPos.
        /// </summary>
        private Vector3 tempOffsetTargetPos = Vector3.zero;

        // Other bot's avoidance settings
        public float respawnDelay = 2f;
        /// <summary>
        /// Final throttle is multiplied by speedCoef times localScale.x times speedToDistScaleCoef.
        /// With the defaults and a scale of 1, throttle is cut to a quarter.
        /// </summary>
        public float speedCoef = 1f;
        public float steerCoef = 10f;
        /// <summary>
        /// Steer is multiplied by 1 + distToEnemy * this value. At 200 units with 0.005, steer
        /// doubles.
        /// </summary>
        public float distToEnemySteerCoef = 0.005f;
        /// <summary>
        /// Throttle loses |angleToTarget| * this * 0.1. With 1.2, a target straight behind costs
        /// 0.12.
        /// </summary>
        public float slowOnTurnsCoef = 1.2f;
        public float getInFrontMinDist = 5f;
        /// <summary>
        /// Sideways spacing per id step in GetInFront. Zero turns the stagger off.
        /// </summary>
        public float staggerInFrontPos = 15f;
        public float speedToDistScaleCoef = 0.25f;
        public float lerpToBotTargetRate = 1;
        /// <summary>
        /// Lower bound on throttle while turning, but never above intendThrottle itself.
        /// </summary>
        [RangeAttribute(0.1f, 1f)] public float minThrottleOnTurns = 0.25f;

        [Header("Shooting")]
        public float fireDist = 2000;
        public int shootBuildingFreq = 10;
        public int shootPlayerFreq = 20;
        public float aimOffsetY = 1;
        public float badAim = 10;
        public float bulletVelocityCoef = .5f;
        public float minAnger = 5f;

        [Header("Aircraft")]
        [Space(10)]
        public float minDistToOtherBots = 1000f;
        public float evadeOtherBotsRate = 1.0f;
        public float getUnderClientRate = 0.05f;
        /// <summary>
        /// Seconds between evasion raycasts. collisionPanic is added to the elapsed time, so a
        /// panicking bot casts sooner.
        /// </summary>
        public float raycastDelay = 1;
        public float scanDist = 1000;
        public float collisionRaycastPanic = 5;
        public float evadeSpeedH = 1;
        public float evadeSpeedV = 1;
        public float jetLiftNoseOnTurnsCoef = 1;
        /// <summary>
        /// Degrees of nose-up rotation applied to the transform every tick while the rigidbody uses
        /// gravity.
        /// </summary>
        public float jetTiltAgainstGravX = 0.15f;
        /// <summary>
        /// Fraction per unit of Time.deltaTime by which the goal height is pulled toward the jet's
        /// own height. With 2 and a 0.02 s step, that is 4% of the gap.
        /// </summary>
        public float dogfightLerpYrate = 2;
        /// <summary>
        /// tempOffsetTargetPos shrinks by this many percent every tick, so 1 removes 1%.
        /// </summary>
        public float dampRate = 1;

        [Header("Hover-Attack Buildings")]
        public float magnetTargetRange = 150f;
        public float magnetTargetForce = 100f;
        public float magnetTargetAltitude = 150f;

        [RangeAttribute(0, 1)] public float aimSkill = 1;

        [Header("--------------------------------- Tactics ---------------------------------")]
        // Per-bot flags + tuning knobs read in fixStepBot / updateBellyShot.
        public bool enableJumpToTurn = true;
        /// <summary>
        /// angleToTarget is atan2 divided by PI, so 0.5 means the target is 90 degrees off the
        /// nose.
        /// </summary>
        [RangeAttribute(0f, 1f)] public float jumpTurnHeadingThresh = 0.5f;   // |heading error| above which the bot jumps to take a sharp turn
        /// <summary>
        /// Speed above which the jump-to-turn is allowed, compared against car.curSpeed.
        /// </summary>
        public float jumpTurnSpeedThresh = 25f;

        public bool enableBoost = true;
        public float boostMinDist = 300f;
        /// <summary>
        /// Same scale as angleToTarget. 0.15 allows boosting while the goal is within 27 degrees of
        /// straight ahead.
        /// </summary>
        [RangeAttribute(0f, 1f)] public float boostMaxHeadingErr = 0.15f;
        /// <summary>
        /// Minimum turboJuice before boosting. The jump only needs juice above zero.
        /// </summary>
        public float boostMinJuice = 30f;

        public bool enableBellyShot = true;
        public float bellyShotMaxDist = 60f;
        /// <summary>
        /// Minimum height by which the target must stand above this bot for a belly shot.
        /// </summary>
        public float bellyShotHeightAdvantage = 1f;

        public bool enableCloseRangeEngage = true;
        public float engageStopDist = 45f;
        /// <summary>
        /// Throttle used both inside the standoff band and when creeping at close range.
        /// </summary>
        [RangeAttribute(0f, 1f)] public float engageThrottle = 0.15f;

        // Team stand-off. When on, chasing bots in ShootAt mode hold a point at
        // combatStandoff from their target instead of homing onto it, and ease off
        // the throttle while inside the backoff margin.
        public bool enableCombatStandoff = true;
        public float combatStandoff = 110f;
        /// <summary>
        /// With the defaults, throttle drops to engageThrottle while the distance to the target is
        /// between 75 and 145.
        /// </summary>
        public float standoffBackoffMargin = 35f;

        // Ground-bot separation — repel from other bots only, so they don't clump
        // together while chasing the same target.
        public bool  enableGroundSeparation   = true;
        public float groundSeparationRadius   = 70f;
        /// <summary>
        /// Passed to TeamTactics.SeparationOffset. Only the horizontal part of the result is added
        /// to the goal.
        /// </summary>
        public float groundSeparationStrength = 60f;
        /// <summary>
        /// Reused every tick and cleared before it is refilled with other bots' positions.
        /// </summary>
        private readonly List<Vector3> _sepOthers = new List<Vector3>(16);

        /// <summary>
        /// Set by intendFlyAway when FlyAway starts.
        /// </summary>
        private float startFlyAwayTime = -9999;

        public bool HasDriveOverride => hasDriveOverride;

        /// <summary>
        /// Returns the origin until Start has cached tf.
        /// </summary>
        public Vector3 BotPos => tf != null ? tf.position : Vector3.zero;
        public mgCar BotCar => car;
        public Game BotGame => g;

        // ------------------------------------------------------------------
        // Strategy helpers.
        //   StrategyName is the strategy's type name, or "None".
        //   Teammates() returns the team-mates currently alive on this
        //                bot's side, excluding the bot's own entity.
        // ------------------------------------------------------------------
        public string StrategyName => strategy != null ? strategy.GetType().Name : "None";

        /// <summary>
        /// Builds a new list on each call, skipping null entries, dead entities and this bot's
        /// current entity.
        /// </summary>
        public List<PlayerEntity> Teammates()
        {
            List<PlayerEntity> mates = new List<PlayerEntity>();
            // Without a Player, the result is an empty list rather than null.
            if (player == null) return mates;
            foreach (PlayerEntity m in player.getTeammates())
            {
                if (m == null || !m.isAlive) continue;
                if (m == player.curEntity) continue;
                mates.Add(m);
            }
            return mates;
        }

        // ------------------------------------------------------------------
        // Decision-output callback.  Strategy may emit an
        // intended drive target this tick; fixStepBot() consumes it
        // via hasDriveOverride.  Reset every tick.
        // ------------------------------------------------------------------
        public void SetDriveOverride(Vector3 goal)
        {
            // Only takes effect when called during a strategy tick inside fixStepBot. A call made
            // at any other time is cleared by the next fixStepBot before it is read.
            driveOverridePos = goal;
            hasDriveOverride = true;
        }

        //---------------------
        //    Init bot
        //---------------------
        void Start()
        {
            // Cached once. fixStepBot returns at once while this is still null.
            g = Game.s;
            player = GetComponent<Player>();

            // Non-bot players lose this component, so fixStepBot is never driven for them.
            if (!player || !player.isBot)
            {
                Destroy(this);
                return;
            }

            car = GetComponent<mgCar>();

            if (car)
            {
                tf = car.tf;
                rb = car.rb;

                //load upgrades
                if (!Game.isSinglePlayer && g.client)
                {
                    if (g.client.netPlayer.photonView.owner.CustomProperties["upgrades"] != null)
                        car.assignUpgrades(phpLogin.getUpgradesList((string)g.client.netPlayer.photonView.owner.CustomProperties["upgrades"]));
                }
            }
            else
            {
                // Without an mgCar, fixStepBot still decays anger and sets rigidbody constraints,
                // then returns before driving.
                tf = transform;
                rb = GetComponent<Rigidbody>();
            }

            Transform trfNavBot = tf.Find("NavBot");
            if (trfNavBot)
            {
                GameObject navBotGO = trfNavBot.gameObject;
                // The NavBot child is activated here, so its components are live before being
                // read.
                navBotGO.SetActive(true);

                navBot = navBotGO.GetComponent<NavBot>();
                if (navBot != null)
                {
                    // A NavBot that waits for an explicit assignment gets the client's current
                    // entity when a client exists.
                    if (navBot.waitForExplicitAssign && g.hasClient)
                        navBot.assignTarget(g.client.curEntity);
                    hasNavBot = true;
                }
                navMeshFollower = navBotGO.GetComponent<NavMeshPathFollower>();
                hasNavMeshFollower = navMeshFollower != null;
            }
            else
            {
                // No NavBot child: a path follower on this object is used instead, if present.
                navMeshFollower = GetComponent<NavMeshPathFollower>();
                hasNavMeshFollower = navMeshFollower != null;
            }

            int layerGround = 1 << LayerMask.NameToLayer("Ground");
            int layerDefault = 1 << LayerMask.NameToLayer("Default");
            // Combined bit mask, so raycasts hit colliders on either layer.
            layerMask = layerGround | layerDefault;

            // After n ticks cFrame equals id + n, so the periodic target refresh fires every 10
            // ticks counted from this bot's first tick.
            cFrame = id;                                //start to simulate out-of-sync behavior
            maxDistToBase = g.distBetweenBases * 1.25f;
        }

        void OnDestroy()
        {
            // The goal transform is created at the scene root, not under the bot, so it has to be
            // destroyed separately here.
            if (driveOverrideTF != null) Destroy(driveOverrideTF.gameObject);
        }

        //call this after client has "respawned from checkpoint"
        public void revive()
        {
            // Clearing both fields lets the carrier trigger reassign FlyStraight straight away.
            timeExitedRunway = 0;
            isOnRunway = false;
        }

        /// <summary>
        /// Per-physics-tick bot update: refreshes the target, ticks the strategy,
        /// resolves the drive target from the current intent and applies
        /// throttle and steering to the car.
        /// </summary>
        public void fixStepBot()
        {
            // Both are set in Start, so ticks that arrive before Start does nothing.
            if (g == null) return;
            if (tf == null) return;

            cFrame++;

            // Refresh the target and let the strategy (if any) compute a decision
            // before the intent-based code path runs.
            refreshTargetIfNeeded();
            // With no target the distance is infinite, which keeps belly shots and close-range
            // checks off.
            distToEnemy = target != null ? Vector3.Distance(tf.position, target.tf.position) : float.PositiveInfinity;
            updateBellyShot();
            // Must be cleared before the strategy ticks, so only an override emitted this tick
            // survives.
            hasDriveOverride = false;

            if (strategy != null && player != null
                && player.curEntity != null && player.curEntity.isAlive)
            {
                // Dead bots and bots without an entity never tick the strategy.
                strategy.Tick(this);
            }

            // Nothing to attack: no client and no acquired target.
            if (intent == Intention.AttackClient)
                if (!g.hasClient && target == null) return;

            // Dead bots stop here, before anything is written to the car this tick.
            if (!player.curEntity.isAlive) return;

            // Decay anger
            if (permaAnger > 0)
                anger = permaAnger;
            else
                anger *= .99f;

            // During results the rigidbody is frozen on every tick.
            if (g.gameState == GameState.Results)
            {
                rb.constraints = RigidbodyConstraints.FreezeAll;
                return;
            }
            else
                rb.constraints = RigidbodyConstraints.None;

            if (car == null) return;

            // Waiting bots freeze their rigidbody and the car, and skip driving.
            if (intent == Intention.WaitForPassenger)
            {
                rb.constraints = RigidbodyConstraints.FreezeAll;
                car.startFreezeMode();
                return;
            }


            //----------------------------------
            //      Set intent target pos
            //----------------------------------
            intendThrottle = 1f;
            withinTargetMagnetRange = false;

            // botTargetPos has not been rebuilt yet, so this is the distance to last tick's goal.
            distToAimTarget = Vector3.Distance(tf.position, botTargetPos);


            //-------------------------------
            //      stuck detection->Resets
            //-------------------------------
            if (!car.isRaceBot || car.cPathsMetCurLap > 3)  //no resets for the player's cat
            {
                if (car.throttle != 0)
                {
                    if (rb.linearVelocity.sqrMagnitude < 4)
                    {
                        if (rb.angularVelocity.sqrMagnitude < 2)
                        {
                            cStuckframes++;
                            // After 300 stuck ticks (6 seconds at a 0.02 s step), race bots are
                            // put back on track and other bots take 100 self-inflicted damage.
                            if (cStuckframes > 300)
                            {
                                cStuckframes = 0;
                                if (car.isRaceBot)
                                    car.resetToTrack();
                                else
                                    car.addHealth(-100f, PlayerEntity.InjuryCause.Suicide);
                            }
                        }
                        else
                            cStuckframes = 0;
                    }
                    else
                        cStuckframes = 0;
                }
                else
                    cStuckframes = 0;
            }

            if (car.isRaceBot)
            {
                // For example, unlockLevel 3 gives 0.15. Level 5 and above reach the 0.25 cap.
                float adjustDecimal = g.unlockLevel * .05f; // 5% adjustment per level (level1=50mph, level2=52mph)
                if (adjustDecimal > .25f)
                    adjustDecimal = .25f; // limited adjustment to 25%
                if (raceBaseThrottleCoef == 0) raceBaseThrottleCoef = car.throttleCoef;
                car.throttleCoef = raceBaseThrottleCoef * (1 + adjustDecimal);
                // The result is clamped to 0.8–1.2. A base of 1.1 at the cap would give 1.375,
                // which is cut to 1.2.
                if (car.throttleCoef < .8f) car.throttleCoef = .8f;
                if (car.throttleCoef > 1.2f) car.throttleCoef = 1.2f;

                if (Paths.s.points.Count > 0)
                {
                    // Race bots drive to the path point they are currently heading for.
                    botTargetPos = Paths.s.points[car.goalPathNum].position;
                    if (car.curLap == g.client.drivingCar.curLap)
                    {
                        int curPath = car.curPathNum;
                        int clientPath = g.client.drivingCar.curPathNum;
                    }
                }
            }
            else
            {
                // decideIntent may set a strategy or AttackClient. In Defend mode it leaves intent
                // at None.
                if (intent == Intention.None) decideIntent();

                if (intent == Intention.CaptureFlag)
                {
                    // The bot aims 10 units above the flag until it holds it, then 100 units above
                    // its home base.
                    if (car.flagAttached == null)
                        botTargetPos = car.targetFlag.transform.position + Vector3.up * 10;
                    else
                        botTargetPos = car.homeBase.pos + Vector3.up * 100;
                }
                else if (intent == Intention.AttackClient)
                {
                    // In Defend mode a healthy bot without permanent anger drops its chase.
                    if (Game.playMode == PlayMode.Defend
                        && car.health > 90 && permaAnger == 0)
                    {
                        // The switch below then matches no case, so botTargetPos keeps its
                        // previous value for this tick.
                        intent = Intention.None;
                        intentMode = IntentMode.None;
                    }

                    // The acquired enemy is preferred; the client's entity is the fallback.
                    PlayerEntity targetEntity = target != null ? target : (g.hasClient ? g.client.curEntity : null);

                    // No target, or its transform is gone (e.g. mid-destroy): skip this tick.
                    if (targetEntity == null || targetEntity.tf == null)
                        return;

                    switch (intentMode)
                    {
                        case IntentMode.GetInFront:
                            // Leads the target by getInFrontMinDist × (speed + 1). For example, at
                            // speed 20 with 5, that is 105 units ahead.
                            botTargetPos = targetEntity.tf.position + targetEntity.tf.forward * getInFrontMinDist * (targetEntity.curVelMag + 1);
                            // Integer division centres the offsets on the middle id. With 4 bots,
                            // id 0 shifts −30 and id 3 shifts +15.
                            if (staggerInFrontPos != 0) botTargetPos += targetEntity.tf.right * ((id - (BotManager.s.totalBots / 2)) * staggerInFrontPos);
                            // Aims 20 units above the target's height.
                            botTargetPos.y = targetEntity.tf.position.y + 20f;

                            // Switches to shooting when damaged below 80 health or when last
                            // tick's goal was within 800. Only when neither is true are the
                            // mode-specific checks below reached.
                            if (car.health < 80 || distToAimTarget < 800)
                                intentMode = IntentMode.ShootAt;

                            // Capture the Flag: don't chase too far from home base.
                            else if (Game.arenaMode == ArenaMode.CaptureTheFlag)
                            {
                                if (Vector3.Distance(tf.position, car.homeBase.pos) > maxDistToBase)
                                    intentMode = IntentMode.ReturnToBase; // sends bot back to base
                            }
                            else if (Game.playMode == PlayMode.Defend)
                            {
                                // In Defend mode the chase gives way to attacking homes, starting
                                // in ShootAt.
                                intent = Intention.AttackVictimHomes;
                                intentMode = IntentMode.ShootAt;
                            }

                            break;

                        case IntentMode.ShootAt:
                            if (enableCombatStandoff)
                            {
                                // Stand off along the bot->target line at combatStandoff so
                                // concurrent chasers fan out around the target instead of all
                                // homing onto it.
                                float d = Vector3.Distance(tf.position, targetEntity.tf.position);
                                botTargetPos = TeamTactics.StandoffPoint(
                                    tf.position, targetEntity.tf.position, combatStandoff);
                                // The goal is levelled to the target's height so the standoff
                                // point does not pull the bot up or down.
                                botTargetPos.y = targetEntity.tf.position.y;
                                // Inside the band around combatStandoff the bot eases off. Outside
                                // it, throttle stays at 1.
                                if (d >= combatStandoff - standoffBackoffMargin
                                    && d <= combatStandoff + standoffBackoffMargin)
                                {
                                    intendThrottle = engageThrottle;
                                }
                            }
                            else
                            {
                                // Aim just ahead of the target along its heading.
                                botTargetPos = targetEntity.tf.position + targetEntity.tf.forward * getInFrontMinDist * (1 + targetEntity.curVelMag * .1f);
                                botTargetPos.y = targetEntity.tf.position.y;

                                // Close range: aim at the target itself and creep.
                                if (enableCloseRangeEngage
                                    && Vector3.Distance(tf.position, targetEntity.tf.position) < engageStopDist)
                                {
                                    botTargetPos = targetEntity.tf.position;
                                    botTargetPos.y = targetEntity.tf.position.y;
                                    intendThrottle = engageThrottle;
                                }
                            }
                            break;

                        case IntentMode.ReturnToBase:
                            // Heads 200 units above home base. Once within 600 of the base
                            // position, intent is recomputed.
                            botTargetPos = car.homeBase.pos + Vector3.up * 200;
                            if (Vector3.Distance(tf.position, car.homeBase.pos) < 600)
                            {
                                intent = Intention.None;
                                // With intent cleared, decideIntent reruns its choice. In Capture
                                // the Flag outside Defend, that is intendTargetClient(50), which
                                // restarts in GetInFront.
                                decideIntent(); // this will set IntentToCapureFlag
                            }
                            break;
                    }
                }





                //--------------------------------------
                //            OTHER BOTS
                //         (more like robots...)
                //          (aka pixies)
                //          (aka aircrafts)
                //              (aka jets)
                //               ___-------___                                         
                //         _-~~             ~~-_                                      
                //      _-~                    /~-_                                   
                //   /~~                   /      ~-\                                 
                //  |                     )       \  /-,                              
                // /                    /          |/  |/|                             
                //(           ,                       ~;__)                            
                // \         /                              
                //   -.___         ______                     
                //   ___~~~------~~       --,               
                //  /       ---__           ,-\             
                // |           /  ~~-----\    \ 
                // |         /            )    Y
                // |        Y            |\\  | 
                // \       _\            /    /
                //  \    ~  -\         ((    / 
                //   \      \\_________||   WW\
                //    \ VVVVVV        VV        
                //     \  
                //      \
                //       \
                //--------------------------------------
                if (car.pentityType == PentityType.Jet)
                {
                    // Only the height is smoothed. x and z of the goal are left unchanged.
                    botTargetPos.y = Mathf.Lerp(tf.position.y, botTargetPos.y, Time.deltaTime * dogfightLerpYrate); // smooths out the AIs shaking! (bugfix)

                    // FlyAway and FlyStraight jets skip all the evasion and lift code below.
                    if (!(intent == Intention.FlyAway || intent == Intention.FlyStraight))
                    {
                        if (!(intent == Intention.AttackVictimHomes && withinTargetMagnetRange))
                        {
                            Vector3 aimedDir = (botTargetPos - tf.position).normalized;
                            // The goal is moved to 100 units along the aim direction, so the
                            // offsets added later act on a fixed-length reach.
                            botTargetPos = (aimedDir * 100) + tf.position;

                            // Activate evade routine:
                            //       check if enough time has past since last collision panic
                            float timeSinceLastRayCast = Time.time - timeOfLastRaycast;

                            // Panic routine
                            collisionPanic = (tempOffsetTargetPos.magnitude * 0.001f) * collisionRaycastPanic;

                            // With raycastDelay 1 and panic 1, the check passes on every tick.
                            // With no panic, it passes once per second.
                            bool canEvade = timeSinceLastRayCast + collisionPanic > raycastDelay;

                            //--------------------
                            //        goal
                            if (intent == Intention.CaptureFlag && car.flagAttached == null && Vector3.Distance(tf.position, car.targetFlag.transform.position) < 700)  // reached goal, aim at flagpole
                            {
                                canEvade = false;
                                approachingFlag = true;
                            }
                            else
                            {
                                approachingFlag = false;
                            }

                            if (canEvade)
                            {
                                RaycastHit hit = new RaycastHit();
                                timeOfLastRaycast = Time.time;

                                // The ray points forward and slightly downward: forward plus a
                                // quarter of down.
                                Vector3 rayVec = (tf.forward + (Vector3.down / 4)).normalized;
                                Ray rayF = new Ray(tf.position, rayVec);

                                float distHit = 0f;

                                if (Physics.Raycast(rayF, out hit, scanDist, layerMask))
                                {
                                    // Hits on either team base are ignored, so bases never trigger
                                    // evasion.
                                    if (hit.collider && hit.collider.transform.root.gameObject != Base.blue.gameObject && hit.collider.transform.root.gameObject != Base.red.gameObject)
                                    {
                                        distHit = Vector3.Distance(tf.position, hit.point);
                                        // Upward push of scanDist × (scanDist − distHit) ×
                                        // evadeSpeedV × 1e-5. With 1000, a hit at 600 and speed 1,
                                        // that is 4 units per cast.
                                        tempOffsetTargetPos += Vector3.up * scanDist * (scanDist - distHit) * evadeSpeedV * .00001f;

                                        if (BotManager.s.dbMode)
                                            db.line(tf.position, hit.point, .1f);
                                    }
                                }
                                // distHit stays 0 when there was no qualifying hit, so the side
                                // rays only run after a forward hit.
                                if (distHit > 0)
                                {
                                    // Scaled by 1e-4. A side value of 1000 × 400 gives a 40-unit
                                    // sideways push with evadeSpeedH 1.
                                    float horInfluece = getBestTurnDir(distHit) * evadeSpeedH * .0001f;
                                    float previousHeight = tempOffsetTargetPos.y;

                                    tempOffsetTargetPos += tf.right * horInfluece;
                                    // The y value is put back so a banked tf.right cannot change
                                    // the height offset.
                                    tempOffsetTargetPos.y = previousHeight;
                                }
                            }

                            //----------------------------------------
                            //  only react to other bots when not panicking about collisions
                            if (collisionPanic < 0.1f)
                            {
                                // search all registered bots for the one that's closest...
                                Transform nearbyBotTF = null;
                                float closestDistToBot = minDistToOtherBots * minDistToOtherBots;

                                float closestEver = Mathf.Infinity;

                                // Linear scan of every registered bot except this one, keeping the
                                // smallest squared distance.
                                foreach (Player p in BotManager.s.bots)
                                {
                                    if (p == player) continue;

                                    Vector3 vec3Diff = p.tf.position - tf.position;
                                    float dist = vec3Diff.sqrMagnitude;
                                    if (dist < closestEver)
                                    {
                                        nearbyBotTF = p.tf;
                                        closestEver = dist;
                                    }
                                }

                                if (closestEver < closestDistToBot)
                                {
                                    Vector3 safetyDir = (tf.position - nearbyBotTF.position).normalized;
                                    // Pushes the goal away by (threshold² − dist²) × rate. With
                                    // 1000 and a nearest bot at 600, that is 640,000 units along
                                    // safetyDir.
                                    botTargetPos += (safetyDir * ((closestDistToBot - closestEver) * evadeOtherBotsRate)).ClampY0();

                                    if (BotManager.s.dbMode)
                                    {
                                        db.lineFollow(id, tf.position, botTargetPos, 25, "Safety " + id, Color.green);
                                        db.lineFollow(id * 10, tf.position, nearbyBotTF.position, 25, "Danger " + id, Color.red);
                                    }
                                }
                            }


                            //---------------------
                            //     "get under player"
                            if (collisionPanic < 0.02f && g.hasClient)
                            {
                                float distFromPlayersY = (g.client.tf.position.y - botTargetPos.y);
                                // The y of the offset is replaced, not added to. With rate 0.05
                                // and the client 100 above the goal, it becomes 5.
                                tempOffsetTargetPos.y = distFromPlayersY * getUnderClientRate;
                            }


                            //------------------------------
                            //  Dampen effect of previous raycast when both raycasts fail (add a small downward velocity)
                            tempOffsetTargetPos *= (1 - (dampRate * .01f));

                            //-------------------------
                            //    Finalize the botTarget and AIM 
                            botTargetPos += tempOffsetTargetPos;

                            //---------------------
                            //     Jetkins 

                            if (rb.useGravity)
                            {
                                //--------------------
                                //    Tilt against gravity
                                tf.Rotate(-jetTiltAgainstGravX, 0, 0);
                            }


                            //--------------------------
                            //  nose dive fixer! (this probably belongs inside of carInput.cs)
                            if (botTargetPos.y > tf.position.y)
                            {
                                // Only builds up while the goal is above the jet and the jet is
                                // falling.
                                if (rb.linearVelocity.y < 0)
                                {
                                    float shiftForward = (Mathf.Abs(car.steer)) * jetLiftNoseOnTurnsCoef;
                                    shiftForward = Mathf.Clamp(shiftForward, 0, jetLiftNoseOnTurnsCoef);

                                    // |steer| × coef, clamped to coef, adds 3% of that per tick,
                                    // up to 0.5.
                                    jetLiftNoseOnTurnsCurrent += shiftForward * .03f;
                                    if (jetLiftNoseOnTurnsCurrent > .5f)
                                        jetLiftNoseOnTurnsCurrent = .5f;
                                }
                            }

                            // A value of 0.5 falls below 0.001 after about 121 ticks with no new
                            // build-up.
                            jetLiftNoseOnTurnsCurrent *= .95f;
                            if (jetLiftNoseOnTurnsCurrent > .001f)
                            {
                                tf.Rotate(-jetLiftNoseOnTurnsCurrent, 0, 0);
                                // Upward force of current × mass × 100, so the lift acceleration
                                // does not depend on mass.
                                Vector3 liftForce = Vector3.up * jetLiftNoseOnTurnsCurrent * rb.mass * 100;
                                rb.AddForce(liftForce);
                            }

                        }
                    }
                }
            }

            // A strategy goal replaces everything built above. The separation push is still added
            // afterwards.
            if (hasDriveOverride)
                botTargetPos = driveOverridePos;

            // Separation push from the other bots, applied after all per-mode
            // adjustments.  Skipped for jets and when only one bot exists.
            if (enableGroundSeparation && car.pentityType != PentityType.Jet
                && BotManager.s != null && BotManager.s.bots != null && BotManager.s.bots.Count > 1)
            {
                _sepOthers.Clear();
                for (int i = 0; i < BotManager.s.bots.Count; i++)
                {
                    Player p = BotManager.s.bots[i];
                    if (p == null || p == player) continue;
                    // Bots without a live entity transform are left out of the separation list.
                    if (p.curEntity == null || p.curEntity.tf == null) continue;
                    _sepOthers.Add(p.curEntity.tf.position);
                }
                Vector3 sepOffset = TeamTactics.SeparationOffset(
                    tf.position, _sepOthers, groundSeparationRadius, groundSeparationStrength);
                // Height is dropped so the separation push never lifts or lowers the goal.
                sepOffset.y = 0;
                botTargetPos += sepOffset;
            }

            //--------------------------
            //      Apply inputs
            //--------------------------
            Vector3 botTargetPosLocal = tf.InverseTransformPoint(botTargetPos);

            // In the range −1 to 1: 0 is dead ahead, ±0.5 is to the side and ±1 is behind.
            float angleToTarget = Mathf.Atan2(botTargetPosLocal.x, botTargetPosLocal.z) / Mathf.PI;

            if (intendThrottle > 0)
                car.throttle = Mathf.Clamp(intendThrottle - Mathf.Abs(angleToTarget * slowOnTurnsCoef * .1f), Mathf.Min(minThrottleOnTurns, intendThrottle), Mathf.Infinity);
            else //intend brake or reverse
                car.throttle = intendThrottle;

            car.throttle *= speedCoef * (tf.localScale.x * speedToDistScaleCoef);

            float friction = 1 - extraBotFriction;
            // If writing the damped velocity throws, the velocity is zeroed instead.
            try
            {
                car.rb.linearVelocity = new Vector3(car.rb.linearVelocity.x * friction, car.rb.linearVelocity.y, car.rb.linearVelocity.z * friction);
            }
            catch
            {
                print("OOPS!  Physics went bonkers!  Reseting!");
                car.rb.linearVelocity = Vector3.zero;
            }
            // Steering aims at the enemy, falling back to the client, then to the goal.
            var driversPosition =
                target != null ? target.tf.position :
                g.hasClient ? g.client.tf.position :     // in-match client
                botTargetPos;
            distToEnemy = Vector3.Distance(tf.position, driversPosition);

            if (car.pentityType == PentityType.Jet)
            {
                // Jets steer left or right at full lock toward driversPosition. botTargetPos only
                // affects their throttle and getSteerVector.
                Vector3 angleToTarget2 = tf.InverseTransformPoint(driversPosition);
                float turnVecX = Mathf.Atan2(angleToTarget2.x, angleToTarget2.z) / Mathf.PI;

                if (turnVecX > 0)
                    car.steer = 1;
                else if (turnVecX < 0)
                    car.steer = -1;
                else
                    car.steer = 0;

                car.steer *= steerCoef;
                car.steer *= 1 + (distToEnemy * distToEnemySteerCoef);
            }
            else
            {
                // Ground steer is proportional: an angle of 0.1 with steerCoef 10 gives 1 before
                // distance scaling.
                car.steer = angleToTarget * steerCoef;
                car.steer *= 1 + (distToEnemy * distToEnemySteerCoef);
            }


            // Steering toward the flag is strongly amplified.
            if (approachingFlag)
                car.steer *= 9;


            //------------------------------
            //     (optional) NavMesh path-follow override
            //     Ground bots with a NavMeshPathFollower follow its path
            //     toward this frame's drive target; its throttle only caps ours.
            if (hasNavMeshFollower && car.pentityType != PentityType.Jet)
            {
                Transform navTarget = navMeshTargetTF();
                navMeshFollower.SetTarget(navTarget);
                // The path follower's steer replaces ours only when its Tick succeeds and a path
                // exists.
                if (navMeshFollower.Tick() && navMeshFollower.HasPath)
                {
                    car.steer = navMeshFollower.DesiredSteer;
                    float navThrottle = navMeshFollower.DesiredThrottle;
                    // The nav throttle only lowers a forward throttle. NaN and reverse values are
                    // left alone.
                    if (!float.IsNaN(navThrottle) && car.throttle > 0f)
                        car.throttle = Mathf.Min(car.throttle, navThrottle);
                }
            }
            else if (hasNavBot)
            {
                // Used only when no NavMeshPathFollower is present.
                car.steer = navBot.desiredSteer;
            }


            if (car.pentityType != PentityType.Jet && !car.player.botIsFinished)
            {
                // Uses angleToTarget toward the goal, not the jet-style enemy angle.
                float headingErr = Mathf.Abs(angleToTarget);

                // Jumps only on a sharp turn at speed, with at least one wheel down and some turbo
                // juice.
                if (enableJumpToTurn && headingErr > jumpTurnHeadingThresh && car.curSpeed > jumpTurnSpeedThresh && car.wheelsOnGround > 0 && car.turboJuice > 0f)
                    car.botRequestJump();

                // Boosts only when the enemy is far away, the goal is nearly straight ahead and
                // juice is above boostMinJuice.
                bool useBoost = enableBoost && distToEnemy > boostMinDist && headingErr < boostMaxHeadingErr && car.turboJuice > boostMinJuice;
                car.botSetTurboDesired(useBoost);
            }

            if (car.player.botIsFinished)
            {
                // Checked last, so a finished bot ends every tick with no throttle, no steer and
                // turbo off.
                car.throttle = 0;
                car.steer = 0;
                car.turboActive = false;
            }
        }

        private Transform navMeshTargetTF()
        {
            // Priority order: strategy override, then enemy, then client, and null when none
            // exist.
            if (hasDriveOverride)
            {
                if (driveOverrideTF == null)
                {
                    // Created once and then moved to the override position on each tick that has
                    // an override.
                    driveOverrideTF = new GameObject("BotDriveGoal_" + id).transform;
                    driveOverrideTF.SetParent(null);
                }
                driveOverrideTF.position = driveOverridePos;
                return driveOverrideTF;
            }

            if (target != null && target.tf != null) return target.tf;
            if (g.hasClient && g.client.tf != null) return g.client.tf;
            return null;
        }


        float getBestTurnDir(float distToCollisionForward)
        {
            // Two rays about 11 degrees to either side of forward (forward ± right/5).
            Vector3 rayVecR = (tf.forward + (tf.right / 5)).normalized;
            Ray rayR = new Ray(tf.position, rayVecR);

            Vector3 rayVecL = (tf.forward - (tf.right / 5)).normalized;
            Ray rayL = new Ray(tf.position, rayVecL);

            RaycastHit hit = new RaycastHit();

            float distWallR = 0f;
            float distWallL = 0f;

            bool hitR = false;
            bool hitL = false;

            if (Physics.Raycast(rayL, out hit, scanDist, layerMask))
            {
                if (hit.collider)
                {
                    if (BotManager.s.dbMode)
                        db.line(tf.position, hit.point, 1, cFrame + "-L");

                    hitL = true;
                    distWallL = Vector3.Distance(tf.position, hit.point);
                }
            }



            if (Physics.Raycast(rayR, out hit, scanDist, layerMask))
            {
                if (hit.collider)
                {
                    if (BotManager.s.dbMode)
                        db.line(tf.position, hit.point, 1, cFrame + "-R");

                    hitR = true;
                    distWallR = Vector3.Distance(tf.position, hit.point);
                }
            }

            // With no side hits, the push keeps the current steer direction and scales with how
            // close the forward hit was.
            if (!(hitR || hitL))
            {
                if (car.steer >= 0)
                    return scanDist * (scanDist - distToCollisionForward);
                else
                    return -scanDist * (scanDist - distToCollisionForward);
            }

            if (hitR && hitL)
            {
                // When both sides hit, the push turns toward the farther wall, scaled by that
                // wall's distance.
                if (distWallL > distWallR)
                    return -scanDist * (scanDist - distWallL);
                else
                    return scanDist * (scanDist - distWallR);
            }

            if (hitR)
            {
                // Only the right ray hit: a negative value pushes left. For example, at 300 with
                // 1000 that is −700,000 before scaling.
                return -scanDist * (scanDist - distWallR);
            }

            if (hitL)
            {
                // Only the left ray hit: a positive value pushes right.
                return scanDist * (scanDist - distWallL);
            }

            print("OOPS!");
            return 0f;

        }


        public Vector2 getSteerVector()
        {
            if (car == null) return Vector2.zero;

            // Steer is scaled by 200 and clamped to ±150. Steer 0.5 gives 100.
            float x = Mathf.Clamp(car.steer * 200f, -150, 150);
            // Height gap × 10. A goal 3 units above gives 30.
            float y = (botTargetPos.y - tf.position.y) * 10;

            return new Vector2(x, y);
        }

        // ------------------------------------------------------------------
        // acquireTarget() is the "find the nearest alive team enemy" lookup,
        // refreshed on a stagger so per-frame callers can read ``target`` cheaply.
        // ------------------------------------------------------------------
        public PlayerEntity acquireTarget()
        {
            // Returns null when there is no player or no live enemy with a transform. On equal
            // distances the first enemy in the list wins.
            if (player == null) return null;
            List<PlayerEntity> enemies = player.getTeamEnemies();
            PlayerEntity best = null;
            float bestSqrDist = Mathf.Infinity;
            for (int i = 0; i < enemies.Count; i++)
            {
                PlayerEntity e = enemies[i];
                if (e == null) continue;
                if (!e.isAlive) continue;
                if (e.tf == null) continue;
                float sqr = (e.tf.position - tf.position).sqrMagnitude;
                if (sqr < bestSqrDist)
                {
                    bestSqrDist = sqr;
                    best = e;
                }
            }
            return best;
        }

        // Staggered refresh: every bot re-acquires when cFrame % 10 == id % 10
        // OR when the current target has dropped (death / despawn).  This spreads the
        // ``getTeamEnemies`` cost across frames instead of bursting on a single tick.
        private void refreshTargetIfNeeded()
        {
            // A dead or missing target is replaced on the same tick rather than waiting for the
            // 10-tick slot.
            if (target == null || !target.isAlive || cFrame % 10 == id % 10)
                target = acquireTarget();
        }

        // Returns true when ``watcher``'s line to this bot is not blocked by
        // anything on the line-of-sight mask.
        public bool IsSeenBy(PlayerEntity watcher)
        {
            if (watcher == null || watcher.tf == null) return false;
            // Both points are raised by one unit, and the ray is cast from the watcher toward the
            // bot.
            Vector3 a = watcher.tf.position + Vector3.up;
            Vector3 b = tf.position + Vector3.up;
            Vector3 d = b - a;
            float dist = d.magnitude;
            // Positions that almost coincide count as seen without a raycast.
            if (dist < 0.01f) return true;
            Vector3 dirN = d.normalized;
            // Light epsilon avoids self-collision with the bot's own collider.
            return !Physics.Raycast(a, dirN, dist - 1f,
                                    GameData.s.settings.lineOfSightMask,
                                    QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// In Defend mode with no strategy, nothing is chosen and intent stays None.
        /// </summary>
        void decideIntent()
        {
            // Strategy takes precedence when set.  Capture the Flag bots chase the
            // client; outside Defend mode the others get a DeathmatchStrategy.
            if (strategy != null) return;

            if (Game.playMode != PlayMode.Defend)
            {
                if (Game.arenaMode == ArenaMode.CaptureTheFlag)
                    intendTargetClient(50f);
                else
                {
                    // Lazily instantiate a DeathmatchStrategy; a level can preseed
                    // BotBrain.strategy before this gets called the first time.
                    if (strategy == null)
                        strategy = new DeathmatchStrategy();
                    // Ticking here gives a new strategy its first decision this same tick, after
                    // the override flag was cleared.
                    strategy.Tick(this);
                }
            }
        }

        // Belly shot: active when the target stands higher than this bot by at least
        // bellyShotHeightAdvantage and is within bellyShotMaxDist.
        private void updateBellyShot()
        {
            // Reset first, so any early return leaves it off.
            bellyShotActive = false;
            if (!enableBellyShot || target == null || car == null) return;
            if (target.tf == null) return;
            float myH = tf.position.y;
            // For example, a target 1.5 units higher passes with an advantage of 1. It then also
            // has to be within 60.
            if (target.tf.position.y - myH < bellyShotHeightAdvantage) return;
            if (distToEnemy <= bellyShotMaxDist)
                bellyShotActive = true;
        }

        public void intendCaptureFlag()
        {
            // Unlike the other intend* methods, this one has no early return and always resets the
            // mode.
            intent = Intention.CaptureFlag;
            intentMode = IntentMode.None;
        }

        public void intendWaitForPassenger()
        {
            if (intent == Intention.WaitForPassenger) return;
            intent = Intention.WaitForPassenger;
        }

        public void intendFlyAway()
        {
            if (intent == Intention.FlyAway) return;

            // The start time is recorded only when FlyAway actually begins.
            startFlyAwayTime = Time.time;
            intent = Intention.FlyAway;
            // Unfreezes the car in case it was waiting for a passenger.
            car.stopFreezeMode();
            car.isPickUp = false;
        }

        public void intendTargetVictim()
        {
            if (intent == Intention.AttackVictims) return;

            intent = Intention.AttackVictims;
        }

        public void intendTargetClient(float _permaAnger = 0)
        {
            // When already attacking, the call returns early, so permaAnger is not updated either.
            if (intent == Intention.AttackClient) return;

            intent = Intention.AttackClient;
            // Every new chase starts with GetInFront.
            intentMode = IntentMode.GetInFront;
            car.isTrackingPlayer = true;

            // Zero or negative values leave any existing permaAnger unchanged.
            if (_permaAnger > 0)
                permaAnger = _permaAnger;
        }

        public void intendAttackVictimHomes()
        {
            if (intent == Intention.AttackVictimHomes) return;

            intent = Intention.AttackVictimHomes;
        }


        public void dmgByPlayer(Player enemy, float dmg)
        {
            // Damage lowers anger by half its amount: 20 damage removes 10.
            anger += -dmg / 2f;
        }


        void OnTriggerStay(Collider col)
        {
            // Ignored while already on the runway and for 4 seconds after leaving it.
            if (isOnRunway || (timeExitedRunway > 0 && Time.time - timeExitedRunway < 4))
                return;

            if (col.name == "AirCraftCarrier")
            {
                isOnRunway = true;
                // The carrier is matched by collider name. FlyStraight takes the jet out of the
                // evasion block.
                intent = Intention.FlyStraight;
            }
        }

        void OnTriggerExit(Collider other)
        {
            if (other.name == "AirCraftCarrier")
            {
                isOnRunway = false;
                // Sets intent directly, so intentMode keeps whatever value it had.
                intent = Intention.AttackClient;
                timeExitedRunway = Time.time;
            }
        }
        /// <summary>
        /// Read only by the AttackClient branch of fixStepBot.
        /// </summary>
        public enum IntentMode
        {
            None
            , GetInFront
            , ShootAt
            , ReturnToBase
        }

        /// <summary>
        /// fixStepBot builds goals only for CaptureFlag and AttackClient. Other values leave
        /// botTargetPos unchanged unless a strategy overrides it.
        /// </summary>
        public enum Intention
        {
            None

            // Context	   |  intent       |  Criteria to be Fufilled
            //-----------------------------------------------------------------
            , CaptureFlag   // free for all CTF, raced to goals
            , AttackClient  // targets player until no longer aggressive/angry
            , AttackVictimHomes       // victims targeting their home/pad
            , AttackVictims    // constant/indefinite search for victims
            , Kamikaze

            // Context	   |  intent       |  Criteria to be Fufilled
            //-----------------------------------------------------------------
            , WaitForPassenger      // awaits player in terminal
            , FlyAway               // flies away from player's view
            , FlyStraight           // nose-up at max speed
        }
    }
}
