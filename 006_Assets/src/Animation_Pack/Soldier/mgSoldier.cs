/*
 * Runs one soldier body for a player. insertPlayer picks the client or network gun inventory, the
 * camera and the navigation setup. Update then runs the client's camera height, first- or
 * third-person zoom, aiming and cursor, while FixedUpdate tracks water, turns bots toward the
 * client and, after death, moves a detached camera. insertPlayer must come first, since Update
 * uses controller, gunventory and, on the client, camTF, all assigned there. doMouseScroll and
 * setFirstPersonMode call each other through camInterpolatePos, and aiming overwrites the camera
 * position in both Update and LateUpdate.
 */
using Zalritor.UI.Modal;
using System;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace Zalritor
{
    public class mgSoldier : PlayerEntity
    {
        [Header("Animation")] public Animator animHands;
        /// <summary>
        /// Animator parameter names: the reload bool is set by reloadGunAnim and cleared by
        /// stopReloadAnim, and the weapon int is set to 1 by resetAnim.
        /// </summary>
        public string animReload_Name = "Reload_b";
        public string animSelectWeapon_Name = "WeaponType_int";
        [Header("Cam")] public Transform camHolderTF;
        /// <summary>
        /// Standing local position of camHolderTF, captured in Awake; Update eases the holder back
        /// to it unless the soldier is airborne or crouching.
        /// </summary>
        private Vector3 camHolderPos;
        public UnityEvent OnEnterFirstPerson;
        public UnityEvent OnEnterThirdPerson;
        public GameObject bodyMesh;
        [Space(10)] public Transform camAimPosTF;
        /// <summary>
        /// Cached in Awake so that Update and LateUpdate skip aim snapping when no aim transform is
        /// assigned.
        /// </summary>
        private bool hasCamAimPos;
        public Transform camJumpPosTF;
        public Transform camCrouchPosTF;
        public Transform camPosNearTF;
        public Transform camPosFarTF;
        [Space(10)] public GameObject hideHeadObj;
        [NonSerialized] public mgPlayer3rdPersonMouseLook mouseLook;
        [NonSerialized] public bool isOnWater;
        [NonSerialized] public bool isClimbing;
        [Header("While Driving")] public UnityEvent OnEnterCar;
        /// <summary>
        /// Each entry in these lists is switched to the opposite of the driving state by
        /// toggleIsDriving; null entries are skipped.
        /// </summary>
        public MonoBehaviour[] offWhileDrivingComps;
        public GameObject[] offWhileDrivingObjs;
        public GameObject[] offWhileCraftingObjs;
        public Collider[] offWhileDrivingCols;
        public float deathCamSpeed = 1.5f;
        [Space(15)] public GameObject animDeathBodyObj;
        public GameObject ragdollPrefab;
        [NonSerialized] public SoldierController controller;
        [NonSerialized] public Driver driver;
        private Transform camTF;
        private bool isDriving;
        private bool isAiming;
        public bool allowThirdPersonMode = true;
        public float smoothVerticalCam = 0.25f;
        public bool startCamInFirstPerson = true;
        public float camPosScrollSensitivity = 1f;
        /// <summary>
        /// Smallest nonzero zoom value: doMouseScroll never leaves camInterpolatePos strictly
        /// between 0 and this.
        /// </summary>
        public float hideHeadPerc = 0.7f;
        /// <summary>
        /// Zoom fraction from 0 to 1, used to place the camera between camPosNearTF and
        /// camPosFarTF.
        /// </summary>
        private float camInterpolatePos;
        public Camera weaponCam;
        /// <summary>
        /// Camera world position at the end of the last client Update, used to measure vertical
        /// camera motion per frame; teleport and resetClientCam refresh it so a jump in position is
        /// not read as motion.
        /// </summary>
        private Vector3 prevCamPos;
        /// <summary>
        /// Root joint of the latest ragdoll, which the death camera looks at.
        /// </summary>
        private Transform deadBodyTF;

        [Header("Soldier ------------------------------------------")] [Space(10)] [Header("Gun")]
        public GunventoryContainer gunContainer;
        public weaponselector realWeaponSelector;
        [NonSerialized] public GrenadeThrower grenadeThrower;
        /// <summary>
        /// Points to one of the two serialized inventories below, chosen in insertPlayer; the other
        /// one's GameObject is deactivated.
        /// </summary>
        public Gunventory gunventory { get; private set; }
        [SerializeField] private Gunventory gunventoryClient;
        [SerializeField] private Gunventory gunventoryNet;

        /// <summary>
        /// Aim point at 80% of the body collider's current height, e.g. 1.44 above the feet for a
        /// height of 1.8; Update shrinks that height to the camera height, so crouching lowers it.
        /// </summary>
        public override Vector3 bestShotPos => tf.position + Vector3.up * (controller.bodyCol.height * 0.8f);

        public bool onLadder { get; set; }

        public float onLadderHeight { get; set; }

        #region Init

        private new void Awake()
        {
            base.Awake();
            var euler = transform.rotation;
            euler.x = euler.z = 0;
            transform.rotation = euler;
            hasCamAimPos = camAimPosTF != null;
            // Stored before anything moves the holder, so it keeps the authored standing offset.
            camHolderPos = camHolderTF.localPosition;
            this.mouseLook = GetComponent<mgPlayer3rdPersonMouseLook>();
        }

        /// <summary>
        /// Clears the inspector-wired camera and car events when the body is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            OnEnterFirstPerson.RemoveAllListeners();
            OnEnterThirdPerson.RemoveAllListeners();
            OnEnterCar.RemoveAllListeners();
        }

        #endregion Init

        #region Revive

        /// <summary>
        /// Always passes true to the base call and invokes OnPlayerInserted at the end, only when
        /// the caller's flag is false, so listeners run after the inventory and navigation are set
        /// up.
        /// </summary>
        public override void insertPlayer(Player _player, bool isOverridem = false)
        {
            base.insertPlayer(_player, true);
            _player.soldier = this;
            _player.canExitCar = true;
            if (_player.isClient)
            {
                // Only the client gets a Driver; beginNextRound uses it to leave a car.
                driver = gameObject.AddComponent<Driver>();
            }
            else
            {
                gameObject.layer = LayerMask.NameToLayer("Player");
            }

            // Must be assigned before resetClientCam and Update, which read the controller.
            controller = GetComponent<SoldierController>();
            if (_player.isClient)
                resetClientCam();
            resetAnim();

            if (_player.isClient)
            {
                gunventory = gunventoryClient;
                gunventoryNet.gameObject.SetActive(false);
            }
            else
            {
                gunventory = gunventoryNet;
                gunventoryClient.gameObject.SetActive(false);
            }

            // The chosen inventory is initialised with the shared gun container.
            gunventory.init(this, gunContainer);
            // Navigation runs only for bots; the client and network bodies are moved by other
            // means.
            GetComponent<NavMeshController>().enabled = _player.isBot;
            GetComponent<NavMeshAgent>().enabled = _player.isBot;
            if (!isOverridem)
                OnPlayerInserted.Invoke();
        }

        private void resetAnim()
        {
            if (animHands)
                animHands.SetInteger(animSelectWeapon_Name, 1);
        }

        #endregion Revive

        #region VehicleStuff

        /// <summary>
        /// Entering a car only fires OnEnterCar. Leaving relocks the cursor, resets the camera and
        /// animation, and places the soldier 4 units to the car's left and 2 up, keeping only yaw,
        /// so car is read only on exit. Both ways, the listed parts are switched off while driving
        /// and the Rigidbody becomes kinematic.
        /// </summary>
        public void toggleIsDriving(bool b, mgCar car)
        {
            print("soldier toggleIsDriving: " + b);
            isDriving = b;
            player.isInCar = isDriving;
            if (isDriving)
            {
                OnEnterCar.Invoke();
            }
            else
            {
                setLockCursor(true);
                player.curEntity = this;
                player.drivingCar = null;
                if (player.isClient)
                    resetClientCam();
                resetAnim();
                tf.position = car.tf.position - car.tf.right * 4 + Vector3.up * 2;
                tf.localEulerAngles = new Vector3(0, tf.localEulerAngles.y, 0);
            }

            foreach (var comp in offWhileDrivingComps)
            {
                if (comp)
                    comp.enabled = !isDriving;
            }

            foreach (var obj in offWhileDrivingObjs)
            {
                if (obj)
                    obj.SetActive(!isDriving);
            }

            foreach (var col in offWhileDrivingCols)
            {
                if (col)
                    col.enabled = !isDriving;
            }

            GetComponent<Rigidbody>().isKinematic = isDriving;
        }

        /// <summary>
        /// Shows the crafting-hidden objects again; startCraftingHandler below hides them, and null
        /// entries are skipped.
        /// </summary>
        private void stopCraftingHandler()
        {
            foreach (var obj in offWhileCraftingObjs)
            {
                if (obj)
                    obj.SetActive(true);
            }
        }

        private void startCraftingHandler()
        {
            foreach (var obj in offWhileCraftingObjs)
            {
                if (obj)
                    obj.SetActive(false);
            }
        }

        #endregion VehicleStuff

        #region Cam & Input

        /// <summary>
        /// Attaches the main camera to this soldier. It starts CarCam, sets the initial view mode,
        /// then parents the camera to camHolderTF at zero offset, with the weapon camera following
        /// it.
        /// </summary>
        private void resetClientCam()
        {
            if (!camTF)
                camTF = g.cam.transform;
            prevCamPos = camTF.position;
            if (!carCam) carCam = tf.GetComponent<CarCam>();
            carCam.enabled = true;
            carCam.init();
            carCam.startCam();
            if (startCamInFirstPerson)
                setFirstPersonMode(true);
            else
                doMouseScroll(-1);
            camTF.parent = camHolderTF;
            camTF.localPosition = Vector3.zero;
            camTF.localRotation = Quaternion.identity;

            if (weaponCam)
            {
                weaponCam.gameObject.SetActive(true);
                weaponCam.transform.parent = camTF;
                weaponCam.transform.localPosition = Vector3.zero;
                weaponCam.transform.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// Detaches the camera from the soldier and hides the weapon camera; stopFreezeMode
        /// reattaches both through resetClientCam.
        /// </summary>
        public override void startFreezeMode()
        {
            base.startFreezeMode();
            camTF.parent = null;
            if (weaponCam)
            {
                weaponCam.gameObject.SetActive(false);
            }
        }

        public override void stopFreezeMode()
        {
            base.stopFreezeMode();
            resetClientCam();
            Game.s.setCursor(false);
        }

        /// <summary>
        /// The reset is scheduled by method name one second later, so renaming stopReloadAnim
        /// breaks it.
        /// </summary>
        public void reloadGunAnim()
        {
            if (animHands)
            {
                animHands.SetBool(animReload_Name, true);
                Invoke("stopReloadAnim", 1);
            }
        }

        private void stopReloadAnim()
        {
            if (animHands)
            {
                animHands.SetBool(animReload_Name, false);
            }
        }

        /// <summary>
        /// Order of exits: dead or unassigned bodies do nothing, base.Update runs for every live
        /// body, and camera and input work only for the client while on foot.
        /// </summary>
        protected override void Update()
        {
            if (!isAlive)
            {
                return;
            }

            if (player == null)
            {
                return;
            }

            base.Update();

            if (!player.isClient)
            {
                return;
            }

            if (player.isInCar)
            {
                return;
            }

            // Target holder offset: the jump pose while airborne, the crouch pose while crouching,
            // otherwise standing.
            var camHolderPos = this.camHolderPos;
            if (!controller.isGrounded)
            {
                camHolderPos = camJumpPosTF.localPosition;
            }
            else if (controller.inputIsCrouching)
            {
                camHolderPos = camCrouchPosTF.localPosition;
            }

            // Vertical world movement of the camera since the last frame; more than 1 unit, as
            // from a fall or respawn, snaps the holder instead of easing it.
            var camVertVel = camTF.position.y - prevCamPos.y;
            var shouldSmoothVerticalCam = (Mathf.Abs(camVertVel) <= 1f);
            if (!shouldSmoothVerticalCam)
            {
                //snap
                camTF.parent.localPosition = camHolderPos;
            }
            else if (controller.onStairCol)
            {
                // On stairs the holder eases at rate 8 instead of 3.
                camTF.parent.localPosition =
                    Vector3.Lerp(camTF.parent.localPosition, camHolderPos, Time.deltaTime * 8);
            }
            else
            {
                var newCamPos = Vector3.Lerp(camTF.parent.localPosition, camHolderPos, Time.deltaTime * 3);
                if (!controller.curJumping && controller.isGrounded)
                {
                    // Cancels most of this frame's vertical camera motion on the ground: with
                    // deltaTime 0.02 and smoothVerticalCam 0.25 the factor is 0.995, so a 0.1 rise
                    // is offset by 0.0995.
                    var yNoChangePerc =
                        1f - Mathf.Clamp01(Time.deltaTime * smoothVerticalCam);
                    newCamPos.y -= camVertVel * yNoChangePerc;
                }

                camTF.parent.localPosition = newCamPos;
            }

            // The body collider follows the camera height above the feet, clamped between 1% and
            // 100% of its start height; its center sits at half height, so the bottom stays at the
            // feet. For example, a start height of 2 with the camera 1.2 up gives height 1.2 and
            // center 0.6.
            var newBodyColHeight = Mathf.Clamp(camTF.position.y - tf.position.y,
                controller.capsuleColStartHeight * 0.01f, controller.capsuleColStartHeight);
            controller.bodyCol.height = newBodyColHeight;
            controller.bodyCol.center = Vector3.up * controller.bodyCol.height / 2;
            if (!GameplayInputGate.IsBlockedForCurrentGame)
            {
                // A click while the cursor is free locks it again.
                if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
                {
                    if (Cursor.lockState != CursorLockMode.Locked)
                        setLockCursor(true);
                }
            }

            var mouseScroll = GameplayInputGate.IsBlockedForCurrentGame ? 0f : Input.GetAxis("Mouse ScrollWheel");
            if (mouseScroll != 0)
            {
                doMouseScroll(mouseScroll);
            }

            // Holding the right button aims: on the first frame it forces first person, moves the
            // camera to the aim point and, only for guns whose controller is exactly
            // ArmControllerScript, applies its aimed FOV.
            if (!GameplayInputGate.IsBlockedForCurrentGame && Input.GetMouseButton(1))
            {
                if (!isAiming)
                {
                    isAiming = true;
                    setFirstPersonMode(true);
                    if (hasCamAimPos)
                    {
                        camTF.position = camAimPosTF.position;
                    }

                    if (gun && gun.curGunController.GetType() == typeof(ArmControllerScript))
                    {
                        g.cam.fieldOfView = ((ArmControllerScript) gun.curGunController).ShootSettings.aimedFOV;
                    }
                }
            }
            else
            {
                if (isAiming)
                {
                    // On release the FOV is restored and a +1 scroll zooms back to 0, which is
                    // first person.
                    isAiming = false;
                    g.carCam.restoreFOV();
                    setFirstPersonMode(true);
                    doMouseScroll(1f);
                }
            }

            prevCamPos = camTF.position;
        }

        /// <summary>
        /// Reapplies the aim position after the frame's other updates so the aimed view holds while
        /// the button is down.
        /// </summary>
        private void LateUpdate()
        {
            if (!player.isClient)
            {
                return;
            }

            if (!hasCamAimPos)
            {
                return;
            }

            if (!GameplayInputGate.IsBlockedForCurrentGame && Input.GetMouseButton(1))
            {
                camTF.position = camAimPosTF.position;
            }
        }

        private void setLockCursor(bool toLocked)
        {
            Cursor.visible = !toLocked;
            Cursor.lockState = toLocked ? CursorLockMode.Locked : CursorLockMode.None;
        }

        public bool inFirstPersonMode { get; private set; }

        /// <summary>
        /// Refuses third person when it is disallowed and does nothing if the mode is unchanged.
        /// </summary>
        private void setFirstPersonMode(bool b)
        {
            if (!allowThirdPersonMode && !b)
            {
                print("Oops!  Trying to set ThirdPerson Mode but allowThirdPersonMode==" + allowThirdPersonMode);
                return;
            }

            if (inFirstPersonMode == b)
                return;
            // Set before doMouseScroll, because that can call back here with true and must hit the
            // early return.
            inFirstPersonMode = b;
            if (inFirstPersonMode)
            {
                doMouseScroll(1);
                if (hideHeadObj)
                {
                    hideHeadObj.SetActive(false);
                }

                OnEnterFirstPerson.Invoke();
            }
            else
            {
                if (hideHeadObj)
                {
                    hideHeadObj.SetActive(true);
                }

                OnEnterThirdPerson.Invoke();
            }
        }

        /// <summary>
        /// Scrolling down moves the camera out. With sensitivity 1 and hideHeadPerc 0.7, a -0.1
        /// from 0 enters third person and jumps to 0.7, and a +0.1 from 0.7 gives 0.6, which snaps
        /// to 0 and returns to first person.
        /// </summary>
        private void doMouseScroll(float mouseScroll)
        {
            if (!allowThirdPersonMode)
                return;
            if (mouseScroll < 0)
            {
                setFirstPersonMode(false);
            }

            var camInterpolateAdd = -mouseScroll * camPosScrollSensitivity;
            camInterpolatePos += camInterpolateAdd;
            camInterpolatePos = Mathf.Clamp01(camInterpolatePos);
            if (camInterpolateAdd < 0 && camInterpolatePos < hideHeadPerc)
            {
                camInterpolatePos = 0;
                setFirstPersonMode(true);
            }
            else if (camInterpolateAdd > 0 && camInterpolatePos < hideHeadPerc)
            {
                camInterpolatePos = hideHeadPerc;
            }

            camTF.position = Vector3.Lerp(camPosNearTF.position, camPosFarTF.position, camInterpolatePos);
        }

        #endregion Cam & Input

        #region PhysicsUpdate

        /// <summary>
        /// A dead soldier during Battle or FlagCaptured is held still and skips base.FixedUpdate;
        /// dead in other states, it falls through.
        /// </summary>
        protected override void FixedUpdate()
        {
            if (!isAlive)
            {
                if (Game.s.gameState == GameState.Battle || Game.s.gameState == GameState.FlagCaptured)
                {
                    rb.linearVelocity = Vector3.zero;
                    if (player.isClient && player.tf)
                    {
                        // Detaches the camera once, pushed 3 units forward.
                        if (camTF.parent != null)
                        {
                            camTF.Translate(0, 0, 3);
                            camTF.parent = null;
                        }

                        // The height is pinned near one unit above player.tf, while the camera
                        // backs away from the ragdoll at deathCamSpeed.
                        var targetCamY = player.tf.position.y + 1;
                        if (deadBodyTF)
                        {
                            camTF.LookAt(deadBodyTF.position + Vector3.up);
                            camTF.Translate(0f, 0f, -deathCamSpeed * Time.fixedDeltaTime);
                        }

                        camTF.position = camTF.position.newY(targetCamY + Time.fixedDeltaTime * deathCamSpeed / 2);
                    }

                    return;
                }
            }

            base.FixedUpdate();

            // Water is reached at or below Game.s.waterY.
            if (tf.position.y <= Game.s.waterY)
            {
                isOnWater = true;
            }
            else
            {
                isOnWater = false;
            }

            if (player.isBot)
                FixedUpdateBot();
        }

        /// <summary>
        /// Runs only when a client exists. A bot within 15 units of the client, or that fired
        /// within 3 seconds, and within 2 units of the client's height, turns toward the client; a
        /// shot within 2 seconds triples the rate to 9. Otherwise it faces its apparent velocity. A
        /// bot with no gun counts as having just acted.
        /// </summary>
        private void FixedUpdateBot()
        {
            if (!g.hasClient) return;

            var sqrDist = Vector3.SqrMagnitude(tf.position - g.client.tf.position);
            var timeSinceLastAction = gun != null ? Time.time - gun.timeOfLastShot : 0;
            var degreesPerSecondRot = 3f;
            if (sqrDist < 15 * 15 || timeSinceLastAction < 3)
            {
                if (Mathf.Abs(tf.position.y - g.client.tf.position.y) < 2)
                {
                    if (timeSinceLastAction < 2)
                    {
                        degreesPerSecondRot *= 3;
                    }

                    var prevRot = tf.localRotation;
                    tf.LookAt(new Vector3(g.client.tf.position.x, tf.position.y, g.client.tf.position.z));
                    // The rate times deltaTime is a slerp fraction, e.g. 3 * 0.02 moves 6% of the
                    // remaining angle per step.
                    tf.localRotation = Quaternion.Slerp(prevRot, tf.localRotation,
                        degreesPerSecondRot * Time.deltaTime);
                    return;
                }
            }

            var prevRotation = tf.localRotation;
            tf.LookAt((tf.position + apparentVel).newY(tf.position.y));
            tf.localRotation = Quaternion.Slerp(prevRotation, tf.localRotation,
                degreesPerSecondRot * Time.deltaTime);
        }

        #endregion PhysicsUpdate

        #region Death and Revive

        /// <summary>
        /// After the base call the transform may be gone, so it stops there. No ragdoll is made
        /// while the game shuts down.
        /// </summary>
        protected override void explode(InjuryCause deathCause)
        {
            base.explode(deathCause);
            if (tf == null)
            {
                return;
            }

            if (!GameManager.s.isShuttingDown)
            {
                var newRigBody = Instantiate(ragdollPrefab, tf.position, tf.localRotation);
                if (deathCause == InjuryCause.CarExplosion)
                {
                    // A car explosion spawns the ragdoll 2 units higher.
                    newRigBody.transform.Translate(0, 2, 0);
                }

                newRigBody.GetComponentInChildren<SkinnedColor>().setNameColor(player.teamName);
                var newRig = newRigBody.GetComponent<RigAssembly>();
                deadBodyTF = newRig.joints[0];
                // The ragdoll root gets four times the death velocity.
                newRig.joints[0].GetComponent<Rigidbody>().linearVelocity = rbDeathVel * 4;
                // A negative rigAssemblyIndex means no impact is recorded; otherwise the impulse
                // is applied to that joint, offset by hitPoint.
                if (lastImpact.rigAssemblyIndex >= 0)
                {
                    var impactRB = newRig.joints[lastImpact.rigAssemblyIndex].GetComponent<Rigidbody>();
                    var impactVelocity = lastImpact.impactDir * lastImpact.impactMag;
                    impactRB.AddForceAtPosition(impactVelocity, impactRB.position + lastImpact.hitPoint,
                        ForceMode.Impulse);
                }
            }

            gunventory.currentGun.gameObject.SetActive(false);
            if (player.isClient)
                CanvasGame.s.centeredReticle.SetActive(false);
        }

        public override void beginNextRound()
        {
            base.beginNextRound();
            // Leaves any car first, so revive starts from the on-foot state.
            if (player.isInCar)
                driver.clientExitCar(false);
            revive();
        }

        protected override void revive()
        {
            base.revive();

            // Only the client and bots pick a spawn here; other bodies keep their position.
            if (player.isClient || player.isBot)
            {
                if (useParachuteSpawn)
                    parachuteSpawn();
                else
                    groundSpawn(spawnTF.position);
            }

            if (player.isClient)
                resetClientCam();
            resetAnim();
            gunventory.currentGun.gameObject.SetActive(true);
            CanvasGame.s.centeredReticle.SetActive(true);
        }

        /// <summary>
        /// Moves to the best spawn point near the given position and resets the client's mouse
        /// look.
        /// </summary>
        public void groundSpawn(Vector3 spawnNear)
        {
            teleport(gotoBestSpawnPoint(spawnNear).pos);
            if (player.isClient)
                mouseLook.reset();
        }

        /// <summary>
        /// The drop centre is spawnTF, or the origin without one, except for bots in a game with a
        /// client, which drop near the client; a random offset within soldierRespawnArea and 50
        /// units of height are added.
        /// </summary>
        public void parachuteSpawn()
        {
            var targetPos = Vector3.zero;
            if (spawnTF)
            {
                targetPos = spawnTF.position.ClampY0();
            }

            if (g.hasClient)
            {
                if (player.isBot)
                {
                    targetPos = g.client.tf.position;
                }
            }

            var newPos = targetPos + mgExtensions
                                       .rnd(Vector3.one, GameData.s.settings.soldierRespawnArea, true)
                                   + Vector3.up * 50;

            teleport(newPos);
        }

        /// <summary>
        /// Bots are snapped onto the nearest navmesh point, and the client's camera reference is
        /// refreshed so the next Update sees no vertical jump.
        /// </summary>
        private void teleport(Vector3 newPos)
        {
            tf.position = newPos;
            if (player.isBot)
            {
                var navCont = GetComponent<NavMeshController>();
                if (navCont)
                    navCont.placeOnNearestNavMeshPoint();
            }

            if (player.isClient)
                prevCamPos = camTF.position;
        }

        #endregion Death and Revive
    }
}
