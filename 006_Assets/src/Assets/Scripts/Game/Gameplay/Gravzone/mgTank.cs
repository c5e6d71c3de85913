/*
 * Drives a physics vehicle that sits on a PlayerEntity. Update turns keyboard input, bot requests
 * or a network turbo flag into steer, throttle, jump intent and turbo state, and manages the turbo
 * juice pool. FixedUpdate turns that shared state into Rigidbody forces: jumps and jump boosts,
 * water buoyancy and drowning damage, grounded-wheel counting, offroad slowdown, steering torque,
 * engine throttle and traction. Values written in Update (throttle, steer, pressingJump,
 * turboActive) are read in the next FixedUpdate. Bot flags set through the public bot methods are
 * read once and then cleared.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using VoltstroStudios.UnityWebBrowser;


using Zalritor;
using System;

using Zalritor.UI.Modal;




namespace Zalritor {
public class mgTank : MonoBehaviour {
    public bool isController = true;
    public PentityType carType = PentityType.Car;


    [UnityEngine.SerializeField]
    private MeshRenderer[] colorRenderers;
    [UnityEngine.SerializeField]
    Material blueMat;
    [UnityEngine.SerializeField]
    Material redMat;
    public Transform debugDummy;

    /// <summary>
    /// Steering torque per unit of mass and steer input; airborne steering uses 40% of it.
    /// </summary>
    [SerializeField]
    private float steerCoef = 90f;
    /// <summary>
    /// Scales a downward push that grows with the car's local yaw rate while steering.
    /// </summary>
    [SerializeField]
    private float xtraDownForceOnSteer = 4f;
    /// <summary>
    /// While grounded and steering, |throttle| is raised to at least this value, keeping its sign.
    /// Mathf.Sign(0) is 1, so steering from a standstill adds 0.1 forward throttle.
    /// </summary>
    [SerializeField]
    private float minSteerThrottle = 0.1f;
    /// <summary>
    /// Yaw angular velocity is multiplied by this on every physics step without steer input; with
    /// 0.9, ten steps leave about 0.35 of the spin.
    /// </summary>
    [SerializeField]
    private float steerDampCoef = 0.9f;
    [SerializeField]
    private float maxAngVel = 8f;

    /// <summary>
    /// Fraction of the way the car turns toward the mouse-look rotation on each physics step while
    /// airborne.
    /// </summary>
    public float airSteerSpeed = 0.1f;

    public bool canSteerInAir = false;

    public bool isTank = false;

    public bool canGrabFlag = true;
    public bool hasFloatTires = true;


    /// <summary>
    /// Remote cars are scaled by clamp(1 + distToCam*0.0001*coef, 1, max): with coef 4, a distance
    /// of 1000 gives 1.4 and a distance of 5000 is clamped to 2.
    /// </summary>
    public bool scaleWithDist = false;
    public float scaleWithDistCoef = 4f;
    public float scaleWithDistMax = 2f;

    /// <summary>
    /// Added to the water level, so the car counts as submerged while its reference point is less
    /// than this far above the water.
    /// </summary>
    public float floatOffsetY = 1f;

    [HideInInspector]
    public float wheelGraphicPosLerpCoef = 1.0f;

    /// <summary>
    /// Divided by the squared local speed to decide how much sideways slide the traction step
    /// removes.
    /// </summary>
    public float wheelSlipCoef = 100f;
    public Collider netSphereCol;

    GameObject exploderObj = null;
    Vector3 exploderObjLocalPos;
    Exploder.ExploderObject exploder = null;
    Quaternion exploderMeshOrientation;
    /// <summary>
    /// Counts physics steps. It starts at 9999, so the under-10 test in the upright code fails
    /// until the value is lowered.
    /// </summary>
    int cFramesSinceCol = 9999;

    public float blastObjRndForce = 10f;

    [HideInInspector]
    public float bank = 0f;

    [HideInInspector]
    public Ceto.BuoyantStructure buoyStruct;
    public AnimationCurve wheelSlipCurve;


    [HideInInspector]
    public bool isUniCar = false;

    [HideInInspector]
    public bool dbMode = false;

    [HideInInspector]
    public bool insideLoop = false;

    Vector3 prevWakeSegPos = Vector3.zero;

    Transform prevRespawnTF = null;

    [HideInInspector]
    bool pFinished = false;

    [HideInInspector]
    public bool dbCar = false;

    [HideInInspector]
    public float steer;
    /// <summary>
    /// Last nonzero steer value seen by FixedUpdate.
    /// </summary>
    float prevSteerDir;


    [HideInInspector]
    public float throttle;  // Player input

    [HideInInspector]
    public bool isBraking = false;
    [HideInInspector]
    public bool isOffroad = false;

    SkinnedMeshRenderer colorSkinnedRenderer;

    public bool turboEnabled = true;


    public float airborneThrottleCoef = 40f;

    /// <summary>
    /// Turbo pool from 0 to 100: it drains while turbo is active and on airborne jump boosts, and
    /// refills only while turbo is off.
    /// </summary>
    [HideInInspector]
    public float turboJuice = 100f;

    /// <summary>
    /// Ground, water and air frictions are multipliers applied to velocity on every physics step,
    /// so values closer to 1 mean less drag.
    /// </summary>
    public float groundFrict = 0.97f;
    public float waterFrict = .93f;
    public float airFrict = .99f;
    public float uprightSpringCoef = 30f;

    public bool jumpEnabled = true;
    public float jumpForce = 1f;
    /// <summary>
    /// Upper bound on the small airborne boosts that follow a ground jump while the jump key stays
    /// held.
    /// </summary>
    public int maxJumpFrames = 10;

    public GameObject fx_splash;
    public GameObject fx_spark;
    public GameObject fx_grass;
    public GameObject fx_explode;

    public GameObject[] blastObjs;

    /// <summary>
    /// Drowning damage per second, multiplied by the current speed plus 2.
    /// </summary>
    public float waterDmg = 30f;
    public float colliderDamageCoef = 0.01f;

    GameObject antennae;


    #region Boat graphics
    public GameObject wakeSeg;
    GameObject wakeSprayL;
    GameObject wakeSprayR;
    GameObject wakeSprayLB;
    GameObject wakeSprayRB;
    bool hasWakeSpray = false;
    #endregion

    Light tailLightL;
    Light tailLightR;

    int shiftFPS = 0;

    public bool botTurboAlwaysOn;
    

    GameObject turboFX;
    public GameObject jumpTurboFX;


    Vector3 exploderOrigWorldScale = Vector3.one;

    Vector2 addMouseOffsetPan = Vector2.zero;

    bool turboDesired = false;

    [HideInInspector]
    public bool pressingTurbo;
    [HideInInspector]
    public bool turboActive;
    [HideInInspector]
    public bool superTurboActive;
    [HideInInspector]
    public bool muTurboActive;

    [HideInInspector]
    public float curSpeedFactor;
    [HideInInspector]
    public float curSpeed;

    [HideInInspector]
    public float recordSpeed;

    float[] engineForceValues;
    float[] gearSpeeds;
    int currentGear;

    [HideInInspector]
    public Vector3 relativeVelocity;

    [HideInInspector]
    public CarSound carSound;

    GameObject[] wheels;
    WheelCollider[] wheelCols;
    SuperWheel[] superWheels;

    /// <summary>
    /// Recounted near the middle of each FixedUpdate, so the jump check earlier in the same step
    /// sees the previous step's count.
    /// </summary>
    [HideInInspector]
    public int wheelsOnGround;


    /// <summary>
    /// Consecutive submerged physics steps; a value of 1 marks the step the car hit the water and
    /// triggers the splash check.
    /// </summary>
    [HideInInspector]
    public int cOnWater = 0;

    [HideInInspector]
    public bool isFloating = false;

    [HideInInspector]
    public bool isInLake = false;

    [HideInInspector]
    public float underwaterDepth = 0f;

    /// <summary>
    /// Set to 10 by a ground jump and lowered by one each physics step; while it is above zero,
    /// holding jump gives boosts instead of another ground jump.
    /// </summary>
    int cJumpLock = 0;

    [HideInInspector]
    public float engineThrottle;
    bool pushUprightIfFlipped = false;
    bool pressingJump = false;
    [HideInInspector]
    public int cJumpFrames;

    AudioSource snd;
    AudioSource sndBoost;

    public bool isRaceBot = false;

    [HideInInspector]
    public int rankWon;
    [HideInInspector]
    public double rankWonElapsedTime;

    bool insideAllowCutting;
    [HideInInspector]
    public bool useRayCol = false;

    [HideInInspector]
    public NetCar netcar;

    [HideInInspector]
    public Transform inGravZone;

    [HideInInspector]
    public bool isEscapeVehicle = false;
    public List<Player> passengers = new List<Player>();
    public Transform passengerHoldZone;
    public GameObject pasZoneExplodeOnEntry;
    public int maxPassengers = 1;

    float emptyMass;
    private Game g;
    private Transform tf;
    private Rigidbody rb;
    private PlayerEntity pentity;



    protected float freezeThrottle;


    /// <summary>
    /// Caches components. A PlayerEntity on the same object is required because its transform and
    /// Rigidbody are reused. A CarSound is added if missing, so later sound calls need no null
    /// checks.
    /// </summary>
    void Awake() {
        g = Game.s;
        pentity = GetComponent<PlayerEntity>();
        tf = pentity.tf;
        rb = pentity.rb;
        carSound = GetComponent<CarSound>();
        if (carSound == null) carSound = gameObject.AddComponent<CarSound>();
        wheelCols = GetComponentsInChildren<WheelCollider>();
        superWheels = GetComponentsInChildren<SuperWheel>();
        netcar = GetComponent<NetCar>();
        buoyStruct = GetComponent<Ceto.BuoyantStructure>();
    }

    /// <summary>
    /// A ground jump pushes with jumpForce*mass*3000, clears spin and starts the jump lock. An
    /// airborne boost uses jumpForce*mass*100, one thirtieth as much: with jumpForce 1 and mass
    /// 1000 that is 3,000,000 against 100,000.
    /// </summary>
    private void jump(bool fromGround)
    {
        float forceMultiplier = 100f;
        if (fromGround)
        {
            forceMultiplier *= 30f;
            cJumpFrames = 0;
            carSound.jump();
            rb.angularVelocity = new Vector3(0f, 0f, 0f);
            cJumpLock = 10;
        }
        rb.AddForce(tf.up * (jumpForce * rb.mass * forceMultiplier));
    }

    /// <summary>
    /// Only raises a flag. The next FixedUpdate consumes it and clears it whether or not a jump
    /// happens.
    /// </summary>
    public void botRequestJump() {
        if (jumpEnabled && pentity.player.cFreezeMode == 0) {
            botJumpDesiredThisFrame = true;
        }
    }

    [NonSerialized] public bool botJumpDesiredThisFrame;
    [NonSerialized] public bool botTurboDesiredThisFrame;

    /// <summary>
    /// The flag is read and cleared by the next Update, and only for single-player bots.
    /// </summary>
    public void botSetTurboDesired(bool on) {
        botTurboDesiredThisFrame = on;
    }

    /// <summary>
    /// Input is read first and turbo last, because active turbo overwrites throttle with 1 after
    /// input has been read. FixedUpdate therefore sees full throttle.
    /// </summary>
    protected void Update()
    {
        Player p = pentity.player ;

        if (p == null) {
            return;
        }

        // Frozen players get zeroed controls, but the turbo section below still runs.
        if( p.cFreezeMode > 0 ) {
            steer = 0f;
            throttle = 0f;
            engineThrottle = 0f;
        } else if (p.isClient) {
            // Cleared each frame for the local player and set again only while Shift is held.
            turboDesired = false;


            if (Input.anyKey)
                p.timeOfLastActivity = Time.time;

            // When gameplay input is blocked, controls are zeroed and a held jump is released
            // along with its sound.
            if (GameplayInputGate.IsBlockedForCurrentGame)
            {
                steer = 0f;
                throttle = 0f;
                if (pressingJump)
                {
                    pressingJump = false;
                    carSound.stopJump();
                }
            }
            else
            {

            // Q forces full left steer, overriding the horizontal axis.
            if (Input.GetKey(KeyCode.Q))
                steer = -1f;
            else
                steer = Input.GetAxisRaw("Horizontal");

            var tempThrottle = 0f;
            tempThrottle = Input.GetAxisRaw("Vertical");

            // Z gives full forward throttle only when the vertical axis reads exactly zero.
            if (tempThrottle == 0f)
                if (Input.GetKey(KeyCode.Z))
                    tempThrottle = 1f;
            throttle = tempThrottle;

            // Only Car types read the jump key. pressingJump stays true while Space is held and is
            // consumed on every physics step.
            if( carType == PentityType.Car ) {
                // Check if jump button is down, and remember it so that we can freeze it for a period of jump forced. Else, stop jump sound.
                if (Input.GetKey(KeyCode.Space) && jumpEnabled && p.cFreezeMode == 0) {
                    pressingJump = true;
                }
                else {
                pressingJump = false;
                carSound.stopJump();


                }
            }

            }
        }

        // Tail lights turn on when reversing or braking; isBraking comes from the last
        // FixedUpdate. The right light copies the left light's state.
        if (tailLightL != null) {
            tailLightL.gameObject.SetActive(throttle < 0f || isBraking) ;
            tailLightR.gameObject.SetActive(tailLightL.gameObject.GetActive());
        }

        // == Turbo ==
        if (pentity.isAlive && turboEnabled)  {
            // Turbo intent has three sources: the local player's Shift keys, single-player bot
            // flags, or the network-driven muTurboActive for everyone else.
            if (p.isClient) {
                if (turboEnabled && !GameplayInputGate.IsBlockedForCurrentGame)
                    if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) {
                        turboDesired = true;


                    }
            } else if (Game.isSinglePlayer) {
                if( p.isBot ) {
                    turboDesired = false;
                    if (botTurboAlwaysOn || botTurboDesiredThisFrame) {
                        turboDesired = true;
                    }
                    botTurboDesiredThisFrame = false;
                }
            } else {
                turboDesired = muTurboActive;
            }

            if (superTurboActive) {
                turboDesired = true;
            }

            if (turboDesired)
            {
                // Juice drains at turboJuiceBurnRate per second, and at twice that with super
                // turbo. At a rate of 25, a full pool lasts 4 seconds, or 2 seconds with super
                // turbo.
                if( turboJuice > 0f ) {

                    if( turboActive ) {
                        turboJuice -= Time.deltaTime * pentity.turboJuiceBurnRate;
                        if( superTurboActive ) {
                            turboJuice -= Time.deltaTime * pentity.turboJuiceBurnRate;
                        }
                    }

                    // Super turbo drops out once juice falls below 20, leaving ordinary turbo
                    // running.
                    if( superTurboActive && turboJuice < 20f ) {
                        superTurboActive = false;
                    }

                    // Juice is clamped at zero and the turbo sound stops. The flags are cleared by
                    // the check further below.
                    if( turboJuice < 0f ) {
                        turboJuice = 0f;
                        if (turboActive) {

                            carSound.stopTurbo();

                        }
                    }
                }

                // Turbo only starts with more than 20 juice. After running dry, the pool must
                // recharge past 20 before turbo can switch back on, so it cannot flicker at empty.
                if( !turboActive && turboJuice > 20f ) {
                    carSound.startTurbo();
                    pressingTurbo = true;
                    turboActive = true;
                }

                pressingTurbo = true;


            }
            else {
                // The stop sound is played only if turbo was actually running.
                if(pressingTurbo && turboActive ) {
                    carSound.stopTurbo();
                }


                turboActive = false;
                superTurboActive = false;
            }


            // Recharge happens only while turbo is off, at turboJuiceRechargeRate per second.
            if( !turboActive && turboJuice < 100f ) {
                turboJuice += Time.deltaTime * pentity.turboJuiceRechargeRate;
            }

            // Just in case these flags don't reset properly due to emergency abort. They should never be on when juice is 0.
            if( turboJuice <= 0f ) {
                turboActive = false ;
                superTurboActive = false;
            }


            // Active turbo forces full forward throttle, overriding reverse input.
            if (turboActive) {
                throttle = 1f;

            }

            if (turboFX)
            {
                turboFX.SetActive(turboActive);
            }
        }
    }


    /// <summary>
    /// Runs only for a live, unfrozen entity. The step order matters: jump before the wheel
    /// recount, the jump-lock decrement after the jump check, throttle before traction, and the
    /// traction hold can end the step early.
    /// </summary>
    private void FixedUpdate() {
        Player p = pentity.player ;

        if (p == null) {
            return;
        }

        if (p.cFreezeMode > 0 || !pentity.isAlive) {
            return;
        }

        cFramesSinceCol++;



        // Velocity in the car's own frame; curSpeed ignores the local vertical part.
        relativeVelocity = tf.InverseTransformDirection(rb.linearVelocity);
        curSpeed = new Vector3(relativeVelocity.x, 0f, relativeVelocity.z).magnitude;
        if (curSpeed > recordSpeed) {
            recordSpeed = curSpeed;
        }

        // Forward speed divided by 50, so 25 units per second gives 0.5.
        curSpeedFactor = Mathf.Abs(relativeVelocity.z / 50f);

        isBraking = false;
        // Braking means reverse input while the car is still moving forward or standing still.
        if (throttle < 0f && relativeVelocity.z >= 0f) {
            isBraking = true;
           
        }

        bool jumpIntent = pressingJump || (p.isBot && botJumpDesiredThisFrame);
        botJumpDesiredThisFrame = false;

        bool isJumping = false;
        if ((jumpEnabled && p.cFreezeMode == 0) && jumpIntent) {
            if (carType == PentityType.Car) {
                // With the lock at zero, a ground jump needs a wheel down or floating. With
                // defaults, the lock is 9 on the next step, so at most 9 boosts follow a jump
                // before a new ground jump is possible. Each boost costs juice at twice the burn
                // rate.
                if (cJumpLock == 0)
                {
                    if (wheelsOnGround > 0 || isFloating)
                    {
                        jump(true);
                        isJumping = true;
                    }
                }
                else
                {
                    if (turboJuice > 0f)
                    {
                        cJumpFrames++;
                        if (cJumpFrames <= maxJumpFrames)
                        {
                            jump(false);

                            turboJuice -= Time.deltaTime * pentity.turboJuiceBurnRate * 2f;
                            isJumping = true;
                        }
                    }
                }
            }
        }
        // The jump effect shows only on steps where a jump force was applied.
        if( jumpTurboFX && jumpTurboFX.GetActive() != isJumping) {
            jumpTurboFX.SetActive(isJumping);
        }



        // Steer in air so you don't land on a wall and make you car swerve on takeoff.
        if (p.isClient) {
            // While airborne and holding the right mouse button, the car turns toward a point 1000
            // units along the camera ray, blended by airSteerSpeed.
            if (!GameplayInputGate.IsBlockedForCurrentGame && canSteerInAir && wheelsOnGround == 0) {
                if (Input.GetMouseButton(1)) {
                    Quaternion oldRot = tf.localRotation;
                    Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition) ;
                    Vector3 lookPos = ray.GetPoint(1000f) ;
                    tf.LookAt(lookPos);

                    tf.localRotation = Quaternion.Lerp(oldRot, tf.localRotation, airSteerSpeed);
                }
            }
        }

        // Water
        if (g.hasPlanet) {
            // Depth is positive below waterY + floatOffsetY. On a planet, the distance to the
            // planet is used as height: waterY 0, offset 1 and height 0.5 give a depth of 0.5.
            underwaterDepth = Game.s.waterY + floatOffsetY - pentity.distToPlanet;
        } else {
            underwaterDepth = Game.s.waterY + floatOffsetY - tf.position.y;
        }


        // A buoyant structure takes over detection: out of water it resets the counter, and in
        // water it forces the depth to 1.
        if (buoyStruct != null) {
            if (!buoyStruct.isInWater) {
                cOnWater = 0;
            } else {
                underwaterDepth = 1f;
            }
        }

        isOffroad = false;

        if ( underwaterDepth>0f ) {
            cOnWater++;
                isFloating = hasFloatTires;

                // Splash
                if (cOnWater == 1) {
                    // A splash plays only on the first submerged step and only when falling faster
                    // than 10 units per second, measured in the planet's frame when there is one.
                    if ((!g.hasPlanet && rb.linearVelocity.y < -10f) || (g.hasPlanet && g.planet.tf.InverseTransformVector(rb.linearVelocity).y < -10f)) {
                        carSound.splash();

                        if (fx_splash) {
                            Instantiate(fx_splash, tf.position, Quaternion.identity);
                        }
                    }
                }

                // Water friction is applied here only when no buoyant structure handles it.
                if (buoyStruct == null) {
                    rb.linearVelocity *= waterFrict;
                    rb.angularVelocity *= waterFrict;
                }

                if (pentity.isAlive && waterDmg > 0f) {
                        if (p.isClient || p.isBot) {
                            // Damage is waterDmg*(speed+2)*dt: 30 at speed 8 with a 0.02 step
                            // gives 6 health per step. It is applied only for the local client or
                            // a bot.
                            pentity.addHealth(-waterDmg * (pentity.curVelMag + 2f) * Time.deltaTime, PlayerEntity.InjuryCause.Suicide);
                            if (pentity.health <= 0f) {
                                p.selfDestruct("Drowned!");
                            }
                        }
                }


        }
        else {
            cOnWater = 0;
            isFloating = false;
        }

        // A floating car gets its own forward thrust of throttle*throttleCoef*mass*30, plus an
        // upward force proportional to depth and extra damping.
        if( isFloating && cOnWater > 0 ) {

            rb.AddForce(tf.forward * throttle * pentity.throttleCoef * rb.mass * 30f);
            rb.linearVelocity *= 0.98f;

            if (underwaterDepth > 0f) {
                rb.AddForce(pentity.localPlanetUp * (underwaterDepth * rb.mass * 40f));
                rb.linearVelocity *= 0.97f;
                rb.angularVelocity *= 0.98f;
            }
        }

        // Being in a lake counts as on water for steering drag but does not make the car float.
        if (isInLake) {
            cOnWater++;
        }

        if (!pentity.optimized && wakeSeg != null) {
            updateBoatGraphics(relativeVelocity);
        }




        // Scale model
        if (scaleWithDist) {
            // Distance scaling applies only to cars that are not the local player.
            if (!p.isClient) {
                float addScale = pentity.distToCam * 0.0001f * scaleWithDistCoef;

                float newScale = Mathf.Clamp(1f + addScale, 1f, scaleWithDistMax);
                tf.localScale = new Vector3(newScale, newScale, newScale);
            }
        }

        wheelsOnGround = 0;
        // With ray collision, grounded wheels come from SuperWheel; otherwise from the
        // WheelColliders.
        if (useRayCol) {
            foreach (SuperWheel sw in superWheels) {
                if (sw.isGrounded) {
                    wheelsOnGround++;
                }
            }
        } else {
            if (wheelCols != null) {
                foreach (WheelCollider wc in wheelCols) {
                    if (wc.isGrounded) {
                        wheelsOnGround++;
                    }
                }
            }
        }

        int cOffroadWheels = 0;
        // Offroad is counted from SuperWheel.onGround whatever useRayCol says.
        if (superWheels != null) {
            foreach( SuperWheel sw in superWheels ) {
                if( sw.onGround ) {
                    isOffroad = true;
                    cOffroadWheels++;
                }
            }
        }

                                

        // World x/z velocity is scaled once per offroad wheel: a coefficient of 0.9 with 3 wheels
        // gives 0.729.
        if (isOffroad && g.isSlowerOffroad) {
            for( int i = 1; i <= cOffroadWheels; i++ ) {
                rb.linearVelocity = new Vector3(rb.linearVelocity.x * g.slowerOffroadCoef, rb.linearVelocity.y, rb.linearVelocity.z * g.slowerOffroadCoef);
            }


        }


		#region Jump
		// Decremented after the jump check, which sets the boost count shown at the jump code.
		if (cJumpLock>0) {
            cJumpLock--;
        }
        #endregion



        #region Steer
        if (steer != 0f) {
                    float steerDir = steer;
                    float airSteerCoef = 1f;

                    // Throttle 0 keeps the airSteerCoef of 1. Reverse throttle sets it to -1,
                    // which flips the yaw torque.
                    if( throttle==0f && Mathf.Sign(prevSteerDir)==Mathf.Sign(steer)) {
                        steerDir = prevSteerDir;
                    }
                    else if (throttle >= 0f) {
                        airSteerCoef = 1f;
                    }
                    else if (throttle < 0f) {
                        airSteerCoef = -1f;
                    }
                    prevSteerDir = steer;


                    if (wheelsOnGround > 0) {
                        // This writes the throttle field itself, so the raised value also feeds
                        // engineThrottle below.
                        if (Mathf.Abs(throttle) < minSteerThrottle) {
                            throttle = Mathf.Sign(throttle) * minSteerThrottle;
                        }

                        // Torque is scaled by a drag factor: 1, times waterFrict on water, minus
                        // |vz|*0.0001*rotSpeedToVelCoef, floored at 0.1. At vz 50 with a
                        // coefficient of 100, half the torque remains.
                        float addTorque = steer * airSteerCoef * rb.mass * steerCoef;
                                
                        float dragCoef = 1f;
                        if (cOnWater > 0) {
                            dragCoef *= waterFrict;
                        }

                        dragCoef -= Mathf.Abs(relativeVelocity.z) * 0.0001f * pentity.rotSpeedToVelCoef ;
                        if (dragCoef < 0.1f) { dragCoef = 0.1f; }



                        rb.AddRelativeTorque(new Vector3(0f, addTorque * dragCoef, 0f));


                    }
                    else {
                        // Airborne steering applies 40% of the ground torque with no speed drag.
                        rb.AddRelativeTorque(new Vector3(0f, steer*airSteerCoef * rb.mass * steerCoef * .4f, 0f));
                }
                // Pushes the car down in proportion to its local yaw rate.
                rb.AddForce(-tf.up * rb.mass * Mathf.Abs(tf.InverseTransformVector(rb.angularVelocity).y)  * xtraDownForceOnSteer );

                } else {
                    // With no steer, only the yaw part of the spin decays, by steerDampCoef.
                    Vector3 addAngVel = rb.angularVelocity;
                    addAngVel.y *= steerDampCoef;
                    rb.angularVelocity = addAngVel;
                }
        #endregion

        #region Throttle
        // engineThrottle is a leaky sum: under constant throttle t it settles near
        // 32.3*t*throttleCoef, since e = 0.97*(e + t*c).
        engineThrottle += throttle * pentity.throttleCoef;
        engineThrottle *= 0.97f;

        if (turboActive) {
            engineThrottle += throttle * pentity.turboThrottleCoef;
            if (superTurboActive) {
                engineThrottle += throttle * g.superTurboCoef;
            }

            Vector3 force;

            // Airborne turbo adds a forward push of
            // mass*turboThrottleCoef*airborneThrottleCoef*0.98; on the ground, turbo only raises
            // engineThrottle.
            if (wheelsOnGround == 0) {
                force = tf.forward * rb.mass * pentity.turboThrottleCoef * airborneThrottleCoef;

                force *= 0.98f;

                rb.AddForce(force);
            }
        }
        #endregion

        #region Upright effect
        if (pushUprightIfFlipped) {

            if (wheelsOnGround == 0) {
                Quaternion oldRot = tf.rotation;
                Vector3 lookPos = new Vector3();
                if (g.hasPlanet) {
                    lookPos = g.planet.tf.InverseTransformPoint(tf.position + tf.forward);
                    lookPos = lookPos.normalized;
                    lookPos *= pentity.distToPlanet;
                } else {
                    lookPos = tf.position + tf.forward;
                    lookPos.y = tf.position.y;
                }

                tf.LookAt(lookPos, pentity.localPlanetUp);
                float lerpCoef = uprightSpringCoef;
                tf.rotation = Quaternion.Slerp(oldRot, tf.rotation, lerpCoef * .002f);

            }
            else if ( !g.hasPlanet ) {


                            float xForce = tf.forward.y ;
                            float zForce = -tf.right.y ;

                            Vector3 euler = tf.localEulerAngles;
                if (cFramesSinceCol < 10 && euler.z > 80f && euler.z < 280f) {

                                Vector3 angVel = rb.angularVelocity;
                                float angVelMag = angVel.magnitude;

                                if( angVelMag < 4f ) {
                                    angVelMag = 4f;
                                }

                                float torqueZCoef = tf.InverseTransformVector(rb.angularVelocity).z;
                                if ( euler.z >= 180f) {
                                    torqueZCoef += (10f*angVelMag);
                                }
                                else {
                                    torqueZCoef -= (10f * angVelMag);
                                }
                                rb.AddRelativeTorque(new Vector3(0f, 0f,torqueZCoef * Mathf.Abs(zForce) * rb.mass * 1700f));
                                rb.AddForce(tf.up * rb.mass * 100f);
                            }
                            else {

                                float upForceCoef = 1.2f;
                                if (wheelsOnGround <= 0 || wheelsOnGround>=4) {
                                    upForceCoef *= .2f;
                                }
                                rb.AddRelativeTorque(new Vector3(xForce * rb.mass * uprightSpringCoef * upForceCoef, 0f, zForce * rb.mass * uprightSpringCoef * upForceCoef));
                            }
                            
                            
            }
        }
        #endregion

       
        if (isController) {
			#region Traction control

			if (wheelsOnGround >0) {



				Vector3 localVelocity = tf.InverseTransformVector(rb.linearVelocity);
				// A grounded car with engineThrottle below 4 and no steer is held in place. A slow
				// car keeps only its local vertical velocity; a faster one loses 15% per step. The
				// return skips the slip handling. From the steady value of about 32.3, releasing
				// throttle takes roughly 69 steps to drop below 4.
				if (isController && Mathf.Abs(engineThrottle) < 4f && steer == 0f) {

					if (Mathf.Abs(localVelocity.z) < 2f && pentity.curVelMag<3f) {
						rb.linearVelocity = tf.TransformDirection(new Vector3(0f, localVelocity.y, 0f));
					} else {
						rb.linearVelocity *= 0.85f;
					}
					isBraking = true ;
					return;
				}


                // wf = wheelSlipCoef/speed². At coef 100, any speed under 10 makes wf exceed 1 and
                // removes all sideways slide; a zero speed gives infinity and the same result. At
                // speed 20, wf is 0.25, and the lateral velocity is scaled by 1 - curve(0.25).
                float wf = wheelSlipCoef / localVelocity.sqrMagnitude;
				if (wf > 1.0f) {
					wf = 1.0f;
					localVelocity.x = 0.0f;
				} else {
					wf = wheelSlipCurve.Evaluate(wf);
					localVelocity.x *= (1.0f - wf);
				}

                // Rolling friction on forward speed for each grounded step.
                localVelocity.z *= groundFrict;


				rb.linearVelocity = tf.TransformVector(localVelocity);

			} else {
                // Air drag on local horizontal motion applies only on flat worlds.
                if (!g.hasPlanet) {
                    Vector3 localVelocity = tf.InverseTransformVector(rb.linearVelocity);
                    localVelocity.x *= airFrict;
					localVelocity.z *= airFrict;

                    rb.linearVelocity = tf.TransformVector(localVelocity);

                }
            }
		#endregion
	}
}

        #region Boat Graphics
        /// <summary>
        /// Drops a wake segment while on water once the car has moved more than a random 4 to 6
        /// units from the last one. The segment sits 0.2 above the water and keeps only the car's
        /// yaw.
        /// </summary>
        private void updateBoatGraphics(Vector3 relativeVelocity) {
            if (!g.worldHasWater) {
                return;
            }

            if (cOnWater>0 && Vector3.Distance(prevWakeSegPos, tf.position) > 3f + UnityEngine.Random.Range(1f, 3f)) {
                GameObject segObj = Instantiate(wakeSeg, tf.position, tf.rotation);
                segObj.GetComponent<WakeSeg>().setParent(pentity);
                segObj.transform.position = new Vector3(tf.position.x, g.waterY + 0.2f, tf.position.z);
                segObj.transform.localEulerAngles = new Vector3(0f, tf.localEulerAngles.y, 0f);
                prevWakeSegPos = tf.position;
            }
        }
        #endregion

    }
}
