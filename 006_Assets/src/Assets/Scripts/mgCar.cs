using System;
using UnityEngine;
using Zalritor.UI.Modal;

namespace Zalritor
{
    /// <summary>
    /// A drivable entity (tank, car, jet) and its drive state: throttle, steer, turbo, what mgNetPlayer
    /// streams and OffroadCarController applies. When the vehicle carries mgTank (the tank's own drive
    /// model, keyboard and physics), that state is mgTank's: these members read and write its fields, so
    /// the two names are one thing. Without mgTank the car keeps the state itself and reads the client's
    /// input here.
    /// </summary>
    public class mgCar : PlayerEntity
    {
        [Serializable]
        public class JetParams
        {
            public AircraftCarrier aircraftCarrier;
            public bool cockpitEnabled;
            [NonSerialized] public bool isOnRunway;
        }

        [Header("Vehicle")]
        public JetParams jetParams = new JetParams();
        public Transform cockpit;
        public float steerCoef = 1;
        public float airSteerFrict = 0.5f;
        public float airTurboCoef = 1;
        public float jumpInitForce = 8;
        public bool rollStuntEnabled;
        [NonSerialized] public int prevWheelsOnGround;
        [NonSerialized] public float prevSteerDir;

        // the car's own drive state, used when no mgTank drives it
        [SerializeField] float _airFrict = .99f, _groundFrict = .97f, _waterFrict = .93f, _jumpForce = 1;
        [SerializeField] int _maxJumpFrames = 10;
        [SerializeField] bool _canSteerInAir, _isTank, _hasFloatTires = true, _isRaceBot;
        float _throttle, _steer, _engineThrottle, _turboJuice = 100, _curSpeed, _recordSpeed, _underwaterDepth;
        bool _turboActive, _muTurboActive, _isInLake, botTurboDesired, botJumpDesired;
        int _wheelsOnGround;
        Vector3 _relativeVelocity;

        mgTank _tank;
        bool tankLooked;
        mgTank tank
        {
            get
            {
                // The lookup runs once. A missing mgTank is cached as null too, so an mgTank added
                // later is never seen.
                if (!tankLooked) { _tank = GetComponent<mgTank>(); tankLooked = true; }
                return _tank;
            }
        }

        #region drive state (mgTank's when it has one)

        /// <summary>
        /// Each drive member forwards to mgTank when there is one. The car's own fields then stay
        /// untouched.
        /// </summary>
        public float throttle { get => tank ? tank.throttle : _throttle; set { if (tank) tank.throttle = value; else _throttle = value; } }
        /// <summary>-1 (left) .. 1 (right).</summary>
        public float steer { get => tank ? tank.steer : _steer; set { value = Mathf.Clamp(value, -1, 1); if (tank) tank.steer = value; else _steer = value; } }
        public float engineThrottle { get => tank ? tank.engineThrottle : _engineThrottle; set { if (tank) tank.engineThrottle = value; else _engineThrottle = value; } }
        public bool turboActive { get => tank ? tank.turboActive : _turboActive; set { if (tank) tank.turboActive = value; else _turboActive = value; } }
        /// <summary>The turbo state a remote car's owner streamed.</summary>
        public bool muTurboActive { get => tank ? tank.muTurboActive : _muTurboActive; set { if (tank) tank.muTurboActive = value; else _muTurboActive = value; } }
        public float turboJuice { get => tank ? tank.turboJuice : _turboJuice; set { if (tank) tank.turboJuice = value; else _turboJuice = value; } }
        public int wheelsOnGround { get => tank ? tank.wheelsOnGround : _wheelsOnGround; set { if (tank) tank.wheelsOnGround = value; else _wheelsOnGround = value; } }
        public Vector3 relativeVelocity => tank ? tank.relativeVelocity : _relativeVelocity;
        public float curSpeed => tank ? tank.curSpeed : _curSpeed;
        public float recordSpeed => tank ? tank.recordSpeed : _recordSpeed;
        public bool isRaceBot { get => tank ? tank.isRaceBot : _isRaceBot; set { if (tank) tank.isRaceBot = value; else _isRaceBot = value; } }
        public float airFrict => tank ? tank.airFrict : _airFrict;
        public float groundFrict => tank ? tank.groundFrict : _groundFrict;
        public float waterFrict => tank ? tank.waterFrict : _waterFrict;
        public bool canSteerInAir => tank ? tank.canSteerInAir : _canSteerInAir;
        public bool isTank => tank ? tank.isTank : _isTank;
        public bool hasFloatTires => tank ? tank.hasFloatTires : _hasFloatTires;
        public float jumpForce => tank ? tank.jumpForce : _jumpForce;
        public int maxJumpFrames => tank ? tank.maxJumpFrames : _maxJumpFrames;
        public bool isInLake { get => tank ? tank.isInLake : _isInLake; set { if (tank) tank.isInLake = value; else _isInLake = value; } }
        public float underwaterDepth { get => tank ? tank.underwaterDepth : _underwaterDepth; set { if (tank) tank.underwaterDepth = value; else _underwaterDepth = value; } }

        public void botRequestJump()
        {
            // Without mgTank, a request is dropped while the player is frozen or absent. The
            // mgTank path passes it on regardless.
            if (tank) tank.botRequestJump();
            else if (player != null && player.cFreezeMode == 0) botJumpDesired = true;
        }

        public void botSetTurboDesired(bool on)
        {
            if (tank) tank.botSetTurboDesired(on);
            else botTurboDesired = on;
        }

        #endregion

        /// <summary>Race rank, kept on the car's player (NetCar writes it there).</summary>
        public int rankWon { get => player != null ? player.rankWon : 0; set { if (player != null) player.rankWon = value; } }
        public double rankWonElapsedTime { get => player != null ? player.rankWonElapsedTime : 0; set { if (player != null) player.rankWonElapsedTime = value; } }

        /// <summary>Distance down to whatever is under the car (1000 when nothing is).</summary>
        public float heightFromGround
        {
            get
            {
                float nearest = 1000;
                // RaycastAll returns hits in no set order, so the loop keeps the nearest. Hits on
                // the car's own hierarchy (same root) and triggers don't count.
                foreach (RaycastHit hit in Physics.RaycastAll(new Ray(tf.position, Vector3.down), 1000, ~0, QueryTriggerInteraction.Ignore))
                    if (hit.collider.transform.root != tf.root && hit.distance < nearest) nearest = hit.distance;
                return nearest;
            }
        }

        public override void init()
        {
            base.init();
            if (pentityType == PentityType.Jet && jetParams.aircraftCarrier == null)
                jetParams.aircraftCarrier = FindObjectOfType<AircraftCarrier>();
        }

        /// <summary>The player drives this car.</summary>
        public override void insertPlayer(Player _player, bool isOverridem = false)
        {
            // Passing true keeps the base from firing the event. It fires here instead, after
            // drivingCar and isInCar are set, so listeners already see them.
            base.insertPlayer(_player, true);
            _player.drivingCar = this;
            _player.isInCar = true;
            if (!isOverridem) OnPlayerInserted.Invoke();
        }

        /// <summary>The driver leaves (its soldier gets out beside the car) and the empty car's gun goes
        /// quiet; exploding: the car blows up.</summary>
        public void ejectPlayer(bool exploding)
        {
            // The soldier gets out only while the player still drives this car, so a player
            // already in another vehicle is left alone.
            if (player != null && player.soldier != null && player.drivingCar == this) player.soldier.toggleIsDriving(false, this);
            hasPlayer = false;
            isPickUp = true;   // free for the next driver
            if (gun) gun.isEnabled = false;
            // The health > 0 check keeps a dead car from being hit again. Subtracting all health
            // brings it exactly to zero.
            if (exploding && health > 0) addHealth(-health, InjuryCause.CarExplosion);
        }

        /// <summary>Back to life at the best spawn point near where the car blew up (the owner moves it: the client
        /// its own car, the master its bots; the others see it where the owner's stream puts it).</summary>
        protected override void revive()
        {
            base.revive();
            // Only the owner moves the car. Everyone else gets its position from the stream.
            if (!isAlive || !hasPlayer || !(player.isClient || player.isBot)) return;
            gotoBestSpawnPoint(deathPos);
            if (player.isClient && carCam) carCam.moveCamToCar();
        }

        /// <summary>Soccar: after a goal the car is whole again and back on its team's kick-off spot.</summary>
        public void beginNextSoccarRound()
        {
            beginNextRound();
            // The spawn search starts from where the car stands now, after beginNextRound has
            // reset it.
            gotoBestSpawnPoint(tf.position);
        }

        /// <summary>Race: back onto the track at the path point the car last passed.</summary>
        public void resetToTrack()
        {
            if (g.paths == null || g.paths.points == null || g.paths.points.Count == 0) return;
            // The clamp keeps an out-of-range path number on the first or last point.
            Point point = g.paths.points[Mathf.Clamp(curPathNum, 0, g.paths.points.Count - 1)];
            // The car starts 2 units above the point so it does not begin inside the track.
            tf.position = point.position + Vector3.up * 2;
            tf.rotation = point.rotation;
            // Leftover momentum is cleared so the car does not fly off the reset point.
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }

        protected override void Update()
        {
            base.Update();
            // mgTank reads its own input, and a car without a driver reads none.
            if (tank || !hasPlayer) return;
            bool turboDesired = false;
            if (player.cFreezeMode > 0)
            {
                _throttle = _steer = 0;
            }
            else if (player.isClient)
            {
                // Any held key counts as activity, even while gameplay input is blocked.
                if (Input.anyKey) player.timeOfLastActivity = Time.time;
                bool blocked = GameplayInputGate.IsBlockedForCurrentGame;
                _throttle = blocked ? 0 : Input.GetAxisRaw("Vertical");
                float sensitivity = InputManager.s != null ? InputManager.s.keyboardSteerSensitivity : 1;
                // The property clamps the steer: sensitivity 2 at full axis gives 2, stored as 1.
                steer = blocked ? 0 : Input.GetAxisRaw("Horizontal") * sensitivity;
                // Steering is inverted only while reversing, and after the clamp.
                if (_throttle < 0 && GameData.s.settings.invertBackwardsSteering) _steer = -_steer;
                turboDesired = !blocked && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                // The jump is latched here, because GetKeyDown works per frame. The next
                // FixedUpdate consumes it.
                if (!blocked && Input.GetKeyDown(KeyCode.Space)) botJumpDesired = true;
            }
            else if (player.isBot)
            {
                turboDesired = botTurboDesired;
            }
            else
            {
                // A remote car mirrors the turbo its owner streamed.
                turboDesired = _muTurboActive;
            }

            // turbo: needs 20% juice to start, burns while on, recharges while off
            if (turboDesired && isAlive && (_turboActive ? _turboJuice > 0 : _turboJuice > 20))
            {
                _turboActive = true;
                _turboJuice = Mathf.Max(0, _turboJuice - Time.deltaTime * turboJuiceBurnRate);
            }
            else
            {
                _turboActive = false;
                if (_turboJuice < 100) _turboJuice = Mathf.Min(100, _turboJuice + Time.deltaTime * turboJuiceRechargeRate);
            }
            // An active turbo forces full throttle.
            if (_turboActive) _throttle = 1;
        }

        protected override void FixedUpdate()
        {
            // Taken before base.FixedUpdate, so it holds the count from before this step's base
            // work.
            prevWheelsOnGround = wheelsOnGround;
            base.FixedUpdate();
            if (pentityType == PentityType.Jet) jetParams.isOnRunway = wheelsOnGround > 0;
            if (tank || rb == null) return;
            // Speeds are measured even when the car is frozen or dead. recordSpeed only ever
            // rises.
            _relativeVelocity = tf.InverseTransformDirection(rb.linearVelocity);
            // Horizontal speed only; local vertical motion is ignored.
            _curSpeed = new Vector3(_relativeVelocity.x, 0, _relativeVelocity.z).magnitude;
            if (_curSpeed > _recordSpeed) _recordSpeed = _curSpeed;
            if (!hasPlayer || player.cFreezeMode > 0 || !isAlive)
            {
                botJumpDesired = false;
                return;
            }
            _engineThrottle += _throttle * throttleCoef;
            if (_turboActive) _engineThrottle += _throttle * turboThrottleCoef;
            // With throttle held at 1 and no turbo, this settles near 0.97 × throttleCoef / 0.03 ≈
            // 32.3 × throttleCoef.
            _engineThrottle *= 0.97f;
            // The impulse is scaled by mass, so the speed gain is the same for any car: 1 × 8 = 8
            // units/s upward by default.
            if (botJumpDesired && _wheelsOnGround > 0) rb.AddForce(tf.up * _jumpForce * jumpInitForce * rb.mass, ForceMode.Impulse);
            // Cleared every step, so a press while airborne is lost rather than saved for landing.
            botJumpDesired = false;
        }
    }

    /// <summary>Where jets start: init puts a jet on the carrier's launch point.</summary>
    public class AircraftCarrier : MonoBehaviour
    {
        public Transform launchPoint;

        public void init(mgCar jet)
        {
            // Without a launch point, the carrier's own transform is used.
            Transform from = launchPoint != null ? launchPoint : transform;
            jet.tf.position = from.position;
            jet.tf.rotation = from.rotation;
            if (jet.rb != null)
            {
                jet.rb.linearVelocity = Vector3.zero;
                jet.rb.angularVelocity = Vector3.zero;
            }
        }
    }
}
