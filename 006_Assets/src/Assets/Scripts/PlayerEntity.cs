/*
 * Controls one game body that a Player can be inserted into, such as a soldier, car or jet. Awake
 * caches its components, init and insertPlayer set it up, assignTeam gives it team collisions and
 * colours, and initPos or gotoBestSpawnPoint place it. Healing and damage go through addHealth
 * into the health property, which updates the floating and canvas bars. At zero health, explode
 * records the death, freezes the body through setAlive and schedules revive with Invoke.
 * FixedUpdate applies extra gravity, regenerates health, tracks apparent velocity and distances,
 * and hides stale bars, while Update keeps this entity on the player's current one. Flag pickup
 * and capture run through the trigger callbacks and grabFlag, and getXPEarnedForKill prices this
 * entity's destruction.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using Zalritor.Core.Keys;

namespace Zalritor
{
    /// <summary>
    /// Picks up the bot's command/intention/ai/trigger and makes it happen
    /// </summary>
    [RequireComponent(typeof(Nametag))]
    public class PlayerEntity : MonoBehaviour
    {
        /// <summary>
        /// Filled from Game.s in Awake and again in init; most members read it without a null
        /// check, so Game.s must exist before they run.
        /// </summary>
        protected Game g;

        /// <summary>
        /// Raised at the end of assignTeam with the lower-cased team name.
        /// </summary>
        [NonSerialized] public AssigningTeam onAssignTeam = new AssigningTeam();
        /// <summary>
        /// OnInited fires from init, OnPlayerInserted from insertPlayer unless isOverridem is set,
        /// OnRevived at the end of revive and OnDeath from setAlive(false).
        /// </summary>
        [NonSerialized] public UnityEvent OnInited = new UnityEvent(), OnPlayerInserted = new UnityEvent(), OnRevived = new UnityEvent(),
            OnDeath = new UnityEvent();

        [Serializable] public class AssigningTeam : UnityEvent<string> { }

        /// <summary>
        /// insertPlayer activates the first array only for the local client and the second only for
        /// others; setAlive later skips the array that does not apply, so death and revival leave
        /// those objects off.
        /// </summary>
        public GameObject[] enableIfClient, enableIfNotClient;
        public MonoBehaviour[] enableCompsIfClient;
        public GameObject[] activateOnInitObjs;
        public GameObject[] deactivateOnDeathObjs, deactivateInWater;
        /// <summary>
        /// When set, insertPlayer turns off all colliders of remote human players, and FixedUpdate
        /// turns them back on while the entity is within 100 units of the client.
        /// </summary>
        public bool disableOtherPlayerColliders;
        private bool collidersEnabled = true;

        [NonSerialized] public PlayerStatusTag statusTag;

        /// <summary>
        /// getXPEarnedForKill spawns RoundToInt(xpEarnedForDeath * this) death orbs, e.g. 100 * .03
        /// gives 3 orbs.
        /// </summary>
        public float deathOrbCountCoef = .03f;
        public GameObject deathOrbPrefab;
        public int numMinions = 0;
        [NonSerialized] public bool isMinion = false;
        public bool isPickUp = false, ignoreBulletForce = false;
        public PentityType pentityType = PentityType.Car;
        public bool isVehicle = false;
        public bool canGrabFlag = true;
        [Space(20)] [NonSerialized] public Minion minion;
        [Space(10)] public Vector3 flagPos = new Vector3(0, 2, 2);
        [NonSerialized] public int curLap = 1;
        [NonSerialized] public int goalPathNum = 5; //right before finish.  There are 5 netObjs on track...not checkpoints...
        [NonSerialized] public bool isOnMovingPlatform = false;
        [NonSerialized] public bool insideUnderwaterTunnel;
        public float trackingPlayerStartDist = 0;

        /// <summary>
        /// Every assignment, even of the same value, also snapshots the client's position, the
        /// current distance to the client and Time.time whenever a client exists.
        /// </summary>
        public bool isTrackingPlayer
        {
            get
            {
                return _isTrackingPlayer;
            }

            set
            {
                _isTrackingPlayer = value;
                if (g.hasClient)
                {
                    trackingPlayerStartPos = g.client.transform.position;
                    trackingPlayerStartDist = (tf.position - g.client.tf.position).magnitude;
                    startTrackingPlayerTime = Time.time;
                }
            }
        }
        [Space(20)] public bool scaleWithDist = false; //increase size as it gets farther away for better visiblity
        public float overrideScaleWithDistCoef = 1, overrideScaleWithDistMaxCoef = 1;
        private bool _isTrackingPlayer = true;
        public Vector3 trackingPlayerStartPos = Vector3.zero;
        public float startTrackingPlayerTime = 0;
        public float distToPlayer = 0;
        public float baseShootDelay = .13f //note: !very important value for performance.  e.g: if you have too many turrets aggoing
        ,
            shootingRangeAngle = 90
            ;//to the client at once they will clog the system/bog performnace
        public float rotSpeedToVelCoef = 1;
        public float altitude = 0;
        public bool isSpawnProtectable = true;
        public bool useParachuteSpawn = true, showTeammateProtected = true;

        //damage upgrade:
        [NonSerialized] public float damageUpgrade;
        [NonSerialized] public float gunRechargeUpgrade;
        public float extraGrav; //usually set in drone's editor. for extra gravity

        /// <summary>
        /// Cached in Awake and again in init; setAlive, bulletForce and parts of FixedUpdate use rb
        /// without a check, so a Rigidbody is needed wherever they run.
        /// </summary>
        [NonSerialized] public Transform tf;
        [NonSerialized] public Rigidbody rb;
        [NonSerialized] public Player player;
        [NonSerialized] public mgGun gun;
        [NonSerialized] public Flag targetFlag;
        [NonSerialized] public Base homeBase;
        /// <summary>
        /// Stamped by the health setter; FixedUpdate hides the bars of non-client entities once
        /// showHealthbarDur seconds pass after the last stamp.
        /// </summary>
        private float timeOfLastShowHealth = 0;
        private float showHealthbarDur = 3;
        [NonSerialized] public bool isBuilt;
        [NonSerialized] public bool isInCamView;
        [NonSerialized] public float curVelMag;
        /// <summary>
        /// Written by FixedUpdate each step for remote humans that are off-screen or far away.
        /// </summary>
        [NonSerialized] public bool optimized;
        [NonSerialized] public HitInfo recentHitInfo;
        [NonSerialized] public Flag flagAttached;
        [NonSerialized] public float prevFlagDroppedTime = 0;
        /// <summary>
        /// spawnTF is the transform that respawns fall back to, set by initPos; startTrans is a
        /// duplicate of the pose taken at initPos.
        /// </summary>
        [NonSerialized] public Transform spawnTF, startposT, startTrans;
        [NonSerialized] public int netID;
        [NonSerialized] public InjuryCause recentDeathCause;

        [NonSerialized]
        public int curPathNum = 0, cPathsMetCurLap;
        /// <summary>
        /// Gathered once in Awake from this object and its children; enableColliders toggles
        /// exactly this set.
        /// </summary>
        [NonSerialized]
        public Collider[] colliders;
        [NonSerialized] public float distToPlanet = 0, distToPlanetSeaLevel = 0;
        [NonSerialized] public Vector3 localPlanetUp = Vector3.up;
        /// <summary>
        /// Set only by insertPlayer; members that check it treat an entity without a player as a
        /// prop and skip player logic.
        /// </summary>
        [NonSerialized] public bool hasPlayer;
        public GameObject healthBarObj, healthBarObjGreen;
        private float _health = 100;
        private bool _isAlive = true;
        [Space(20)]
        protected bool inited = false;
        [NonSerialized] public Vector3 deathPos;
        /// <summary>
        /// Velocity captured in explode at the moment of death.
        /// </summary>
        protected Vector3 rbDeathVel = Vector3.zero;
        [Header("Health")]
        public float healthRegenRate = 1;
        public GameObject target;
        public Transform targetTF;
        public CarCam carCam { get; set; }
        public BotBrain botBrain { get; set; }
        /// <summary>
        /// Own team's force-field collider, found in assignTeam and excluded from collisions with
        /// the colliders under this root.
        /// </summary>
        protected Collider teamForceFieldCol;

        [Header("Team Color")]
        [SerializeField] protected MeshRenderer[] colorRenderers;
        [SerializeField] protected Material blueMat;
        [SerializeField] protected Material redMat;
        [SerializeField, Range(0, 1)] protected float clientEmissive;
        [SerializeField, Range(0, 1)] protected float otherPlayerEmissive = 1;
        private Nametag nametag;

        /// <summary>
        /// Starts huge so the entity reads as far from the camera until FixedUpdate measures it.
        /// </summary>
        [NonSerialized]
        public float distToCam = 999999;
        /// <summary>
        /// Position change over one physics step, written in FixedUpdate; zero while frozen and
        /// reset to zero on jumps above 100 units.
        /// </summary>
        public Vector3 apparentVel
        {
            get;
            private set;
        }

        /// <summary>
        /// Snapshot taken by startFreezeMode; FixedUpdate pins position and rotation to it while
        /// cFreezeMode is positive, and stopFreezeMode restores the velocities.
        /// </summary>
        protected Vector3 freezeAngVel = Vector3.zero, freezeVel = Vector3.zero, freezePos = Vector3.zero;
        protected Quaternion freezeRot = Quaternion.identity;
        protected RigAssembly rigAssembly;
        protected ProjectileImpact lastImpact;

        /// <summary>
        /// Makes assignUpgrades a one-time call per entity.
        /// </summary>
        private bool uAssigned;
        /// <summary>
        /// Spawn point used last time; the next search skips it so the entity does not respawn at
        /// the same point twice in a row.
        /// </summary>
        private Transform prevRespawnTF;
        /// <summary>
        /// Position at the previous physics step, used for apparentVel and, in explode, to estimate
        /// velocity when the Rigidbody reports none.
        /// </summary>
        private Vector3 prevPos;

        /// <summary>
        /// Cause passed to addHealth and explode: CarExplosion damage still reaches a soldier
        /// sitting in a car, and Suicide makes the player self-destruct at zero health.
        /// </summary>
        public enum InjuryCause
        {
            None,
            Suicide,
            Projectile,
            CarExplosion,
            CarCrush
        }

        /// <summary>
        /// For jets only, moves the reported position toward the camera by the fraction
        /// warpPosToCam; with .25 and the camera 100 units away the result is 25 units nearer.
        /// Other types return the plain position.
        /// </summary>
        public Vector3 warpedPos
        {
            get
            {
                if (pentityType == PentityType.Jet)
                {
                    Vector3 posOrig = tf.position;
                    if (GameData.s.settings.warpPosToCam > 0)
                    {
                        Vector3 posToCam = g.cam.transform.position - posOrig;
                        posOrig += posToCam * GameData.s.settings.warpPosToCam;
                    }
                    return posOrig;
                }
                else
                {
                    return tf.position;
                }
            }
        }
        /// <summary>
        /// Aim point for shooters; the base returns the transform position and is virtual so
        /// subclasses can supply another point.
        /// </summary>
        public virtual Vector3 bestShotPos
        {
            get
            {
                return tf.position;
            }
        }

        /// <summary>
        /// Caches the game reference, transform and components before init; BotBrain and
        /// RigAssembly may be absent and then stay null.
        /// </summary>
        protected void Awake()
        {
            g = Game.s;
            tf = transform;
            rb = GetComponent<Rigidbody>();
            botBrain = GetComponent<BotBrain>();
            colliders = gameObject.GetComponentsInChildren<Collider>();
            rigAssembly = GetComponent<RigAssembly>();
            nametag = GetComponent<Nametag>();
        }
        /// <summary>
        /// Reads true only while the stored flag is set and the game is absent or in Battle, Racing
        /// or FlagCaptured; in other states every entity counts as dead, so addHealth ignores
        /// damage to players. The setter stores the flag only, while setAlive also updates the
        /// player, colliders and constraints.
        /// </summary>
        public bool isAlive
        {
            get
            {
                return _isAlive && (Game.s == null || Game.s.gameState == GameState.Battle || Game.s.gameState == GameState.Racing || Game.s.gameState == GameState.FlagCaptured);
            }

            set
            {
                _isAlive = value;
            }
        }

        /// <summary>
        /// Stores the target and caches its transform, clearing both together when the target is
        /// null or destroyed.
        /// </summary>
        public virtual void assignTarget(GameObject newTargetObj)
        {
            target = newTargetObj;
            if (target)
            {
                targetTF = target.transform;
            }
            else
            {
                targetTF = null;
            }
        }
        /// <summary>
        /// basic reusable startup/initialization of this class
        /// </summary>
        public virtual void init()
        {
            if (inited)
            { return; }
            inited = true;

            g = Game.s;
            rb = GetComponent<Rigidbody>();
            tf = transform;
            gun = gameObject.GetComponentInChildren<mgGun>(true);

            //try to add this car to the planet gravity manager's list of entities:
            if (g.hasPlanet)
            {
                g.planet.addRigidbody(rb);
            }
            OnInited.Invoke();
        }
        /// <summary>
        /// Inserts a "player" p into this Player Entity, so that they control the soldier or driver.
        /// Activates playermodel, potentially other components, like bot, or motor drivetrain, etc
        /// </summary>
        /// <param name="_player"></param>
        public virtual void insertPlayer(Player _player, bool isOverridem = false)
        {
            hasPlayer = true;
            isPickUp = false;
            player = _player;
            player.curEntity = this;
            player.drivingCar = null;
            player.isInCar = false;
            if (player.isClient)
            {
                gameObject.tag = "Player";
            }
            else
            {
                gameObject.tag = "Enemy";
            }
            foreach (GameObject gobj in enableIfClient)
            {
                gobj.SetActive(player.isClient);
            }
            foreach (GameObject gobj in enableIfNotClient)
            {
                gobj.SetActive(!player.isClient);
            }
            foreach (MonoBehaviour mb in enableCompsIfClient)
            {
                mb.enabled = player.isClient;
            }

            if (!player.isClient)
            { //prevent anti-tunneling of non-client for performance
                rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
            }

            // Remote humans only; bots keep their colliders. FixedUpdate re-enables them near the
            // client.
            if (disableOtherPlayerColliders && !player.isClient && !player.isBot)
            {
                enableColliders(false);
            }
            gun?.init();
            // Marks the entity alive, which also releases the Rigidbody constraints and
            // reactivates the death-hidden objects.
            setAlive(true);

            if (!isOverridem)
            {
                OnPlayerInserted.Invoke();
            }
        }

        /// <summary>
        /// Keeps collidersEnabled in step with the collider state, so FixedUpdate toggles only when
        /// the 100-unit threshold is crossed.
        /// </summary>
        private void enableColliders(bool b)
        {
            foreach (Collider col in colliders)
            {
                col.enabled = b;
            }
            collidersEnabled = b;
        }

        /// <summary>
        /// Assigns the team of the entity to this player/bot/or whoever containing this script instance.
        /// </summary>
        public virtual void assignTeam(string newTeamName)
        {
            newTeamName = newTeamName.ToLower();
            // Any name other than "red", including "blue" or an empty string, makes the enemy
            // "red".
            string enemyTeamName = newTeamName == "red" ? "blue" : "red";
            // The two branches exclude each other: a client that finds the enemy field only makes
            // that field passable and does not set up ignores for its own team's field.
            if (player.isClient == true && GameObject.FindGameObjectWithTag("ForceField-" + enemyTeamName) != null)
            { //enemy forcefield... want to go through it...
                var forceFieldObj = GameObject.FindGameObjectWithTag("ForceField-" + enemyTeamName).gameObject;
                forceFieldObj.layer = LayerMask.NameToLayer("ForceField-on"); //layer that bots can still collide w/
                forceFieldObj.SendMessage("setOrigAlpha", .2f);
            }
            else if (newTeamName.Length > 0 && GameObject.FindGameObjectWithTag("ForceField-" + newTeamName))
            {
                teamForceFieldCol = GameObject.FindGameObjectWithTag("ForceField-" + newTeamName).GetComponent<Collider>();
                // Wheel colliders are left out of the ignore pass.
                foreach (Collider col in tf.root.GetComponentsInChildren<Collider>())
                {
                    if (col.GetComponent<WheelCollider>() == null)
                    {
                        Physics.IgnoreCollision(col, this.teamForceFieldCol);
                    }
                }
                var rootCol = tf.root.GetComponent<Collider>();
                if (rootCol != null)
                {
                    print("rootCol=" + rootCol + "  IGNORE:" + teamForceFieldCol);
                    Physics.IgnoreCollision(rootCol, teamForceFieldCol);
                }
            }

            if (newTeamName == "blue")
            {
                assignColor(GameData.s.settings.colorTeamBlue);
            }
            else if (newTeamName == "red")
            {
                assignColor(GameData.s.settings.colorTeamRed);
            }
            else
            {
                assignColor(Color.white);
            }
            // Resolve and CanRecolour decide the material; when CanRecolour rejects it,
            // recolouring is skipped with a warning and team setup carries on.
            Material teamMat = Zalritor.Core.Math.TeamMaterialResolver.Resolve(newTeamName, blueMat, redMat);
            if (!Zalritor.Core.Math.TeamMaterialResolver.CanRecolour(teamMat))
            {
                Debug.LogWarning("[PlayerEntity] " + name + ": '" + newTeamName + "' team material is unassigned or points at a deleted asset — skipping team recolour. Spawn continues.");
            }
            else if (colorRenderers != null)
            {
                foreach (MeshRenderer r in colorRenderers)
                {
                    if (r == null) continue;
                    // Renderers whose first material passes IsColorMe are left unchanged.
                    if (Zalritor.Core.Math.TeamMaterialResolver.IsColorMe(r.material.name)) continue;
                    Material[] mats = r.materials;
                    // Every slot of the renderer gets the same team material, with emission set to
                    // white scaled by clientEmissive for the local client or otherPlayerEmissive
                    // for others; 0 turns emission off and 1 gives full white.
                    for (int i = 0; i < mats.Length; i++)
                    {
                        mats[i] = teamMat;
                        Color emissive = player.isClient ? Color.white * clientEmissive : Color.white * otherPlayerEmissive;
                        mats[i].SetColor("_EmissionColor", emissive);
                    }
                    r.materials = mats;
                }
            }

            // Remote players are marked as enemies only when a client exists to compare them
            // against.
            if (!player.isClient && g.hasClient)
            {
                player.assignIsEnemy();
            }

            onAssignTeam.Invoke(newTeamName);
            foreach (SkinnedColor sc in GetComponentsInChildren<SkinnedColor>(true))
            {
                sc.setNameColor(newTeamName);
            }
            var nt = GetComponent<Nametag>();
            // For the client, SkinnedColor components under the camera are recoloured too.
            if (player.isClient)
            {
                foreach (SkinnedColor sc in g.cam.transform.transform.GetComponentsInChildren<SkinnedColor>(true))
                {
                    sc.setNameColor(newTeamName);
                }
            }
            nt?.assignTeam(player.teamNameEnum, this);
        }

        /// <summary>
        /// Tints only materials whose names begin with "ColorMe" in the configured renderers; other
        /// materials keep their colour, and nothing happens when no renderer array is set.
        /// </summary>
        public void assignColor(Color newColor)
        {
            if (colorRenderers == null)
            {
                return;
            }

            foreach (MeshRenderer r in colorRenderers)
            {
                foreach (Material m in r.materials)
                {
                    if (m.name.StartsWith("ColorMe"))
                    {
                        m.color = newColor;
                    }
                }
            }
        }

        /// <summary>
        /// Each call replaces the previous HitInfo with a new one.
        /// </summary>
        public void assignRecentHitInfo(Vector3 pos, Vector3 vel)
        {
            recentHitInfo = new HitInfo(pos, vel);
        }

        /// <summary>
        /// Chooses the spawn transform and places the entity on it. A given transform is used as
        /// is; otherwise a new empty GameObject becomes spawnTF and is positioned by play mode:
        /// Arena bots ahead of the client, Arena humans at the best point near their team base,
        /// Race entities at GameManagerRace's start. Then the entity copies its position and
        /// rotation and activates activateOnInitObjs.
        /// </summary>
        public void initPos(Transform assignSpawnTF = null)
        {
            if (assignSpawnTF != null)
            {
                spawnTF = assignSpawnTF;
            }
            else
            {
                spawnTF = new GameObject("spawnPos" + tf.name).transform;

                if (Game.playMode == PlayMode.Arena)
                {
                    if (player.isBot)
                    {
                        // Example: with 4 objects tagged Enemy, the bot appears 32 units ahead of
                        // the client and 10 up, so each further bot lands 3 units farther out.
                        spawnTF.position = g.client.tf.position + g.client.tf.forward * (20 + GameObject.FindGameObjectsWithTag("Enemy").Length * 3) + Vector3.up * 10;
                        spawnTF.localRotation = g.client.tf.localRotation;
                    }
                    else
                    {
                        // Human arena players take the best spawn relative to their team base's
                        // spawnPos; spawnTF copies the result through match.
                        spawnTF.match(gotoBestSpawnPoint(player.teamNameEnum == TeamName.Blue ? Base.blue.spawnPos : Base.red.spawnPos));
                    }
                }
                else if (Game.playMode == PlayMode.Race)
                {
                    spawnTF = GameManagerRace.s.getStartTF();
                }
            }
            tf.position = spawnTF.position;
            tf.rotation = spawnTF.rotation;
            startTrans = Game.dupTrans(tf);

            for (int i = 0; i < activateOnInitObjs.Length; i++)
            {
                activateOnInitObjs[i].SetActive(true);
            }
        }

        /// <summary>
        /// Heals through addHealth, so its guards apply. When the player is driving, the orb's
        /// turbo is added to the car and the total is clamped to 100.
        /// </summary>
        public void suckOrb(Orb orb)
        {
            addHealth(orb.replenishHealth);
            if (player.drivingCar) {
                player.drivingCar.turboJuice += orb.replenishTurbo;
                CarDash.s.highlightTurbo();
                if (player.drivingCar.turboJuice > 100)
                { player.drivingCar.turboJuice = 100; }
            }

        }
        /// <summary>
        /// Central path for healing and damage, where positive amounts heal and negative ones hurt.
        /// It returns unchanged outside play levels and for healing at full health. For entities
        /// with a player it also returns for a soldier in a car unless the cause is CarExplosion,
        /// or when the entity is dead, at zero, finished or frozen. The result is capped at 100 and
        /// explode runs at zero or below. Example: health 30 and amount -45 give -15, which
        /// explodes.
        /// </summary>
        public void addHealth(float amount, InjuryCause injuryCause = InjuryCause.None)
        {
            if (!g.isPlayLevel)
            { return; } //don't consider for lobby (for some reason it was destroying bots when for some reason they got positive amount)
            if (amount > 0 && health >= 100)
            { return; }
            if (player)
            {
                //ignore damage taken if in a car (don't stack the car AND the car driver):
                if (amount < 0 && injuryCause != InjuryCause.CarExplosion && player.isInCar && player.soldier == this)
                {
                    print(this + "  " + player.nickname + " ignoring damage because we are in a car!");
                    return;
                }
                if (!isAlive || health <= 0 || player.botIsFinished || player.cFreezeMode != 0)
                { return; }
                // Any damage to an enemy-marked entity brings up its enemy nametag.
                if (nametag != null && player.isEnemy && amount < 0)
                {
                    nametag.showEnemyTag();
                }
            }
            health += amount;
            if (health > 100)
            {
                health = 100;
            }
            if (health <= 0)
            {
                explode(injuryCause); //begin the Invoke("revive")
                if (hasPlayer)
                {
                    if (injuryCause == InjuryCause.Suicide)
                    {
                        player.selfDestruct("Destroyed Themself!");
                    }
                }
            }
        }

        /// <summary>
        /// Turns an absolute value into a delta so the guards in addHealth still apply: health 80
        /// and newHealth 50 call addHealth(-30). An equal value does nothing.
        /// </summary>
        public void updateHealth(float newHealth, InjuryCause injuryCause = InjuryCause.None)
        {
            if (newHealth != health)
            {
                addHealth(newHealth - health, injuryCause);
            }
        }
        /// <summary>
        /// The setter writes the value unclamped and refreshes the display; clamping and death live
        /// in addHealth. changeInHealth is taken against the old value, so only drops pop up the
        /// floating bar of non-client entities, and healthBarObjGreen must be set whenever
        /// healthBarObj is. Both bars scale x by health/100, e.g. 40 gives 0.4.
        /// </summary>
        public float health
        {
            get
            {
                return _health;
            }
            set
            {
                var changeInHealth = value - _health;
                _health = value;
                if (healthBarObj) //show floating green bar:
                {
                    if (_health <= 0)
                    {
                        healthBarObj.SetActive(false);
                    }
                    else
                    {
                        if (changeInHealth < 0)
                        {
                            if ((!hasPlayer || !player.isClient))
                            {
                                healthBarObj.SetActive(true);
                                timeOfLastShowHealth = Time.time;
                            }
                        }
                        healthBarObjGreen.transform.localScale = healthBarObjGreen.transform.localScale.newX(_health / 100f);
                    }
                }
                if (statusTag) //should always be true... any other entity-type needs this?...
                {
                    if (health <= 0)
                    {
                        if (GameData.s.settings.useCanvasHealthPanels)
                        {
                            statusTag.healthPanelObj.SetActive(false);
                        }
                    }
                    else
                    {
                        // Any positive value restamps the timer, so the panel stays up for
                        // showHealthbarDur after each change, and showDmg receives the signed
                        // change.
                        timeOfLastShowHealth = Time.time;
                        if (GameData.s.settings.useCanvasHealthPanels)
                        {
                            statusTag.healthPanelObj.SetActive(true);
                        }
                        statusTag.healthRect.localScale = statusTag.healthRect.localScale.newX(_health / 100f);
                        statusTag.showDmg(changeInHealth);
                    }
                }
            }
        }

        /// <summary>
        /// VIRTUAL!@  Derived entities may show the damage blast, smoke/fire, etc
        /// </summary>
        /// <param name="fromEntity"></param>
        /// <param name="proj"></param>
        /// <param name="pos"></param>
        public virtual void showDamageBlast(PlayerEntity fromEntity, mgProjectile proj, Vector3 pos)
        {
        }

        /// <summary>
        /// Records the cause, drops a carried flag in Arena, captures death velocity and position,
        /// marks the entity dead through setAlive, then schedules revive by name with Invoke. Bots
        /// with a BotBrain wait botBrain.respawnDelay: after suicide always, otherwise only if
        /// BotManager.s.countEnemySpawn allows it. Everyone else waits GameData's respawnDelay.
        /// Nothing is scheduled when the room-exit guard blocks respawn.
        /// </summary>
        protected virtual void explode(InjuryCause injuryCause)
        {
            recentDeathCause = injuryCause;

            if (Game.playMode == PlayMode.Arena && flagAttached)
            { //WARNING!: may be called twice if you dont play around with health!
                flagAttached.drop("EXPLODED from " + injuryCause);
                player.killedHoldingFlag = true;

            }
            if (rb)
            {
                // When the Rigidbody reports zero velocity, the estimate from prevPos is used
                // instead.
                if (rb.linearVelocity.magnitude == 0)
                {
                    rbDeathVel = rb.apparentVel(prevPos);
                }
                else
                {
                    rbDeathVel = rb.linearVelocity;
                }
            }

            if (tf == null)
                return;

            deathPos = tf.position;

            setAlive(false);

            // CancelInvoke drops any revive already queued, so the entity stays down while the
            // local player leaves.
            if (ShouldBlockRespawnForRoomExit())
            {
                CancelInvoke("revive");
                print("revive:ABORT - local player is leaving room");
                return;
            }

            if (player && player.isBot && botBrain!=null )
            {
                if (injuryCause == InjuryCause.Suicide)
                {
                    Invoke("revive", botBrain.respawnDelay); //note: respawns very soon so auto-matically can find new spawn.
                }
                else
                {
                    if (BotManager.s.countEnemySpawn(player))
                    {
                        Invoke("revive", botBrain.respawnDelay);
                    }
                    else
                    {
                        print("revive:ABORT - ALL Bots have Spawned!");
                    }
                }

            }
            else
            {
                Invoke("revive", GameData.s.settings.respawnDelay);
            }
        }

        /// <summary>
        /// Flips life state. It copies the flag to the player when it has a soldier, toggles the
        /// root collider and freezes or releases the Rigidbody. It shows or hides the death objects
        /// and updates the client's health bar. On death it also counts the death and raises
        /// OnDeath.
        /// </summary>
        protected virtual void setAlive(bool _isAive)
        {
            isAlive = _isAive;
            if (hasPlayer && player.soldier)
            {
                player.isAlive = _isAive;
            }
            if (tf.root.GetComponent<Collider>() != null)
            { //for spawn protection, disable collider
                tf.root.GetComponent<Collider>().enabled = _isAive; //is collider needed for racing?
            }

            // FreezeAll holds the dead body in place; FixedUpdate also matches constraints to
            // isAlive each step.
            rb.constraints = isAlive ? RigidbodyConstraints.None : RigidbodyConstraints.FreezeAll;

            foreach (GameObject go in deactivateOnDeathObjs)
            {
                if (go)
                {
                    // && binds tighter than ||: with no player every object is toggled, but for
                    // the client objects in enableIfNotClient are skipped and for others those in
                    // enableIfClient, so objects insertPlayer turned off stay off.
                    if (!player || player.isClient && !enableIfNotClient.Contains(go) || !player.isClient && !enableIfClient.Contains(go))
                    {
                        go.SetActive(_isAive);
                    }
                }
            }
            if (player && player.isClient && player.curEntity == this)
            {
                if (gun && gun.isPanning)
                {
                    gun.setPanning(false);
                }
                CanvasGame.s.showHealthBar(_isAive);
            }
            if (!_isAive)
            {
                if (hasPlayer)
                {
                    player.deathsDone++;
                    // In multiplayer the client's death count is also published as a custom
                    // property.
                    if (player.isClient && Game.isMultiplayer && GameManager.s != null)
                        GameManager.s.setMyCustomProp("deathsDone", player.deathsDone.ToString());
                }
            }
            if (!_isAive)
            {
                OnDeath.Invoke();
            }
        }

        /// <summary>
        /// Stores the hit in lastImpact, with the index RigAssembly reports for the struck
        /// collider, even when ignoreBulletForce is set. Then it applies an impulse of impactDir *
        /// impactForce at the hit point. impactDir is not normalized here, so its length scales the
        /// push. Needs a RigAssembly on the object.
        /// </summary>
        public void bulletForce(Vector3 impactDir, Vector3 hitPoint, Collider rigCollider, mgProjectile proj)
        {
            int rigAssemblyIndex = rigAssembly.getID(rigCollider.transform);

            lastImpact = new ProjectileImpact(impactDir, proj.impactForce, hitPoint, rigAssemblyIndex);
            if (!ignoreBulletForce)
            {
                rb.AddForceAtPosition(impactDir * proj.impactForce, hitPoint, ForceMode.Impulse);
            }
        }
        /// <summary>
        /// Called by Invoke after explode; it rechecks the room-exit guard because the situation
        /// can change during the delay. Then the entity comes back alive, leaves freeze mode and
        /// gets health 100 through the setter so the bars refresh. Brain and player are revived,
        /// and for a client in a car the car camera moves back.
        /// </summary>
        protected virtual void revive()
        {
            if (ShouldBlockRespawnForRoomExit())
            {
                CancelInvoke("revive");
                print("revive:ABORT - local player is leaving room");
                return;
            }

            setAlive(true);
            if (hasPlayer && player.cFreezeMode != 0)
            {
                stopFreezeMode();
            }
            health = 100;
            addHealth(100);
            if (botBrain)
            {
                botBrain.revive();
            }
            if (hasPlayer)
            {
                player.revive();
                if (player.isClient && player.isInCar)
                {
                    carCam.moveCamToCar();
                }
            }
            OnRevived.Invoke();
        }

        /// <summary>
        /// Passes three inputs to RespawnGuard: whether a player is inserted, whether it is the
        /// local client and whether GameManager is leaving the room.
        /// </summary>
        private bool ShouldBlockRespawnForRoomExit()
        {
            return RespawnGuard.ShouldBlockRespawn(
                hasPlayer,
                player != null && player.isClient,
                GameManager.s != null && GameManager.s.leavingRoom);
        }

        /// <summary>
        /// meant for server to tell client give all upgrades this server has for this entity (the client's) to bequeath (at the begining of level only!)
        /// </summary>
        /// <param name="upgrades"></param>
        public void assignUpgrades(int[] upgrades)
        {
            if (uAssigned == true)
            {
                Debug.LogError("OOPS!: upgrades are already Assigned!!!");
                return;
            }
            uAssigned = true;


            if (upgrades[Game.kSpeed] > 0)
            {
                // Example: level 3 with influence .1 multiplies throttleCoef by 1.3, so 2 becomes
                // 2.6.
                throttleCoef *= 1 + (upgrades[Game.kSpeed] * GameData.s.settings.speedUpgradeInfluence);
            }

            if (upgrades[Game.kGunDamage] > 0)
            {
                damageUpgrade = upgrades[Game.kGunDamage];
            }

            if (upgrades[Game.kGunRecharge] > 0)
            {
                gunRechargeUpgrade = upgrades[Game.kGunRecharge];
            }
            if (upgrades[Game.kShield] > 0)
            {
                // Armor falls linearly and is floored at .1: from 1 with influence .2, level 5
                // would reach 0 and is raised to .1.
                armorCoef -= GameData.s.settings.armorUpgradeInfluence * upgrades[Game.kShield];
                if (armorCoef < .1f)
                {
                    Debug.LogError("WARNING:  armorCoef<0.1  ABORT!!");
                    armorCoef = .1f;
                }
            }

            if (upgrades[Game.kShieldRecharge] > 0)
            {
                healthRegenRate += upgrades[Game.kShieldRecharge] * GameData.s.settings.armorRechargeUpgradeInfluence;
            }

            if (upgrades[Game.kTurbo] > 0)
            {
                // Example: level 2 with turboInfluence 1 adds .13.
                turboThrottleCoef += upgrades[Game.kTurbo] * .065f * GameData.s.settings.turboInfluence;
            }

            if (upgrades[Game.kTurboRecharge] > 0)
            {
                turboJuiceRechargeRate += upgrades[Game.kTurboRecharge] * GameData.s.settings.turboRechargeInfluence;
            }
        }

        /// <summary>
        /// Revives and zeroes all motion. When the map asks for it, the entity moves to a random
        /// point within 50 units of its home base, with no centre bias or border padding. LookAt
        /// along its own forward keeps the heading but levels the roll to world up. A driving
        /// player's car gets full turbo.
        /// </summary>
        public virtual void beginNextRound()
        {
            revive();
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            if (GameData.s.curMapInfo.newRoundSpawnNearBase)
            {
                tf.position = getRndSpawnPosNear(homeBase.pos, 50, false, false);
                tf.LookAt(tf.position + tf.forward);
            }
            if (player.isInCar)
            {
                player.drivingCar.turboJuice = 100;
            }
        }

        /// <summary>
        /// Snapshots motion and pose for FixedUpdate to hold and clears only the alive flag, not
        /// through setAlive. It sets cFreezeMode to a large positive value that addHealth and
        /// FixedUpdate treat as frozen, resets the gun and hides the radar. stopFreezeMode, also
        /// called from revive, undoes it.
        /// </summary>
        public virtual void startFreezeMode()
        {
            freezeVel = rb.linearVelocity;
            freezeAngVel = rb.angularVelocity;
            freezePos = tf.position;
            freezeRot = tf.localRotation;
            isAlive = false; //for SetAlive()
            player.cFreezeMode = 999999;

            if (gun)
            {
                gun.reset();
            }
            if (Radar.s)
            {
                Radar.s.setVisible(false);
            }
        }

        /// <summary>
        /// Restores the saved velocities; the position needs no restore because FixedUpdate held it
        /// at the snapshot.
        /// </summary>
        public virtual void stopFreezeMode()
        {
            rb.linearVelocity = freezeVel;
            rb.angularVelocity = freezeAngVel;
            isAlive = true;
            player.cFreezeMode = 0;
            if (Radar.s)
            {
                Radar.s.setVisible(true);
            }
        }

        /// <summary>
        /// Tuning values; assignUpgrades raises throttleCoef, turboThrottleCoef and
        /// turboJuiceRechargeRate and lowers armorCoef.
        /// </summary>
        [Header("Special Attributes")]
        public int xpEarnedForDeath = 100;
        public float throttleCoef = 2;
        public float turboThrottleCoef = 1.5f;
        public float turboJuicePressedBenefit = .25f;
        public float turboJuicePressedTimeCap = 3;
        public float armorCoef = 1;
        public float turboJuiceBurnRate = 30;
        public float startTurboCost = .3f;
        public float turboJuiceRechargeRate = 5;
        public float turboJuiceRechargeRateBot = 5;

        /// <summary>
        /// Computes xp for destroying this entity and spawns death orbs at deathPos. From
        /// xpEarnedForDeath it adds level bonuses when upgrades are on, a kill-streak bonus and a
        /// CTF escort bonus, scales down recent repeat kills and floors at 10. Then flag-holder,
        /// killer, bot and global factors apply. Example with upgrades off outside CTF: 100 plus 2
        /// kills gives 300, killed 100 s earlier halves it to 150, and a bot victim divides it to
        /// 19.
        /// </summary>
        public int getXPEarnedForKill(PlayerEntity pentityKiller)
        {
            PlayerEntity pentityVictim = this;
            int xpEarned = 0;
            xpEarned = pentityVictim.xpEarnedForDeath;

            if (deathOrbPrefab)
            {
                //send out a lot of orbs to the player
                for (int i = 0; i < Mathf.RoundToInt(xpEarned * deathOrbCountCoef); i++)
                {
                    Instantiate(deathOrbPrefab, deathPos, Quaternion.identity);
                }
            }
            int upgradeAmt;
            if (Game.upgradesEnabled)
            {
                //bonus xp for upgraded enemy
                xpEarned += pentityVictim.player.curLevel * 4;
                xpEarned += Zalritor.Core.Math.XpMath.LevelDiffBonus(g.client.curLevel, pentityVictim.player.curLevel);
            }

            // Earn bonus for every kill 'recently', up to xp of 10 kills made, per life:
            upgradeAmt = (int)Mathf.Clamp(pentityVictim.player.killsWon * 100, 0, 1000);
            xpEarned += upgradeAmt;

            if (Game.arenaMode == ArenaMode.CaptureTheFlag)
            { //reward team flagger, for being closer (so we feel "closer"... escorting...
                PlayerEntity flagCarrier = g.getTeamFlagger(g.client.enemyTeamName);
                if (flagCarrier != null && !flagCarrier.player.isClient)
                {
                    float distToPlayer = Vector3.Distance(pentityVictim.tf.position, flagCarrier.tf.position);
                    if (distToPlayer < 3000)
                    {
                        // Example: a flag carrier 1000 units away adds floor(2000 * .2) = 400 plus
                        // twice the xp so far.
                        int assistXPawarded = Mathf.FloorToInt((3000f - distToPlayer) * 0.2f);
                        assistXPawarded += Mathf.FloorToInt(xpEarned * 2); //boost it
                        if (pentityKiller.player.isClient)
                        {
                            g.inform("Flagger Assist Bonus: +" + assistXPawarded.ToString() + "XP");
                        }
                        xpEarned += assistXPawarded;
                    }
                }
            }

            if (xpEarned > 0 && pentityVictim.player.secsSinceKilled < 200)
            {
                xpEarned = (int)(xpEarned * (pentityVictim.player.secsSinceKilled * .005f)); //scaled down if pwnt less than 200 sec ago, 50% at 100 sec
            }

            // Floor of 10 before the flag-holder and killer scaling.
            if (xpEarned < 10)
            { xpEarned = 10; }

            //bonus for killing flag holder in CTF:
            if (pentityVictim.player.killedHoldingFlag)
            {
                xpEarned = Mathf.RoundToInt(xpEarned * Game.xpEarnedForKillingFlagHolderCoef);
            }
            if (pentityKiller.player.isClient == false)
            {//if other player, reward percentage relative to player

                // dmgLocalPlayerCaused acts as a percentage of the xp: 40 keeps 40%, and values
                // above 100 are capped at the full amount. A result of 10 or less returns 0.
                int relativeXpEarned = Mathf.FloorToInt(xpEarned * pentityVictim.player.dmgLocalPlayerCaused * .01f);
                if (relativeXpEarned > xpEarned)
                {
                    relativeXpEarned = xpEarned;
                }
                xpEarned = relativeXpEarned;

                if (xpEarned <= 10)
                {
                    return 0; //overcome "assists is not a kill" rule for other players
                }
            }

            if (pentityVictim.player.isBot)
            {
                // Bots are worth an eighth: 150 becomes 19 after rounding.
                xpEarned = Mathf.RoundToInt((float)xpEarned / 8);
            }

            xpEarned = Mathf.RoundToInt(xpEarned * GameData.s.settings.earnXPcoef);
            return xpEarned;
        }

        /// <summary>
        /// Only the client and bots react, and not pickups. Each trigger is offered to the flag
        /// grab. Entering the own team's "baseTrig-" trigger while carrying a flag scores it,
        /// through BotManager for bots and GameManager for the client.
        /// </summary>
        protected virtual void OnTriggerEnter(Collider col)
        {
            if (player == null)
            {
                return;
            }
            if ((player.isClient || player.isBot) && !isPickUp)
            {
                TryGrabFlagFromTrigger(col);

                if (col.name == "baseTrig-" + player.teamName)
                {
                    if (flagAttached != null)
                    {
                        if (player.isBot)
                        {
                            BotManager.s.flagWon(this);
                        }
                        else
                        {
                            GameManager.s.ClientWonFlag();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Retries the grab each physics step for the client only, so a flag that could not be
        /// taken on entry can be taken later while still overlapping.
        /// </summary>
        protected virtual void OnTriggerStay(Collider col)
        {
            if (player == null)
            {
                return;
            }
            if (!player.isClient || isPickUp)
            {
                return;
            }

            TryGrabFlagFromTrigger(col);
        }

        /// <summary>
        /// Checks on play mode, life, canGrabFlag and the collider name against the enemy team come
        /// before the component lookup.
        /// </summary>
        private void TryGrabFlagFromTrigger(Collider col)
        {
            if (!FlagCaptureGuard.ShouldAttemptTriggerGrab(Game.playMode, isAlive, canGrabFlag, col.name, player.enemyTeamName))
            { return; }

            var flag = col.gameObject.GetComponent<Flag>();
            if (flag != null)
            {
                grabFlag(flag);
            }
        }

        #region flags

        /// <summary>
        /// is being used to grab flag
        /// </summary>
        /// <param name="flag"></param>
        public void grabFlag(Flag flag)
        {
            if (!FlagCaptureGuard.CanGrabFlag(g.gameState, this, flag))
            {
                print("IGNORING grabFlag: flag is not currently grabbable.");
                return;
            }

            if (Game.isMultiplayer && PhotonNetwork.room != null)
            {
                string roomFlagOwner = PhotonNetwork.room.CustomProperties[
                    PhotonPropertyKeys.FlagOwner(flag.teamNameTxt)] as string;
                if (!FlagCaptureGuard.RoomAllowsFlagGrab(roomFlagOwner, player))
                {
                    db.log("IGNORING grabFlag: room owner for " + flag.teamNameTxt + " is " + roomFlagOwner + ", not " + player.photonID);
                    return;
                }
            }

            flag.attachTo(this, "OnTriggerEnter: " + player.nickname);

        }
        #endregion

        #region spawning

        /// <summary>
        /// Moves the entity to a respawn position and returns it, zeroing motion first. With no
        /// play mode it is lifted 500 units, and a pickup goes to spawnTF. For the client and bots
        /// the order is the base spawn if close enough, a named team point in soccar games, the
        /// nearest acceptable child of spawnsParent, a random terrain point without a parent, and
        /// then spawnTF.
        /// </summary>
        public PosRot gotoBestSpawnPoint(Vector3 relativePos)
        {
            if (rb)
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }

            if (Game.playMode == PlayMode.None)
            {
                print("No play mode, so reset high up into air");
                tf.position = new Vector3(tf.position.x, tf.position.y + 500, tf.position.z);
                return new PosRot(tf.position, Quaternion.identity);
            }

            if (isPickUp)
            { //then don't worry about selecting another better spawn spot the soldier has already been positioned probably best
                tf.position = spawnTF.position;
                tf.rotation = spawnTF.rotation;
                return new PosRot(tf.position, Quaternion.identity); //driver ignores this rotation, and keeps his own car initRot - just being careful
            }

            if (player.isBot)
            {
                botBrain.cStuckframes = 0;
            }

            Transform closestTF = null;
            float closestDist = 999999;
            Transform spawnTFTop = GameManager.s.spawnsParent;
        

                // Only the client and bots search spawn points; other players go to the race
                // branch below.
                if (player.isClient || player.isBot)
            {
                //first try spawning in base...
                if (GameData.s.curMapInfo.respawnInBaseMinDist > 0) //cancel out by setting this to 0 in the editor:
                {
                    // Near-base respawn: within respawnInBaseMinDist of the base spawn, the entity
                    // goes straight to it.
                    if (tf.position.DistTo(homeBase.spawnPos) <= GameData.s.curMapInfo.respawnInBaseMinDist)
                    {
                        tf.position = homeBase.spawnPos;
                        tf.rotation = homeBase.spawnRot;
                        return new PosRot(tf.position, tf.rotation);
                    }
                }

                //then select a spawnpoint near us, so we don't respawn after every time the car dies, car is at spawn also:
                Vector3 offsetWorldPos = Vector3.zero;

                if (GameData.s.settings.isSoccarGame)
                {
                    closestTF = player.teamNameEnum == TeamName.Blue ? spawnTFTop.Find("spawnPos_blue") : spawnTFTop.Find("spawnPos_red");
                }
                else if (spawnTFTop)
                {
                    // Picks the nearest child of spawnsParent that lies farther than the minimum
                    // respawn distance from relativePos and is not the last one used; with a
                    // minimum of 100, points at 80, 150 and 300 pick 150. A null child ends the
                    // scan.
                    foreach (Transform spawnLocationTF in spawnTFTop)
                    {
                        if (!spawnLocationTF) break;
                        if (spawnLocationTF != prevRespawnTF)
                        {
                            float distBetween = Vector3.Distance(relativePos, spawnLocationTF.position);
                            float minDist = isVehicle ? GameData.s.settings.carMinRespawnDist : GameData.s.settings.soldierMinRespawnDist;
                            if (distBetween > minDist && distBetween < closestDist)
                            {

                                closestDist = distBetween;
                                closestTF = spawnLocationTF;
                            }
                        }
                    }

                    if (closestTF)
                    {
                        float distToBase = (Vector3.Distance(relativePos, closestTF.position));
                        if (isVehicle && closestDist > distToBase * 1.5f)
                        { //go closer to you (base) go for him!
                            print("Base*1.5f is closer than closestDist: " + closestDist + "     distToBase=" + distToBase);
                            closestTF = spawnTF;
                            offsetWorldPos = Vector3.up * 15 + tf.right * UnityEngine.Random.Range(-10f, 10f);
                        }
                    }
                    else
                    {
                        // No candidate qualified, so spawnTF is used.
                        closestTF = spawnTF;
                    }



                }
                else
                {

                    // Without a spawns parent, a random point near the current position, biased
                    // toward the terrain centre, is used.
                    tf.position = getRndSpawnPosNear(tf.position, GameData.s.settings.carMinRespawnDist, true);
                    if (GameManager.s.spawnTerrain)
                    { //points us at the center of the terrain, good for base spawns so we always search for a target/get allegiant.
                        lookAtCenterTerrain();
                    }
                    return new PosRot(tf.position, tf.rotation);
                }

                if (closestTF)
                {
                    tf.position = closestTF.transform.position + offsetWorldPos;
                    tf.rotation = closestTF.transform.rotation;
                    prevRespawnTF = closestTF;
                    tf.rotation = closestTF.transform.rotation;
                }
                else
                {
                    print(this + " No ideal spawn point found in within min/max range, so spawning at: " + spawnTF);
                    tf.position = spawnTF.position;
                    tf.rotation = spawnTF.rotation;
                }
            }
            else //race bot:
            {
                // Other players: during a race the car resets onto the track; otherwise they
                // return to spawnTF when it is set.
                if (g.gameState == GameState.Racing)
                {
                    player.drivingCar.resetToTrack();
                }
                else if (spawnTF != null)
                {
                    tf.position = spawnTF.position;
                    tf.rotation = spawnTF.rotation;
                }
            }
            return new PosRot(tf.position, tf.rotation);
        }

        /// <summary>
        /// Faces the terrain's centre, using size.x for both axes, at the entity's own height so it
        /// turns without pitching.
        /// </summary>
        private void lookAtCenterTerrain()
        {
            Terrain spawnTerrain = GameManager.s.spawnTerrain;
            Vector3 terPos = spawnTerrain.transform.position;
            float terSize = spawnTerrain.terrainData.size.x;
            Vector3 centerPos = terPos + new Vector3(terSize / 2, 0, terSize / 2);
            db.cube(centerPos, 1.02f);
            tf.LookAt(centerPos.newY(tf.position.y));
        }

        /// <summary>
        /// Returns a random point areaSize away from nearPos on a square terrain. It is optionally
        /// shifted areaSize toward the terrain centre first, then kept a fifth of the side from
        /// each border. An areaSize of 0 means a third of the terrain side, e.g. about 333 for
        /// 1000.
        /// </summary>
        private Vector3 getRndSpawnPosNear(Vector3 nearPos, float areaSize = 0, bool preferCenter = false, bool usePadding = true)
        {
            float spawnAltBoost = 30; //make sure we aren't in a wall or underground
            // Exact type check: only an object whose type is exactly mgCar, not a subclass, with
            // pentityType Jet spawns 4000 units above nearPos's height.
            if (GetType() == typeof(mgCar) && (this as mgCar).pentityType == PentityType.Jet)
            {
                spawnAltBoost = nearPos.y + 4000;
            }

            Terrain terrain = GameManager.s.spawnTerrain;
            if (terrain == null)
            {
                terrain = Terrain.activeTerrain;
            }
            // Without a terrain, the square is taken to start at the entity's height with a side
            // of three times carMinRespawnDist.
            Vector3 minTerrainPos = terrain ? terrain.transform.position : Vector3.up * tf.position.y;
            float terrainSize = terrain ? terrain.terrainData.size.x : GameData.s.settings.carMinRespawnDist * 3;
            if (areaSize == 0)
            {
                areaSize = terrainSize / 3;
            }

            if (preferCenter)
            {
                Vector3 centerMapPos = minTerrainPos + new Vector3(terrainSize / 2, 0, terrainSize / 2);
                nearPos += (centerMapPos - nearPos).normalized * areaSize;
            }

            // Adds the normalized direction from mgExtensions.rnd scaled to areaSize, so the point
            // lies areaSize from nearPos.
            Vector3 newPos = nearPos + mgExtensions.rnd(Vector3.one, terrainSize).normalized * areaSize;
            Vector3 distFromBorder = newPos - minTerrainPos;

            if (usePadding)
            { //don't spawn near border
                // Padding is a fifth of the side; for 1000 the point is kept between 200 and 800
                // from the terrain corner on x and z.
                float padding = terrainSize * .2f;
                if (distFromBorder.x < padding)
                { //left border
                    newPos.x = minTerrainPos.x + padding;
                }
                else if (distFromBorder.x > terrainSize - padding)
                { //right border
                    newPos.x = minTerrainPos.x + terrainSize - padding;
                }

                if (distFromBorder.z < padding)
                { //left border
                    newPos.z = minTerrainPos.z + padding;
                }
                else if (distFromBorder.z > terrainSize - padding)
                { //right border
                    newPos.z = minTerrainPos.z + terrainSize - padding;
                }
            }
            // Height comes from the terrain surface plus its base y, then the altitude boost is
            // added.
            newPos.y = terrain ? terrain.SampleHeight(newPos) + minTerrainPos.y : tf.position.y;
            newPos.y += spawnAltBoost;
            return newPos;
        }
        #endregion

        /// <summary>
        /// Applies extra gravity and the in-view test for every entity; the rest runs only with a
        /// player. Frozen entities are pinned to the freeze snapshot. Otherwise it syncs
        /// constraints, measures apparentVel, regenerates health and hides stale health bars. When
        /// a client exists it also measures distance, toggles remote colliders and updates planet
        /// data, speed and optimized.
        /// </summary>
        protected virtual void FixedUpdate()
        {
            if (extraGrav != 0)
            {
                rb.AddForce(Vector3.down * extraGrav, ForceMode.Acceleration);
            }
            // A positive local z in camera space means the entity is in front of the camera.
            Vector3 camPosToEntity = g.cam.transform.InverseTransformPoint(tf.position);
            isInCamView = camPosToEntity.z > 0;
            if (!hasPlayer)
            {
                return;
            }

            if (player.cFreezeMode > 0)
            {//hold in place. very buggy last I checked... if there is yet to be another team this can be completely removed :(
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                tf.position = freezePos;
                tf.localRotation = freezeRot;
                apparentVel = Vector3.zero;
            }
            else
            {

                // Matches constraints to isAlive each step in case one changed without the other.
                if (isAlive && rb.constraints == RigidbodyConstraints.FreezeAll)
                {
                    rb.constraints = RigidbodyConstraints.None;
                }
                else if (!isAlive && rb.constraints == RigidbodyConstraints.None)
                {
                    rb.constraints = RigidbodyConstraints.FreezeAll;
                }

                apparentVel = tf.position - prevPos;
                if (apparentVel.magnitude > 100)
                { //WTF?
                    apparentVel = Vector3.zero;
                }
                prevPos = tf.position;

                addHealth(healthRegenRate*Time.fixedDeltaTime); //meant for soldiers (health increases in PlayerEntity just as armor increaies in mgCarDriver)



                // Hides the floating bar and canvas panel of non-client entities once
                // showHealthbarDur seconds, 3 by default, pass since the last stamp.
                if (!player.isClient && Time.time - timeOfLastShowHealth > showHealthbarDur)
                {
                    if (healthBarObj && healthBarObj.activeSelf)
                    {
                        healthBarObj.SetActive(false);
                    }
                    if (GameData.s.settings.useCanvasHealthPanels && statusTag.healthPanelObj && statusTag.healthPanelObj.activeSelf)
                    {
                        statusTag.healthPanelObj.SetActive(false);
                    }
                }

                distToCam = Vector3.Distance(tf.position, g.cam.transform.position);

                if (!g.hasClient || tf == null || g.client.tf == null)
                    return;

                distToPlayer = 0;
                if (!player.isClient)
                {
                    distToPlayer = Vector3.Distance(tf.position, g.client.tf.position);

                    if (disableOtherPlayerColliders && !player.isBot)
                    {
                        // 100 units is the threshold, and collidersEnabled makes the toggle happen
                        // only on crossing it.
                        if (distToPlayer < 100 && collidersEnabled == false)
                        {
                            enableColliders(true);
                        }
                        else if (distToPlayer >= 100 && collidersEnabled == true)
                        {
                            enableColliders(false);
                        }
                    }
                }

                if (g.hasPlanet)
                { //this needs more work, but good start.
                    // Up direction and distance are taken from the planet centre;
                    // distToPlanetSeaLevel subtracts the planet radius.
                    localPlanetUp = tf.position - g.planet.tf.position;
                    distToPlanet = (tf.position - g.planet.tf.position).magnitude;
                    distToPlanetSeaLevel = distToPlanet - g.planet.radius;
                    localPlanetUp.Normalize();
                }

                if (rb)
                {
                    curVelMag = rb.linearVelocity.magnitude;
                }

                if (!player.isBot)
                {
                    // Remote humans only: when off-screen or farther than the smaller of 500 and
                    // five times the average fps (300 at 60 fps), optimized is set, except on
                    // frames whose cFrame is a multiple of 40.
                    if (!player.isClient && (!isInCamView || distToCam > 500 || distToCam > Framerate.s.fpsAvg * 5) && Game.s.cFrame % 40 != 0)
                    {
                        optimized = true;
                        return;
                    }
                }
                optimized = false;
            }
        }

        /// <summary>
        /// When the player has moved to another entity, e.g. into a car, this one is moved onto it
        /// every frame. For the client, the canvas health bar shows the car's health while driving
        /// and this entity's health otherwise.
        /// </summary>
        protected virtual void Update()
        {
            if (hasPlayer)
            {
                if (player.curEntity != this)
                {
                    tf.position = player.curEntity.tf.position;
                    tf.rotation = player.curEntity.tf.rotation;
                }

                if (player.isClient)
                {
                    float currentHealth = player.drivingCar ? player.drivingCar.health : health;
                    CanvasGame.s.healthRect.localScale = new Vector3(currentHealth / 100f, 1, 1);
                }
            }
        }
        /// <summary>
        /// Forwards to the Transform overload; null does nothing.
        /// </summary>
        public void showChildren(GameObject obj, bool _bool)
        {
            if (obj == null)
            {
                return;
            }
            showChildren(obj.transform, _bool);
        }
        /// <summary>
        /// Toggles the renderers on obj and on exactly three levels of descendants below it; deeper
        /// descendants are left untouched.
        /// </summary>
        public void showChildren(Transform obj, bool _bool)
        {
            if (obj == null)
            {
                return;
            }

            if (obj.GetComponent<Renderer>())
            {
                obj.GetComponent<Renderer>().enabled = _bool;
            }
            for (int i = 0; i < obj.transform.childCount; i++)
            {
                var child1 = obj.transform.GetChild(i);
                if (child1.GetComponent<Renderer>())
                {
                    child1.GetComponent<Renderer>().enabled = _bool;
                }
                for (int j = 0; j < child1.transform.childCount; j++)
                {
                    var child2 = child1.transform.GetChild(j);
                    if (child2.GetComponent<Renderer>())
                    {
                        child2.GetComponent<Renderer>().enabled = _bool;
                    }
                    for (int k = 0; k < child2.transform.childCount; k++)
                    {
                        var child3 = child2.transform.GetChild(k);
                        if (child3.GetComponent<Renderer>())
                        {
                            child3.GetComponent<Renderer>().enabled = _bool;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Last projectile hit, stored by bulletForce. The constructor takes the magnitude before
        /// the hit point, unlike the field order.
        /// </summary>
        public struct ProjectileImpact
        {
            public Vector3 impactDir;
            public Vector3 hitPoint;
            public float impactMag;
            public int rigAssemblyIndex;

            public ProjectileImpact(Vector3 impactDir, float impactMag, Vector3 hitPoint, int rigAssemblyID)
            {
                this.impactDir = impactDir;
                this.impactMag = impactMag;
                this.hitPoint = hitPoint;
                rigAssemblyIndex = rigAssemblyID;
            }
        }
    }
}
