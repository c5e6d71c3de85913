using System;
using System.Collections.Generic;
using Zalritor.Core.Math;
using Zalritor.Telemetry;
using UnityEngine;
using UnityEngine.AI;

namespace Zalritor.AI
{
    /// <summary>
    /// Drives one agent through the same input surface a human uses.
    ///
    /// The *only* thing this class reads that a human could not is gameplay truth
    /// (the flag transform, the carrier, the gun transform). Everything costed out
    /// as intelligence — where the enemy is, whether to fire — is gated through
    /// AgentPerception and the team belief store, and everything mechanical is
    /// shaped by HumanProfile.
    ///
    /// Fire routes through `gun.Shoot()` so streams and events are unchanged.
    /// </summary>
    [DefaultExecutionOrder(300)]
    [DisallowMultipleComponent]
    public sealed class AgentTankDriver : MonoBehaviour
    {
        // --- tunables --------------------------------------------------------------

        [Header("Movement")]
        [Tooltip("Bearing (deg) at which steer saturates to full lock.")]
        [Range(10f, 90f)] public float fullLockBearingDeg = 35f;
        [Tooltip("Above this bearing the tank pivots in place instead of driving forward.")]
        [Range(60f, 160f)] public float pivotBearingDeg = 105f;
        [Tooltip("Seconds between NavMesh path recomputations.")]
        [Range(0.15f, 2f)] public float pathRefreshSec = 0.6f;
        [Tooltip("Distance at which a path corner counts as reached.")]
        [Range(2f, 15f)] public float cornerReachedDist = 6f;
        [Tooltip("Distance at which the tank considers itself arrived and stops driving.")]
        [Range(2f, 25f)] public float goalReachedDist = 8f;

        [Header("Stuck recovery")]
        [Tooltip("Speed (m/s) below which the tank counts as not moving.")]
        [Range(0.1f, 3f)] public float stuckSpeedThreshold = 0.9f;
        [Tooltip("Seconds of wanting-to-move-but-not-moving before recovery triggers. " +
                 "Must stay well under the 5 s window the offline ADS metric uses to declare a stuck " +
                 "event, so recovery fires long before the run is scored as failed.")]
        [Range(0.4f, 4f)] public float stuckTriggerSec = 1.4f;
        [Tooltip("Seconds spent reversing and counter-steering to break free.")]
        [Range(0.3f, 3f)] public float stuckRecoverySec = 1.1f;
        [Tooltip("Consecutive stucks in the same spot before the tank abandons its objective.")]
        [Range(2, 10)] public int divertAfterConsecutiveStucks = 3;
        [Tooltip("Seconds spent heading for open ground after giving up on an unreachable objective.")]
        [Range(2f, 20f)] public float divertDurationSec = 6f;

        [Header("Gunnery")]
        [Tooltip("Muzzle velocity used for the ballistic lead solve. Stock tank shell is 600 m/s.")]
        public float muzzleSpeed = 600f;
        [Tooltip("Vertical offset of the notional muzzle above the gun transform.")]
        public float muzzleHeight = 1.6f;
        [Tooltip("Maximum range at which the tank will take a shot.")]
        [Range(30f, 900f)] public float engageRange = 380f;
        [Tooltip("Minimum seconds between shots, before this profile's jitter is applied.")]
        [Range(0.3f, 6f)] public float minFireIntervalSec = 1.5f;

        [Tooltip("Half-width of a tank, in metres, used to compute how large the target actually looks " +
                 "from here. The fire gate is derived from this rather than being a fixed angle.")]
        [Range(1f, 8f)] public float targetRadiusMeters = 3.5f;

        [Tooltip("How many target-widths of aim error are still considered 'on target'. " +
                 "1 = must be dead on, 2 = may be a target-width off.")]
        [Range(0.5f, 5f)] public float fireToleranceInTargetWidths = 1.6f;

        [Tooltip("Floor on the fire gate so a very distant target does not demand impossible precision.")]
        [Range(0.05f, 3f)] public float fireToleranceMinDeg = 0.35f;

        [Tooltip("Ceiling on the fire gate so a point-blank target does not license wild shots.")]
        [Range(1f, 12f)] public float fireToleranceMaxDeg = 4f;

        // --- identity --------------------------------------------------------------

        public string AgentId { get; private set; }
        public string TeamId { get; private set; }
        public int SquadIndex { get; private set; }
        public HumanProfile Profile { get; private set; }
        public AgentPerception Perception { get; private set; }
        public IntentAssignment Assignment => _assignment;

        public bool IsAlive => _pentity != null && _pentity.isAlive;
        public float Health => _pentity != null ? _pentity.health : 0f;
        public Vector3 Velocity => _velocity;
        public float HeadingDeg => transform.eulerAngles.y;

        // --- runtime state ----------------------------------------------------------

        private PlayerEntity _pentity;
        private mgCar _car;
        private mgGun _gun;
        private Player _player;
        private TeamBeliefStore _beliefs;
        private List<AgentTankDriver> _squad;
        private List<AgentTankDriver> _enemies;
        private System.Random _rng;

        private AgentMatchDirector _director;
        private IntentAssignment _assignment;

        // navigation
        private NavMeshPath _path;
        private int _corner;
        private float _nextPathSim;
        private Vector3 _goal;

        // locomotion / stuck
        private Vector3 _lastPos;
        private Vector3 _velocity;
        private float _stuckTimer;
        private float _recoveryUntil;
        private float _recoverySteerSign = 1f;

        private Vector3 _pathGoal = new Vector3(float.NaN, 0f, 0f);

        // gunnery
        private string _aimTargetId;
        private float _aimReadyAt;
        private Vector3 _aimDir = Vector3.forward;
        private Vector3 _aimAngVel;          // rad/s state of the physical aim line
        private float _nextFireAllowedAt;

        // combat feedback
        private float _healthLastWindow;
        private float _damageRecent;
        private float _nextDamageWindowAt;
        private float _steerSmoothed;
        private float _lastHealth;
        private bool _lastAlive;
        private bool _combatTrackingPrimed;
        private Rigidbody _rb;
        private int _consecutiveStucks;
        private Vector3 _lastStuckPos = new Vector3(9e9f, 0f, 0f);
        private Vector3 _divertGoal;
        private readonly Collider[] _overlap = new Collider[24];

        public bool Active { get; private set; }

        // instrumentation
        public float DistanceTravelled { get; private set; }
        public int StuckRecoveries { get; private set; }
        public float IdleSeconds { get; private set; }
        public int ShotsFired { get; private set; }
        public int ShotsSpoiled { get; private set; }
        public int Deaths { get; private set; }       // observed via the alive→dead edge
        public int Respawns { get; private set; }     // observed via the dead→alive edge
        public float DamageTaken { get; private set; }
        public int PathFailures { get; private set; }

        public void Activate()
        {
            Active = true;
            enabled = true;
            DistanceTravelled = 0f; StuckRecoveries = 0; IdleSeconds = 0f;
            ShotsFired = 0; ShotsSpoiled = 0; PathFailures = 0; Deaths = 0; Respawns = 0;
            _stuckLog = null; _consecutiveStucks = 0; Diversions = 0; DivertUntil = 0f;
            _lastStuckPos = new Vector3(9e9f, 0f, 0f); DamageTaken = 0f; _combatTrackingPrimed = false;
            _lastPos = transform.position; _velocity = Vector3.zero;
            _stuckTimer = 0f; _recoveryUntil = 0f; InvalidatePath();
        }

        public void Configure(AgentMatchDirector director, string agentId, string teamId, int squadIndex,
                              HumanProfile profile, TeamBeliefStore beliefs,
                              List<AgentTankDriver> squad, List<AgentTankDriver> enemies,
                              int seed, LayerMask occluderMask)
        {
            _director = director;
            AgentId = agentId;
            TeamId = teamId;
            SquadIndex = squadIndex;
            Profile = profile;
            _beliefs = beliefs;
            _squad = squad;
            _enemies = enemies;
            _rng = new System.Random(seed);

            _pentity = GetComponent<PlayerEntity>();
            _car = _pentity as mgCar;
            _gun = _pentity != null ? _pentity.gun : null;
            _player = _pentity != null ? _pentity.player : null;
            if (_pentity != null)
            {
                _pentity.isTrackingPlayer = false;   // kill the auto-turret
            }
            _rb = GetComponent<Rigidbody>();

            _path = new NavMeshPath();
            _lastPos = transform.position;
            _healthLastWindow = Health;
            _nextDamageWindowAt = Time.time + 3f;

            Perception = gameObject.GetComponent<AgentPerception>() ?? gameObject.AddComponent<AgentPerception>();
            Perception.Configure(this, beliefs, enemies, occluderMask, squadIndex);

            _assignment = new IntentAssignment
            {
                tankId = agentId, intent = AgentIntent.Push, targetRef = null,
                rationale = "boot default", appliedSimTime = Time.time, fromBroker = false,
            };

            _aimDir = transform.forward;
        }

        /// <summary>Called by the brain when a new assignment arrives. O(1) and allocation-free.</summary>
        public void ApplyAssignment(IntentAssignment a)
        {
            a.appliedSimTime = Time.time;
            _assignment = a;
        }

        // --- main loop ---------------------------------------------------------------

        private void Update()
        {
            if (_car == null || _pentity == null) return;
            if (!Active) return;

            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            TrackKinematics(dt);

            if (!IsAlive)
            {
                Command(0f, 0f);
                return;
            }

            _goal = ResolveGoal();
            DriveToward(_goal, dt);
            RunGunnery(dt);
        }

        private void TrackKinematics(float dt)
        {
            Vector3 pos = transform.position;
            Vector3 raw = (pos - _lastPos) / dt;
            _velocity = Vector3.Lerp(_velocity, raw, 1f - Mathf.Exp(-dt * 8f));
            DistanceTravelled += Vector3.Distance(pos, _lastPos);
            _lastPos = pos;
            TrackCombatEvents();
            if (Time.time >= _nextDamageWindowAt)
            {
                _damageRecent = Mathf.Max(0f, _healthLastWindow - Health);
                _healthLastWindow = Health;
                _nextDamageWindowAt = Time.time + 3f;
            }
        }

        private void TrackCombatEvents()
        {
            float health = Health;
            bool alive = IsAlive;
            if (!_combatTrackingPrimed)
            {
                _combatTrackingPrimed = true;
                _lastHealth = health;
                _lastAlive = alive;
                return;
            }
            if (health < _lastHealth - 0.01f && alive)
            {
                float amount = _lastHealth - health;
                DamageTaken += amount;
                MatchEvents.Hit(_director != null ? _director.AttributeDamage(AgentId, Time.time) : "unknown", AgentId, transform.position, amount, health);
            }
            if (_lastAlive && !alive)
            {
                Deaths++;
                MatchEvents.Kill(_director != null ? _director.AttributeDamage(AgentId, Time.time) : "unknown", AgentId, transform.position, "cannon");
            }
            else if (!_lastAlive && alive)
            {
                Respawns++;
                MatchEvents.Respawn(AgentId, TeamId, transform.position);
            }
            _lastHealth = health;
            _lastAlive = alive;
        }

        // --- intent → destination ----------------------------------------------------

        private Vector3 ResolveGoal()
        {
            Vector3 self = transform.position;
            float now = Time.time;

            if (now < DivertUntil)
            {
                return _divertGoal;
            }

            AgentIntent intent = _assignment.intent;

            if (intent == AgentIntent.Hold)
            {
                // Keep spacing, but an aggressive profile holds a little closer in.
                AgentBelief b;
                if ((Profile != null ? Profile.aggression : 0.5f) > 0.65f &&
                    _beliefs != null && _beliefs.TryGetBest(now, out b))
                {
                    return Vector3.Lerp(self, b.ExtrapolatedPos(now, 2.5f), 0.25f);
                }
                return self;
            }
            if (intent == AgentIntent.EscortCarrier)
            {
                AgentTankDriver mate = FindSquadMate(_assignment.targetRef) ?? FindFlagCarrierMate();
                if (mate == null)
                {
                    // Fall back to acting as a runner.
                    return EnemyFlagPos();
                }
                Vector3 p = mate.transform.position;
                AgentBelief b;
                if (_beliefs != null && _beliefs.TryGetBest(now, out b))
                {
                    return Vector3.Lerp(p, b.ExtrapolatedPos(now, 2.5f), 0.3f);
                }
                return p - mate.transform.forward * 8f;
            }
            if (intent == AgentIntent.InterceptCarrier)
            {
                AgentBelief b;
                if (_beliefs != null && TryBelief(_assignment.targetRef, out b))
                {
                    return b.ExtrapolatedPos(now, 4f);   // intercepting *ahead* of the carrier
                }
                return OwnFlagPos();
            }
            if (intent == AgentIntent.Flank)
            {
                Vector3 dest = EnemyFlagPos();
                Vector3 raw = _director != null ? _director.ResolveLandmark(_assignment.targetRef, dest) : dest;

                // A flank that resolves to the objective itself is meaningless --
                // the squad would just drive straight at it. Build a bypass instead,
                // offsetting to opposite sides per squad.
                if ((raw - dest).sqrMagnitude < 100f)
                {
                    Vector3 toGoal = dest - self;
                    toGoal.y = 0f;
                    Vector3 side = Vector3.Cross(Vector3.up, toGoal.normalized);
                    float sgn = (SquadIndex % 2 == 0) ? 1f : -1f;
                    raw = self + toGoal * 0.55f + side * sgn * 55f;
                }
                return raw;
            }
            if (intent == AgentIntent.Regroup)
            {
                return SquadCentroid();
            }
            if (intent == AgentIntent.RetreatRepair)
            {
                return OwnBasePos();
            }
            if (intent == AgentIntent.SuppressLastKnown)
            {
                AgentBelief b;
                if (_beliefs != null && TryBelief(_assignment.targetRef, out b))
                {
                    return b.lastSeenPos;
                }
                if (_beliefs != null && _beliefs.TryGetBest(now, out b))
                {
                    return b.lastSeenPos;
                }
                return EnemyFlagPos();
            }

            // Push (default).
            return EnemyFlagPos();
        }

        private bool TryBelief(string id, out AgentBelief b)
        {
            if (_beliefs != null && _beliefs.TryGet(id, out b)) return true;
            b = default;
            return false;
        }

        private AgentTankDriver FindSquadMate(string id)
        {
            if (_squad == null || string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < _squad.Count; i++)
            {
                if (_squad[i] != null && _squad[i] != this && _squad[i].AgentId == id) return _squad[i];
            }
            return null;
        }

        private AgentTankDriver FindFlagCarrierMate()
        {
            if (_squad == null || FlagManager.s == null) return null;
            Flag enemyFlag = IsBlue ? FlagManager.s.flagRed : FlagManager.s.flagBlue;
            if (enemyFlag == null || enemyFlag.ownerPentity == null) return null;
            for (int i = 0; i < _squad.Count; i++)
            {
                if (_squad[i] != null && _squad[i]._pentity == enemyFlag.ownerPentity) return _squad[i];
            }
            return null;
        }

        private Vector3 SquadCentroid()
        {
            if (_squad == null || _squad.Count == 0) return transform.position;
            Vector3 sum = Vector3.zero;
            int n = 0;
            for (int i = 0; i < _squad.Count; i++)
            {
                if (_squad[i] == null || !_squad[i].IsAlive) continue;
                sum += _squad[i].transform.position;
                n++;
            }
            return n > 0 ? sum / n : transform.position;
        }

        private bool IsBlue => _player != null && _player.teamNameEnum == TeamName.Blue;

        private Vector3 EnemyFlagPos()
        {
            if (FlagManager.s != null)
            {
                Flag enemyFlag = IsBlue ? FlagManager.s.flagRed : FlagManager.s.flagBlue;
                if (enemyFlag != null && enemyFlag.tf != null)
                {
                    return enemyFlag.tf.position;
                }
            }
            Base enemyBase = IsBlue ? Base.red : Base.blue;
            if (enemyBase != null && enemyBase.tf != null)
            {
                return enemyBase.pos;
            }
            return transform.position + transform.forward * 40f;
        }

        private Vector3 OwnFlagPos()
        {
            if (FlagManager.s != null)
            {
                Flag own = IsBlue ? FlagManager.s.flagBlue : FlagManager.s.flagRed;
                if (own != null && own.tf != null) return own.tf.position;
            }
            return OwnBasePos();
        }

        private Vector3 OwnBasePos()
        {
            Base own = IsBlue ? Base.blue : Base.red;
            if (own != null && own.tf != null) return own.pos;
            return transform.position;
        }

        // --- driving -------------------------------------------------------------------

        private void DriveToward(Vector3 goal, float dt)
        {
            Vector3 self = transform.position;

            // Stuck-recovery takes priority over everything.
            if (Time.time < _recoveryUntil)
            {
                Command(-0.9f, _recoverySteerSign);   // reverse while turning off the blockage
                return;
            }

            bool wantsToMove = (goal - self).sqrMagnitude > goalReachedDist * goalReachedDist;
            if (wantsToMove && _velocity.magnitude < stuckSpeedThreshold)
            {
                _stuckTimer += dt;
                IdleSeconds += dt;
                if (_stuckTimer >= stuckTriggerSec)
                {
                    // Record the cause BEFORE recovery overwrites the motor
                    // state. The ADS stuck metric tells us *that* an agent
                    // stopped; this tells us *why*, in-engine.
                    ClassifyStuck(goal);

                    // Back-to-back stucks in the same place means reversing is
                    // not working: back out longer instead of repeating it.
                    if ((transform.position - _lastStuckPos).sqrMagnitude < 100f)
                    {
                        _consecutiveStucks++;
                    }
                    else
                    {
                        _consecutiveStucks = 1;
                    }
                    _lastStuckPos = transform.position;

                    _recoverySteerSign = _rng.NextDouble() < 0.5 ? -1f : 1f;

                    // Escalating backoff: longer reverse each time we are stuck
                    // in the same spot, up to four times the base.
                    float escalation = Mathf.Min(_consecutiveStucks, 4);
                    _recoveryUntil = Time.time + stuckRecoverySec * escalation;
                    _stuckTimer = 0f;
                    StuckRecoveries++;
                    InvalidatePath();

                    // Only divert after several failed attempts at the same spot.
                    if (_consecutiveStucks >= divertAfterConsecutiveStucks)
                    {
                        _divertGoal = PickDivertGoal();
                        DivertUntil = Time.time + divertDurationSec;
                        Diversions++;
                        _consecutiveStucks = 0;
                    }
                    return;
                }
            }
            else
            {
                _stuckTimer = 0f;
            }

            if (!wantsToMove)
            {
                Command(0f, 0f);
                return;
            }

            Vector3 waypoint = NextWaypoint(goal);

            // Profile route noise: an amateur takes a slightly wider line, imprecisely.
            if (Profile != null && Profile.routeNoiseMeters > 0.01f)
            {
                Vector3 toWaypoint = waypoint - self;
                toWaypoint.y = 0f;
                Vector3 side = Vector3.Cross(Vector3.up, toWaypoint.normalized);
                float lateral = HumanProfile.NextFloat(_rng, -1f, 1f) * Profile.routeNoiseMeters;
                waypoint += side * lateral;
            }

            Vector3 local = transform.InverseTransformDirection(waypoint - self);
            float bearing = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;   // + = goal to the right
            float bearingAbs = Mathf.Abs(bearing);

            float steer = Mathf.Clamp(bearing / fullLockBearingDeg, -1f, 1f);
            float throttle;
            if (bearingAbs > pivotBearingDeg)
            {
                throttle = 0.25f;                      // a small forward component breaks the pivot deadlock
                steer = Mathf.Sign(bearing);
            }
            else
            {
                throttle = Mathf.Lerp(1f, 0.45f, bearingAbs / pivotBearingDeg);
            }

            if (Profile != null)
            {
                throttle += HumanProfile.NextFloat(_rng, -Profile.throttleJitter, Profile.throttleJitter);
                steer += HumanProfile.NextFloat(_rng, -Profile.steerJitter, Profile.steerJitter);
                throttle = Profile.QuantizeThrottle(throttle);

                // Operator smoothing: shapes *how fast* the steer input arrives,
                // limited by the profile's smoothing time constant. The smoothing
                // is frame-rate independent (exp decay against dt).
                float alpha = Profile.steerSmoothing > 0.001f
                    ? 1f - Mathf.Exp(-dt / Profile.steerSmoothing)
                    : 1f;
                _steerSmoothed = Mathf.Lerp(_steerSmoothed, steer, alpha);
                steer = _steerSmoothed;
            }

            Command(Mathf.Clamp(throttle, -1f, 1f), Mathf.Clamp(steer, -1f, 1f));
        }

        private void Command(float throttle, float steer)
        {
            CommandedThrottle = throttle;
            CommandedSteer = steer;
            _car.throttle = throttle;
            _car.steer = steer;
        }

        public float CommandedThrottle { get; private set; }
        public float CommandedSteer { get; private set; }

        // --- in-engine diagnostics ---------------------------------------------------
        //
        // These expose stock vehicle and player state read-only.

        /// <summary>The player's freeze mode, or -1 when there is no player.</summary>
        public int FreezeMode => _player != null ? _player.cFreezeMode : -1;

        public bool IsKinematic => _rb != null && _rb.isKinematic;
        public float RigidbodySpeed => _rb != null ? _rb.linearVelocity.magnitude : -1f;
        public float AimErrorDeg { get; private set; }
        public string AimTargetId => _aimTargetId;

        /// <summary>True while we are reversing out of a stuck spot.</summary>
        public bool InRecovery => Time.time < _recoveryUntil;

        // --- operator data: why the tank stalled --------------------------------------

        [Serializable]
        public struct StuckEvent
        {
            public float t;
            public string intent;
            public bool inContact;
            public float throttle, steer, bearingDeg;
            public float goalDist;
            public string pathStatus;     // NavMeshPathStatus name, or "null"
            public int pathCorners;
            public string blocker;        // nearest collider name, or "none"
            public string blockerKind;    // "tank", "scenery", or "open"
            public float blockerDist;
            public float slopeDeg;        // chassis lean: the "off the NavMesh" vs "wedged" tell
            public float posX, posY, posZ;
        }

        private List<StuckEvent> _stuckLog;
        private List<AgentBelief> _scratch;
        public int Diversions { get; private set; }
        public float DivertUntil { get; private set; }

        public IReadOnlyList<StuckEvent> StuckLog => (IReadOnlyList<StuckEvent>)_stuckLog ?? Array.Empty<StuckEvent>();

        /// <summary>
        /// Record *why* the tank stopped. The ADS stuck metric only says
        /// that an agent stalled for five seconds; without this, "it got
        /// stuck" is an unreadable result. Bounded so a pathological match
        /// cannot grow it without limit.
        /// </summary>
        private void ClassifyStuck(Vector3 goal)
        {
            if (_stuckLog == null) _stuckLog = new List<StuckEvent>();
            if (_stuckLog.Count >= 64) return;

            Vector3 self = transform.position;
            string blocker = "none";
            string kind = "open";
            float blockerDist = -1f;

            // Nearest obstruction of any kind, skipping our own colliders and
            // the Ignore Raycast layer.
            int n = Physics.OverlapSphereNonAlloc(self + Vector3.up * 1.2f, 6f, _overlap,
                                                  ~(1 << 2), QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Transform selfRoot = transform.root;
            for (int i = 0; i < n; i++)
            {
                Collider c = _overlap[i];
                if (c == null) continue;
                Transform r = c.transform.root;
                if (r == selfRoot) continue;
                Vector3 cp = c.ClosestPoint(self);
                float d = (cp - self).sqrMagnitude;
                if (d >= best) continue;
                best = d;
                blocker = c.name;
                blockerDist = Mathf.Sqrt(d);
                kind = r.GetComponent<AgentTankDriver>() != null ? "tank" : "scenery";
            }

            Vector3 local = transform.InverseTransformDirection(goal - self);
            float bearing = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;

            _stuckLog.Add(new StuckEvent
            {
                t = Time.time,
                intent = AgentIntents.ToWire(_assignment.intent),
                inContact = !string.IsNullOrEmpty(_aimTargetId),
                throttle = CommandedThrottle,
                steer = CommandedSteer,
                bearingDeg = bearing,
                goalDist = Vector3.Distance(self, goal),
                pathStatus = _path == null ? "null" : _path.status.ToString(),
                pathCorners = _path == null || _path.corners == null ? 0 : _path.corners.Length,
                blocker = blocker,
                blockerKind = kind,
                blockerDist = blockerDist,
                slopeDeg = Vector3.Angle(transform.up, Vector3.up),
                posX = self.x, posY = self.y, posZ = self.z,
            });
        }

        /// <summary>Give up on an objective that keeps stalling us and head somewhere open.</summary>
        private Vector3 PickDivertGoal()
        {
            Vector3 self = transform.position;
            // Head away from the direction we were pushing.
            Vector3 away = -transform.forward;
            for (int i = 0; i < 8; i++)
            {
                float yaw = HumanProfile.NextFloat(_rng, -90f, 90f);
                float dist = HumanProfile.NextFloat(_rng, 40f, 120f);
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * away;
                if (NavMesh.SamplePosition(self + dir * dist, out NavMeshHit hit, 25f, NavMesh.AllAreas))
                {
                    return hit.position;
                }
            }
            return self + away * 40f;
        }

        /// <summary>Drop the cached path so the next waypoint query re-solves.</summary>
        private void InvalidatePath()
        {
            // A NaN pathGoal makes NextWaypoint's reuse test fail, so the very next
            // frame re-solves instead of reusing a corridor that just proved dead.
            _pathGoal = new Vector3(float.NaN, 0f, 0f);
            _nextPathSim = 0f;
        }

        private Vector3 NextWaypoint(Vector3 goal)
        {
            Vector3 self = transform.position;

            // Recompute only when stale, when the goal moved, or at the refresh interval.
            if (float.IsNaN(_pathGoal.x) || (goal - _pathGoal).sqrMagnitude > 36f || Time.time >= _nextPathSim)
            {
                _nextPathSim = Time.time + pathRefreshSec;
                _pathGoal = goal;
                _corner = 1;

                Vector3 start = self;
                if (NavMesh.SamplePosition(self, out NavMeshHit fromHit, 12f, NavMesh.AllAreas))
                {
                    start = fromHit.position;
                }
                Vector3 end = goal;
                if (NavMesh.SamplePosition(goal, out NavMeshHit toHit, 40f, NavMesh.AllAreas))
                {
                    end = toHit.position;
                }

                bool ok = NavMesh.CalculatePath(start, end, NavMesh.AllAreas, _path);
                if (!ok || _path.status == NavMeshPathStatus.PathInvalid || _path.corners.Length < 2)
                {
                    PathFailures++;
                    return goal;   // fall back to a straight line
                }
                GoalReachable = _path.status == NavMeshPathStatus.PathComplete;
            }

            Vector3[] corners = _path.corners;
            if (corners == null || corners.Length < 2)
            {
                return goal;
            }

            // Advance past corners already reached.
            while (_corner < corners.Length - 1)
            {
                if ((corners[_corner] - self).sqrMagnitude < cornerReachedDist * cornerReachedDist)
                {
                    _corner++;
                    continue;
                }
                break;
            }
            _corner = Mathf.Clamp(_corner, 1, corners.Length - 1);
            return corners[_corner];
        }

        /// <summary>
        /// Whether the last successful path solve reached the goal completely. False means
        /// NavMesh only found a partial path.
        /// </summary>
        public bool GoalReachable { get; private set; } = true;

        // --- gunnery -------------------------------------------------------------------

        private void RunGunnery(float dt)
        {
            if (_gun == null || Profile == null) return;

            Vector3 firePos = _gun.transform.position + Vector3.up * muzzleHeight;
            float now = Time.time;

            if (!SelectTarget(now, firePos, out AgentBelief target))
            {
                // Hold a neutral aim downrange rather than leaving the barrel frozen
                // on a target that evaporated.
                SlewAim(transform.forward, dt);
                _gun.aimPos = firePos + _aimDir * 60f;
                _aimTargetId = null;
                return;
            }

            if (target.enemyId != _aimTargetId)
            {
                float latency = Profile.SampleReactionLatency(_rng);
                if (!string.IsNullOrEmpty(_aimTargetId))
                {
                    latency += Profile.targetSwitchPenaltySec;
                }
                _aimReadyAt = now + latency;
                _aimTargetId = target.enemyId;
            }

            // Firing at the *estimated* position, never the truth component.
            Vector3 estPos = target.currentlyVisible
                ? target.lastSeenPos
                : target.ExtrapolatedPos(now, 2.5f);

            Vector3 estVel = target.lastSeenVel;

            Vector3 toTarget = estPos - firePos;
            float range = Mathf.Max(1f, toTarget.magnitude);

            // Crossing angle degrades the lead estimate: a target running broadside is
            // estimated worse than one closing head-on, in proportion to profile skill.
            Vector3 crossVel = Vector3.ProjectOnPlane(estVel, toTarget / range);
            float crossingFraction = crossVel.magnitude / range;
            float leadError = Profile.leadErrorFraction *
                              (1f + Profile.leadErrorAngularScale * crossingFraction);

            Vector3 estVelPerceived = estVel * (1f + HumanProfile.NextFloat(_rng, -leadError, leadError));

            var query = new BallisticQuery
            {
                firePos = firePos,
                muzzleSpeed = muzzleSpeed,
                gravity = Physics.gravity,
                targetPos = estPos,
                targetVel = estVelPerceived,
                targetAccel = Vector3.zero,
                maxElevationDeg = 45f,
                projectileLife = 8f,
                linearDrag = 0f,
                preferLowArc = true,
            };

            BallisticAimResult result = BallisticSolver.Solve(ref query);

            Vector3 desiredDir;
            if (result.canHit)
            {
                toTarget = result.aimPoint - firePos;
                desiredDir = toTarget.normalized;
            }
            else
            {
                toTarget = estPos - firePos;
                desiredDir = toTarget.normalized;   // best effort straight at the estimated position
            }

            SlewAim(desiredDir, dt);

            // Commit aim in world space; the stock auto-turret was disabled in Configure.
            _gun.aimPos = firePos + _aimDir * range;

            // ---- fire gate ---------------------------------------------------------

            if (now < _aimReadyAt) return;
            if (now < _nextFireAllowedAt) return;
            // Cannot reach it and cannot see it -> do not waste the barrel's rate of fire.
            if (!result.canHit && !target.currentlyVisible) return;

            // Suppressive fire at a remembered (non-visible) position is a later-skill
            // behaviour; novice tanks generally do not shoot at ghosts.
            bool suppressive = !target.currentlyVisible;
            if (suppressive && _rng.NextDouble() > Profile.suppressiveFireChance) return;

            // Angle subtended by one target body at this range, scaled into a number of
            // *target-widths* of acceptable error. Near targets -> looser gate;
            // far targets -> tighter gate, within the configured floor and ceiling.
            float halfAngle = Mathf.Atan2(targetRadiusMeters, Mathf.Max(1f, range)) * Mathf.Rad2Deg;
            float maxErrorDeg = Mathf.Clamp(halfAngle * fireToleranceInTargetWidths,
                                            fireToleranceMinDeg, fireToleranceMaxDeg);

            AimErrorDeg = Vector3.Angle(_aimDir, desiredDir);
            if (AimErrorDeg > maxErrorDeg) return;

            Fire(firePos, target, suppressive);
        }

        /// <summary>Pick the belief to engage: live contact first, then confidence, then proximity.</summary>
        private bool SelectTarget(float now, Vector3 firePos, out AgentBelief best)
        {
            best = default;
            if (_beliefs == null) return false;

            float bestScore = float.NegativeInfinity;
            bool found = false;

            if (_scratch == null) _scratch = new List<AgentBelief>();
            _beliefs.CopyTo(_scratch);
            float maxRangeSq = engageRange * engageRange;
            float aggression = Profile != null ? Profile.aggression : 0.5f;

            for (int i = 0; i < _scratch.Count; i++)
            {
                AgentBelief b = _scratch[i];
                Vector3 p = b.currentlyVisible ? b.lastSeenPos : b.ExtrapolatedPos(now, 2.5f);
                float sq = (p - firePos).sqrMagnitude;
                if (sq > maxRangeSq) continue;

                float score = (b.currentlyVisible ? 100f : 20f * aggression)
                            + b.Confidence(now, 6f) * 30f
                            - Mathf.Sqrt(sq) * 0.1f;

                if (score > bestScore)
                {
                    bestScore = score;
                    best = b;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Slew the aim line toward the desired direction.
        ///
        /// The turret motion is a damped spring whose overshoot and settle time come
        /// from the profile, with the profile's turn rate as a hard cap. The spring
        /// drives an angular *velocity* (not a position), so the line both
        /// accelerates and decelerates smoothly, and any residual velocity is the
        /// over-travel that gives a real miss zone.
        /// </summary>
        private void SlewAim(Vector3 desiredDir, float dt)
        {
            if (desiredDir.sqrMagnitude < 1e-6f)
            {
                return;
            }
            desiredDir.Normalize();

            float overshoot = Profile != null ? Profile.aimOvershoot : 0.15f;
            float settleTime = Profile != null ? Mathf.Max(0.05f, Profile.aimSettleTimeSec) : 0.4f;
            float maxRateDeg = Profile != null ? Profile.aimTurnRateDegPerSec : 120f;

            // Natural frequency of the spring. ~6/T puts ~99% of the response inside
            // the nominal settle time.
            float omega = 6f / settleTime;
            // Low overshoot pushes toward critically damped (zeta -> 1).
            float zeta = Mathf.Lerp(1f, 0.45f, Mathf.Clamp01(overshoot / 0.6f));

            // Error expressed as the axis-angle rotation still required.
            Vector3 errorAxisAngle = Vector3.Cross(_aimDir, desiredDir);

            // Spring on angular velocity: accel = omega^2 * error, then exponential damping.
            // Velocity is updated first, then the orientation uses it.
            _aimAngVel += errorAxisAngle * (omega * omega) * dt;
            _aimAngVel *= Mathf.Exp(-2f * zeta * omega * dt);

            // Hard physical cap: a turret cannot out-turn its own drive motors no
            // matter what the spring asks for, so clamp the magnitude.
            float aimRateCapRadSec = maxRateDeg * Mathf.Deg2Rad;
            float speed = _aimAngVel.magnitude;
            if (speed > aimRateCapRadSec)
            {
                _aimAngVel *= aimRateCapRadSec / speed;
            }

            // Integrate orientation.
            float stepDeg = _aimAngVel.magnitude * Mathf.Rad2Deg * dt;
            if (stepDeg > 1e-4f)
            {
                _aimDir = (Quaternion.AngleAxis(stepDeg, _aimAngVel.normalized) * _aimDir).normalized;
            }
        }

        private void Fire(Vector3 firePos, AgentBelief target, bool suppressive)
        {
            float missRate = Profile.ComputeMissRate(_velocity.magnitude, _damageRecent);

            // A spoiled shot perturbs the aim point off the current aim line.
            bool spoiled = _rng.NextDouble() < missRate;
            if (spoiled)
            {
                float missYaw = HumanProfile.NextFloat(_rng, -Profile.missSpreadDeg, Profile.missSpreadDeg);
                float missPitch = HumanProfile.NextFloat(_rng, -Profile.missSpreadDeg, Profile.missSpreadDeg);
                Vector3 spoiledDir = Quaternion.Euler(missPitch, missYaw, 0f) * _aimDir;
                _gun.aimPos = firePos + spoiledDir * Mathf.Max(20f, (target.lastSeenPos - firePos).magnitude);
                ShotsSpoiled++;
            }

            _gun.Shoot();
            ShotsFired++;

            float jitter = 1f + HumanProfile.NextFloat(_rng, 0f, Profile.fireIntervalJitterFraction);
            _nextFireAllowedAt = Time.time + minFireIntervalSec * jitter;

            MatchEvents.ShotFired(AgentId, TeamId, firePos, _gun.aimPos, target.enemyId, suppressive);
            if (_director != null) _director.RecordShot(AgentId, target.enemyId, Time.time);
        }

        // --- snapshot -------------------------------------------------------------------

        public string ToJsonObject()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            Vector3 p = transform.position;
            return "{\"id\":\"" + AgentId + "\"" +
                   ",\"pos\":{\"x\":" + p.x.ToString("0.##", inv) +
                   ",\"y\":" + p.y.ToString("0.##", inv) +
                   ",\"z\":" + p.z.ToString("0.##", inv) + "}" +
                   ",\"heading\":" + HeadingDeg.ToString("0.#", inv) +
                   ",\"health\":" + Mathf.RoundToInt(Health).ToString(inv) +
                   ",\"ammo\":99" +
                   ",\"alive\":" + (IsAlive ? "true" : "false") +
                   ",\"role\":\"" + (Profile != null ? Profile.profileName : "unknown") + "\"}";
        }
    }
}
