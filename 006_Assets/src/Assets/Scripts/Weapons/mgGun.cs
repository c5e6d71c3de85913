/*
 * Aims and fires one weapon mounted on a player entity, for both the local client and bots, and
 * replays remote players' shots. init must run first. It picks the transform to rotate, finds the
 * owning player and rigidbody, and caches projectile ballistics. Each Update works out the current
 * shot delay, lets bots try to fire, and starts or stops the client's repeating-fire coroutine
 * from input. It then calls doLateUpdate, which runs updateAim and turns tf toward the aim point.
 * Minions read isFiring and aimPos from their owner car's gun. The shot itself goes to a
 * RealGunController when one is active, otherwise to the WeaponLauncher.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using Newtonsoft.Json;
using Zalritor;
using Photon;


using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace Zalritor {
	public class mgGun : PhotonMonoBehaviour {
		internal Game g;
		GameObject clientGunsParent;
		bool useRealGuns = true;
		[Space(10)]
		public bool isShootController = true;
		[NonSerialized] public bool isAimController = true;
		public float tankAimForwardDist = 100;

		[Tooltip("How far back to pull the ray origin from the firePoint")]
		public float firePointRetract = 1.0f;

		internal bool mouseAimEnabled = true;
		public float speedRotClient = 45f;
		public float speedRotOther = 2f;
		public float panSensitivity = 3f;
		public float shootDelayTurboJuiceCoef = 0f;
		public GameObject rotateObj;
		public Axis rotateObjAxis;
		private bool useRotateObj = false;
		public Transform firePoint;
		private float shootDelay;
		[NonSerialized]		public Player player;
		[NonSerialized] public Rigidbody rb;
		[NonSerialized]		public float timeOfLastShowFire;
		public WeaponLauncher weaponLauncher;
		[NonSerialized]		private int curWeaponNum;
		[SerializeField]		private float turretPanXSens = 2;
		[NonSerialized] private float turretAddXrot;
		[SerializeField]		private float turretMaxXrot = 1.5f;
		[NonSerialized] public PlayerEntity pentity;
		[NonSerialized] float projBaseSpeed;
		[NonSerialized] float projLife = 8f;
		[NonSerialized] float projDrag;
		[NonSerialized] public bool botCanHitTarget = false;
		protected float aimPosLimitDownY = -10;
		public float enemyFireAheadCoef = 1;
		public Transform aimPosTF;

		[NonSerialized] internal Transform tf;

		private bool _isFiring;
		internal float xmove;
		internal float ymove;
		[NonSerialized] public bool isPanning = false;
		public bool isPanningEnabled = true;

		[NonSerialized] public Vector2 mousePos = new Vector2(0f, 0f);
		[NonSerialized] protected Ray ray;
		Vector3 _aimPos = Vector3.zero;
		Vector3 rotateTowardPos;
		[NonSerialized]		protected float damageUpgrade = 0;
		protected int layerMask;
		/// <summary>
		/// A minion's getter reports its owner car gun's state. The setter still writes only this
		/// gun's own field.
		/// </summary>
		public bool isFiring {
			get {
				if (pentity.isMinion)
					return pentity.minion.ownerCar.gun.isFiring;
				return _isFiring;
			}
			set => _isFiring = value;
		}

		/// <summary>
		/// The setter also moves aimPosTF, so that transform must exist (it is created in Awake)
		/// before anything assigns aimPos.
		/// </summary>
		public Vector3 aimPos {
			get {
				if (pentity.isMinion)
					return pentity.minion.ownerCar.gun.aimPos;

				return _aimPos;
			}
			set {
				_aimPos = value;
				aimPosTF.position = _aimPos;
			}
		}

		public GunTurret turret;
		private bool _isEnabled;
		Quaternion targetRotation;
		[NonSerialized]		public float timeOfLastShot;
		/// <summary>
		/// The aim marker is a new, unparented scene object, so it does not move with the gun.
		/// </summary>
		void Awake() {
			aimPosTF = new GameObject(name + " aimPosTF").transform;
		}

		[NonSerialized]		public Vector3 shootDir;

		
		
		
		public bool isEnabled {
			get {
				return _isEnabled;
			}
			set {
				_isEnabled = value;
			}
		}
		

		/// <summary>
		/// When the scene is not a play level, this component destroys itself before pentity is
		/// set, so nothing else here may run afterwards. The fallback stores an mgSoldier in
		/// pentity and takes its Rigidbody directly.
		/// </summary>
		public void init() {
			g = Game.s;
			turret = GetComponent<GunTurret>();
			if (turret) {
				tf = turret.aimDummyTF;
			}
			else if (rotateObj != null) {
				tf = rotateObj.transform;
				useRotateObj = true;
			}
			else {
				tf = transform;
			}
			if (!g.isPlayLevel) {
				Destroy(this);
				return;
			}
			pentity = tf.GetComponentInParent<PlayerEntity>();
			if (pentity != null) {
				player = pentity.player;
				rb = pentity.rb;
			} else {
				player = (pentity = GetComponentInParent<mgSoldier>()).player;
				rb = pentity.GetComponent<Rigidbody>();
			}
			reset();
			setType(0);

			cacheBallisticParams();

			// Guns on pickups start disabled, which makes Update and doLateUpdate return at once.
			if (pentity.isPickUp) {
				isEnabled = false;
				
			}
			else {
				isEnabled = true;
			}
		}

		
		void setType(int newTypeNum) {
			curWeaponNum = newTypeNum;
		}

		/// <summary>
		/// projLife keeps its default of 8 and speed and drag stay 0 whenever the prefab lacks the
		/// matching component.
		/// </summary>
		void cacheBallisticParams() {
			if (weaponLauncher == null || weaponLauncher.projectilePrefab == null)
				return;

			var proj = weaponLauncher.projectilePrefab.GetComponent<mgProjectile>();
			if (proj != null) {
				projBaseSpeed = proj.speed;
				projLife = proj.life;
			}

			var rb = weaponLauncher.projectilePrefab.GetComponent<Rigidbody>();
			if (rb != null)
				projDrag = rb.linearDamping;
		}


		public void reset() {
			isFiring = false;
			if (pentity != null && player != null && player.isClient) {
				setPanning(false);
			}
		}
		/// <summary>
		/// Remote human players' guns return here, so they are moved only by showFire and not by
		/// local aiming. A paused or frozen client also skips all gun logic.
		/// </summary>
		void Update() {
			if (!isEnabled)
				return;
			if (player.isClient) {
				if(Game.s.pauseMenuVisible) {
					return;
				}
				if(g.client.cFreezeMode > 0) {
					return;
				}
			} else if (!player.isBot) {
				return;
			}

			useRealGuns = curGunController != null && curGunController.GetType() == typeof(RealGunController);
			if (useRealGuns) {
				shootDelay = (curGunController as RealGunController).shootDelay;
			} else {
				// For example, baseShootDelay 0.5, an upgrade of 10 and an influence of 2 give a
				// bonus of 0.2 and a delay of 0.3. The result never drops below 0.1 s.
				float rechargeBonus = pentity.gunRechargeUpgrade * GameData.s.settings.rechargeGunUpgradeInfluence * .01f;
				float delr = pentity.baseShootDelay - rechargeBonus;
				shootDelay = Mathf.Clamp(delr, .1f, float.PositiveInfinity);
			}
			
			if(!player.isBot && player.isInCar) {
				// For example, with a coefficient of 0.01 and 40 turbo juice, 0.6 s is added to
				// the delay between shots.
				shootDelay += (100-player.drivingCar.turboJuice)*shootDelayTurboJuiceCoef;
			}
			if(player.isAlive) { 
			if (player.isBot && isFiring) {
				if(isShootController) {
					botAttemptShoot();
				}		
				
				
				
			}
			}

			if (player.isClient) {
				if(mouseAimEnabled) {
					// The input gate only cancels panning here; the fire button is still read
					// through InputManager.
					bool mouseInputBlocked = Zalritor.UI.Modal.GameplayInputGate.IsBlockedForCurrentGame;
					if (InputManager.s.GetShooting() && canShoot()) {
						if(!isFiring) {
							isFiring = true;
							if(isShootController) {
								// The coroutine is started and stopped by the same name string, so
								// StopCoroutine can find the running instance.
								StartCoroutine("shootRepeating");
							}
						}
					} else {
						if(isFiring) {
							isFiring = false;
							if(isShootController) {
								StopCoroutine("shootRepeating");
							}
						}
					}
					
					if (mouseInputBlocked) {
						if (isPanning) setPanning(false);
					} else if (isPanningEnabled) {
						// In a jet with a cockpit, C toggles panning. Otherwise panning lasts
						// while the right mouse button is held.
						if (g.client.isInCar && g.client.drivingCar.pentityType == PentityType.Jet &&
						g.client.drivingCar.jetParams.cockpitEnabled &&
						Input.GetKeyDown(KeyCode.C)) {
							setPanning(!isPanning);
						} else {
							bool panKeyDown = Input.GetMouseButtonDown(1);
							bool panKeyUp = Input.GetMouseButtonUp(1);
							if (panKeyDown) {
								setPanning(true);
							} else if (panKeyUp) {
								setPanning(false);
							}
						}
					}
				}
			}
			doLateUpdate();
		}

		bool canShoot() {
			return curGunController == null || curGunController.CanShoot();
		}

		/// <summary>
		/// Reads g.client, so this needs a local client. A jet with a cockpit swaps to the cockpit
		/// view and its near clip plane. Any other car locks the cursor and clears the mouse delta.
		/// The centred reticle follows the panning state.
		/// </summary>
		public void setPanning(bool isPanning) {
			this.isPanning = isPanning;
			if(g.client.isInCar) {
				if(g.client.drivingCar.pentityType == PentityType.Jet) {
					if (g.client.drivingCar.jetParams.cockpitEnabled) {
						CarCam.s.viewModeCockpit = isPanning;
						if(isPanning) {
							g.cam.nearClipPlane = g.client.drivingCar.carCam.panningNearClip;
						}else {
							g.cam.nearClipPlane = g.carCam.nearClip;
						}
						g.client.drivingCar.cockpit.gameObject.SetActive(isPanning);
					}
					
				} else {
					Cursor.lockState = isPanning ? CursorLockMode.Locked : (CursorLockMode.None);
					mousePos = Vector2.zero;
				
				}
			}
			if(CarCam.s) { 
				if(!CarCam.s.viewModeCockpit) {
					CarCam.s.viewModeAimed = isPanning;
				}
			}
			CanvasGame.s.centeredReticle.SetActive(isPanning);
			
		}
		/// <summary>
		/// Writes aimPos and may write isFiring. Bot minions return early because they reuse their
		/// owner's aim.
		/// </summary>
		void updateAim() {
			if(player.isClient) {
                if(Game.s.pauseMenuVisible) {
                    return;
                }
				if(g.client.cFreezeMode > 0) {
					return;
				}
            }
			if (player.isBot && player.curEntity.isMinion)
				return;
			
			targetRotation = Quaternion.identity;
			// With no brain target, bots fall back to the local client's entity.
			PlayerEntity enemy = (player.isBot && pentity.botBrain != null) ? pentity.botBrain.target : null;
			if(enemy == null && g.hasClient) {
				enemy = g.client.curEntity;
			}
			
			// ballistics
			if(enemy != null && enemy.tf != null && player.isBot && pentity.isTrackingPlayer) {
				// Bots start each frame not firing, and only the checks below switch firing back
				// on.
				isFiring = false;
				botCanHitTarget = false;
				if (player.botIsFinished) {
					return;
				}
				if (enemy.isSpawnProtectable && enemy.player.secsSinceKilled < GameData.s.settings.spawnProtectionSecs) {
					return;
				}
				float distToEnemy = Vector3.Distance(tf.position,enemy.tf.position);

				if (enemy.isAlive) {
					// pathDiff is the client's path index minus the bot's. For a negative value
					// the bot is slowed by 0.0003 per step, so -100 gives 0.97, with a floor of
					// 0.95. Race bots fire only 1 to 9 path steps away, on a roll under 90 that
					// scales with distance times health. At distance 30 and health 100 that is a
					// 3% chance.
					if (g.hasClient && pentity != null && pentity.isVehicle && pentity.player.drivingCar.isRaceBot) {
						int pathDiff = g.client.drivingCar.curPathNum - pentity.curPathNum;
						int pathDist = Mathf.Abs(pathDiff);
						float maxPathDist = 10f;
						float minPathDist = .5f;
						if (pathDiff < 0) {
							float slowCoef = 1f + pathDiff * .0003f;
							if (slowCoef < .95f) {
								slowCoef = .95f;
							}
							pentity.rb.linearVelocity *= slowCoef;
						}
						if (pathDist > minPathDist && pathDist < maxPathDist && Random.Range(0f, distToEnemy * pentity.health) < 90f) {
							isFiring = true;
						}
					} else if (Game.s.cFrameFixed % pentity.botBrain.shootPlayerFreq == 0) {
						float fireDist = pentity.botBrain.fireDist * (1f + pentity.botBrain.anger * .2f);
						if (distToEnemy <= fireDist && pentity.isTrackingPlayer && Random.value < (pentity.botBrain.anger + pentity.botBrain.minAnger) * .1f) {
							Vector3 toEnemy = enemy.tf.position - tf.position;
							if (Mathf.Abs(Vector3.Angle(pentity.tf.forward, toEnemy.normalized)) < pentity.shootingRangeAngle) {
								// With onlyShootInViewOfClient set, the bot must stand in front of
								// its target.
								if (!pentity.botBrain.onlyShootInViewOfClient || enemy.tf.InverseTransformPoint(pentity.tf.position).z > 0f) {
									bool lineBlocked = false;
									// Any collider on the line-of-sight mask between the
									// pulled-back muzzle and a point one unit above the enemy
									// blocks the shot.
									Vector3 losOrigin = firePoint.position - tf.forward * .8f;
									Vector3 losDir = enemy.tf.position + Vector3.up - firePoint.position;
									foreach (RaycastHit losHit in Physics.RaycastAll(new Ray(losOrigin, losDir.normalized), distToEnemy, GameData.s.settings.lineOfSightMask, QueryTriggerInteraction.Ignore)) {
										if (losHit.collider) {
											lineBlocked = true;
											break;
										}
									}
									if (!lineBlocked) {
										isFiring = true;
									}
								}
							}
						}
					}
				}

				Vector3 enemyVel = enemy.rb.linearVelocity;
				float distAheadCoef = enemyFireAheadCoef;
				
				// Enemies moving slower than 2 get no lead.
				if(enemy.curVelMag<2) {
					distAheadCoef = 0;
				}
				
				Vector3 normalAim = enemy.bestShotPos;

				if (pentity.botBrain.bellyShotActive)
					normalAim = new Vector3(normalAim.x, enemy.tf.position.y, normalAim.z);


				// The lead grows with both speed and distance. For example, speed 10 at distance
				// 50 with a coefficient of 1 moves the aim 500 units along the velocity. The
				// height is then replaced by the shot point's y plus the brain's offsets.
				Vector3 cheatyAim = normalAim + enemyVel * distToEnemy * distAheadCoef +
				                    enemy.tf.forward * distToEnemy * distAheadCoef;
				
				cheatyAim = cheatyAim.newY(normalAim.y + pentity.botBrain.aimOffsetY +  pentity.botBrain.offsetYDistCoef * distToEnemy);
				
				// The shooter's own speed magnitude is added to the projectile speed before
				// solving.
				float muzzleSpeed = projBaseSpeed * pentity.botBrain.bulletVelocityCoef + (rb != null ? rb.linearVelocity.magnitude : 0f);    // use launcher speed + vehicle

				var query = new Zalritor.Core.Math.BallisticQuery {
					firePos                 = firePoint.position,
					muzzleSpeed             = muzzleSpeed,
					gravity                 = Physics.gravity,
					targetPos               = normalAim,
					targetVel               = enemyVel,
					targetAccel             = Vector3.zero,
					maxElevationDeg         = (turret != null) ? turret.shaftClampXrot : 89f,
					projectileLife = projLife,
					linearDrag              = projDrag,
					preferLowArc            = true
				};
				var result = Zalritor.Core.Math.BallisticSolver.Solve(ref query);

				botCanHitTarget = result.canHit;

				// Blend skill toward perfect aim if wanted (0 = never, 1 = perfect)
				float aimSkill = Mathf.Clamp01(pentity.botBrain.aimSkill);
				if (result.canHit) {
					aimPos = Vector3.Lerp(cheatyAim, result.aimPoint, aimSkill);
					aimPos += Game.getRndVector(pentity.botBrain.badAim * distToEnemy * 0.001f * (1f - aimSkill));
				} else {
					// With no ballistic solution, the bot holds fire even if the checks above
					// allowed it.
					isFiring = false;
					aimPos = cheatyAim;
				}
			} else {
				ray = new Ray(tf.position, tf.forward);
				if(mouseAimEnabled) {

					// Panning in a non-jet vehicle steers tf straight from mouse deltas. A turret
					// builds pitch from its shaft's current angle, and yaw only from this frame's
					// delta.
					if (isPanning && pentity.isVehicle && (pentity as mgCar).pentityType != PentityType.Jet) {  // turrets only
						if(isFiring) {
							CanvasGame.s.centeredReticle.SetActive(true);
						}
						mousePos = new Vector2(-Input.GetAxis("Mouse X"), -Input.GetAxis("Mouse Y"));
						if(turret) {
							targetRotation = Quaternion.Euler((turret.shaftObj.transform.localRotation.eulerAngles.x + mousePos.y * panSensitivity), -mousePos.x * panSensitivity, 0);
							
						} else {
							targetRotation = Quaternion.Euler((tf.localRotation.eulerAngles.x + mousePos.y * panSensitivity), (tf.localRotation.eulerAngles.y - mousePos.x * panSensitivity), 0);
							
							
							
						}
						
						
						tf.localRotation = targetRotation;
						
						ray = new Ray(tf.position, tf.forward);
						
						
					} else {
						turretAddXrot = 0;
						
						if(player.isInCar) {
                            // In a car the ray goes through the aim cursor on screen; on foot it
                            // runs from the camera centre straight ahead.
                            ray = g.cam.ScreenPointToRay(InputManager.s.GetAimPos());
						} else {
							ray.origin = g.cam.transform.position;
							ray.direction = g.cam.transform.forward;
						}
						
						
					}
				}
			}
			
			// Tanks aim at a fixed distance along the ray (10000 while panning) and skip the scene
			// raycast.
			if(player.isClient) {
				if(player.isInCar && player.drivingCar.isTank) {
					if(isPanning) {
						aimPos = ray.GetPoint(10000);
					} else {
						aimPos = ray.GetPoint(tankAimForwardDist);
					}
					return;
				}
				

				// The client's gun turns toward this far point. aimPos, used for shooting, is then
				// narrowed to the nearest surface hit.
				rotateTowardPos = ray.GetPoint(1000);

				aimPos = rotateTowardPos;


				// Hits are sorted nearest first, and colliders under the client's root or on this
				// entity are ignored. The loop stops at the first hit in front of the entity. Hits
				// behind it still overwrite aimPos while the search goes on.
				var hits = Physics.RaycastAll(ray, float.PositiveInfinity, GameData.s.settings.bulletLayerMask, QueryTriggerInteraction.Ignore)
					.OrderBy(h => h.distance).ToArray();
				if(hits.Length == 0) {
					if(player.isInCar && player.drivingCar.isTank) {
						if(isPanning) {
							aimPos = ray.GetPoint(10000);
						} else {
							aimPos = ray.GetPoint(tankAimForwardDist);
						}
						return;
					}
				}
				foreach(var h in hits) {
					if(h.collider && h.collider.transform.root != g.client.curEntity.tf && h.collider.transform != pentity.tf) {
						aimPos = h.point;
						if(pentity.tf.InverseTransformPoint(aimPos).z >= 0) {
							break;
						}
					}
				}
				
			}
		}
		/// <summary>
		/// Any axis not listed falls back to world up.
		/// </summary>
		Vector3 getLocalRotAxis(Transform localTF,Axis axis) {
			Vector3 returnLocalAxis = Vector3.up;
			switch(axis) {
				case Axis.Forward:
					returnLocalAxis = localTF.forward;
					break;
				case Axis.Right:
					returnLocalAxis = localTF.right;
					break;
				case Axis.Up:
					returnLocalAxis = localTF.up;
					break;
			}
			return returnLocalAxis;
		}
		/// <summary>
		/// This is called at the end of Update, not from Unity's LateUpdate. Bots turn toward
		/// aimPos at speedRotOther. The client turns toward rotateTowardPos at speedRotClient.
		/// </summary>
		void doLateUpdate() {
			if (!isEnabled)
				return;
			if(player.isAlive) {
				if(player.isBot || player.isClient) {
					if(isAimController) {
						updateAim();
					}
				}
			}
			
			Vector3 aimPos = this.aimPos;
			float rotSpeed = speedRotOther;
			if (player.isClient) {
				aimPos = rotateTowardPos;
				rotSpeed = speedRotClient;
			}
			// Rotate to face player
			if(!isPanning) {
				// The entity's rotation is changed only to work out the target rotation, and it is
				// put back at the end.
				Quaternion oldRot = pentity.tf.rotation;
				if(useRotateObj) {
					pentity.tf.LookAt(aimPos);
					pentity.tf.localEulerAngles = new Vector3(0, pentity.tf.localEulerAngles.y, 0);
					targetRotation = Quaternion.LookRotation((aimPos - tf.position),getLocalRotAxis(tf, rotateObjAxis));
				} else {
					targetRotation = Quaternion.LookRotation((aimPos - tf.position), pentity.tf.up);
					
					targetRotation.eulerAngles = new Vector3(targetRotation.eulerAngles.x, targetRotation.eulerAngles.y, pentity.tf.rotation.eulerAngles.z);
				}
				// For example, speedRotClient 45 at 60 fps gives a factor of 0.75, closing most of
				// the gap each frame.
				tf.rotation = Quaternion.Slerp(tf.rotation ,targetRotation ,Time.deltaTime * rotSpeed);

				
				// Clamp Z
				tf.localEulerAngles = new Vector3(tf.localEulerAngles.x,tf.localEulerAngles.y,0);
				pentity.tf.rotation = oldRot;
			}
		}

		public GunController curGunController { get; set; }

		/// <summary>
		/// Bots fire through BotManager's verdict. When the verdict is not Fire, timeOfLastShot is
		/// back-dated so the next try comes after the jitter. For example, a delay of 1 and a
		/// jitter of 0.2 allow another attempt 0.2 s later.
		/// </summary>
		public void botAttemptShoot() {
			float elapsed = Time.time - timeOfLastShot;   
			if (!isShootController || elapsed < shootDelay)
				return;

			if (BotManager.s != null && player != null && player.isBot) {
				var enemyForJudge = (pentity != null && pentity.botBrain != null) ? pentity.botBrain.target : null;
				if (enemyForJudge == null && g.hasClient) enemyForJudge = g.client.curEntity;
				float dist = (enemyForJudge != null && enemyForJudge.tf != null) ? Vector3.Distance(tf.position, enemyForJudge.tf.position) : 0f;

				var verdict = BotManager.s.JudgeBotShot(player.teamName, dist);
				float jitter;
				switch (verdict) {
					case Zalritor.Core.Math.BotFireVerdict.Fire:      Shoot(); return;
					case Zalritor.Core.Math.BotFireVerdict.BurstTap:  jitter = Random.Range(0.15f, 0.35f); break;
					default:                                         jitter = Random.Range(0.5f, 1.1f);   break;
				}
				timeOfLastShot = Time.time - shootDelay + jitter;
				return;
			}

			Shoot();
		}


		/// <summary>
		/// The inner wait also honours shots fired through other paths. The delay between loops is
		/// captured once when firing starts.
		/// </summary>
		IEnumerator shootRepeating() {
			int numShots = 0;
			
			float adjustedShootDelay = shootDelay;

			if (!player.isAlive) {
				print("player is DEAD so cannot shoot!");
			}
			while(player.isAlive && isFiring) {
				Vector3 firePos = firePoint.position;
				if (!turret) {
					// pull ray origin further back from firePoint to avoid firing through the nose mesh
					firePos += firePoint.position - tf.forward * firePointRetract;
				}
				shootDir = (aimPos - firePos).normalized;

				while (Time.time - timeOfLastShot < shootDelay) {
					yield return null;
				}

				Shoot();
				
				numShots++;
				yield return new WaitForSeconds(adjustedShootDelay);
			}
		}
		
		/// <summary>
		/// Records the shot time that botAttemptShoot and shootRepeating rate-limit against. Only
		/// the local client in multiplayer sends the aim and direction out for others to replay.
		/// </summary>
		public void Shoot() {
			timeOfLastShot = Time.time;
			shootDir = (aimPos - firePoint.position).normalized;
			
			
			// send to network if client
			if(Game.isMultiplayer && player.isClient) {
				g.client.netPlayer.showFireAim(aimPos, shootDir);
			}
			player.timeOfLastActivity = Time.time;

			if(curGunController != null && curGunController.GetType() == typeof(RealGunController)) {
				(curGunController as RealGunController).Shoot(this, shootDir);
			} else {
				weaponLauncher.Shoot(this,shootDir);
			}
			if(turret != null) {
				turret.recoilTurret();
			}
				
		}


		/// <summary>
		/// Replays a shot without spending ammo or broadcasting it. A null direction is derived
		/// from the aim point for the controller but passed on to the launcher as null.
		/// </summary>
		public void showFire(Vector3 _aimPos,Vector3? dir) {
			aimPos = _aimPos;
			if(curGunController != null) {
				curGunController.showFire(this, dir ?? (_aimPos - firePoint.position).normalized);
			}
			weaponLauncher?.Shoot(this, dir);
			timeOfLastShowFire = Time.time;
			if(turret){
				turret.recoilTurret();
			}
		}
	}
}
