/*
 * Fires one shot for an mgGun: it spends ammo, spawns a team-coloured muzzle flash, a projectile,
 * an ejected shell casing and a gun sound. It is driven by mgGun.Shoot for local shots and by
 * mgGun.showFire for replayed ones. Ammo only limits the local client. InfinityAmmo and non-client
 * players reset the count to 1 before every shot. An empty client gun calls reload, which zeroes
 * the ammo, updates the HUD and schedules refillAmmo two seconds later to restore AmmoMax and
 * clear the reload flag.
 */
using UnityEngine;
using UnityEngine.Serialization;
using Zalritor.UI;

namespace Zalritor {
	[RequireComponent(typeof(AudioSource))]
	public class WeaponLauncher : MonoBehaviour {
		public AudioClip reloadSnd;
		public GameObject projectilePrefab;		// Projectile
		public int cAmmo = 10;
		private GameObject target;
		public bool raycastFromCamera;
		public int AmmoMax = 10;

		public float ShellLifeTime = 4f;
		public float shellScale = 1.5f;
		public int ShellOutForce = 300;
		public bool InfinityAmmo;
		public GameObject shellObj;
		public GameObject Muzzle;
		public GameObject[] MuzzleColors;
		public float MuzzleLifeTime = 2f;


		private AudioSource asrc;

		public float turboJuiceCost = 1f;



		public AudioClip[] gunSounds;
		public float gunSoundsVol = 0.5f;
		public float recoilForceMag;
		private Transform tf;

		private Game g;
		private Collider[] entityColliders;
		/// <summary>
		/// Forces the audio source to full 3D with no Doppler pitch shift, but only when it is
		/// looked up or added here.
		/// </summary>
		void Awake() {
			tf = transform;
			if(!asrc) {
				asrc = GetComponent<AudioSource>();
				if(!asrc) {
					asrc = gameObject.AddComponent<AudioSource>();
				}
				asrc.dopplerLevel = 0;
				asrc.spatialBlend = 1;
			}
		}

		/// <summary>
		/// Blocks repeat reloads, so a held trigger on an empty gun cannot stack several pending
		/// refillAmmo invokes.
		/// </summary>
		bool isReloading = false;
		

		public void reload(mgGun gun) {
			if(isReloading) {
				return;
			}
			if(gun.player.soldier) {
				gun.player.soldier.reloadGunAnim();
			}
			isReloading = true;
			cAmmo = 0;
			CanvasGame.s.ammoTxt.text = cAmmo.ToString();
			if (GameUIBridge.s) GameUIBridge.s.SetAmmo(cAmmo);
			if(reloadSnd) {
				asrc.PlayOneShot(reloadSnd);
			}
			// Invoke finds the method by its name string, so renaming refillAmmo would silently
			// stop ammo from ever refilling.
			Invoke("refillAmmo", 2f);
		}

		private void refillAmmo() {
            cAmmo = AmmoMax;
			CanvasGame.s.ammoTxt.text = cAmmo.ToString();
			if (GameUIBridge.s) GameUIBridge.s.SetAmmo(cAmmo);
			isReloading = false;
            

        }
		
		public void Shoot(mgGun gun,Vector3? dir)
		{
			if(gun==null) {
				return;
			}
			
			
			g = Game.s;
			// The aim point is taken into the muzzle's local space. A z below 0.4 means the target
			// is behind or almost touching the muzzle, and the projectile spawn is then pulled 0.4
			// units back along the muzzle's forward axis.
			Vector3 aimPosLocal = gun.firePoint.InverseTransformPoint(gun.aimPos);
			// After this, the decrement below leaves 0, so bots, remote players and infinite-ammo
			// guns never run dry or reload.
			if(InfinityAmmo || !gun.player.isClient) {
				cAmmo = 1;
			}
			
			if(cAmmo > 0) {
				// This camera distance is used only to skip spawning shell casings when the shot
				// is 60 or more units from the camera.
				float camDist = Vector3.Distance(tf.position,g.cam.transform.position);
				
				cAmmo--;
				if(!InfinityAmmo && gun.player==g.client) {
					CanvasGame.s.ammoTxt.text = cAmmo.ToString();
					if (GameUIBridge.s) GameUIBridge.s.SetAmmo(cAmmo);
				}
				

				
				
				
				// Muzzle
				if(MuzzleColors.Length > 0) {
					if(gun.player.teamName == "blue") {
						Muzzle = MuzzleColors[0];
					} else {
						Muzzle = MuzzleColors[MuzzleColors.Length - 1];
					}
				}
				
				if(Muzzle) {
					GameObject muzzleObj = (GameObject)Instantiate(Muzzle,gun.firePoint.position,tf.rotation);
					muzzleObj.transform.parent = gun.firePoint;
					muzzleObj.transform.LookAt(gun.aimPos);
					Destroy(muzzleObj, MuzzleLifeTime);
				}



				// Projectiles
				if(projectilePrefab) {
					Vector3 firePointPos = gun.firePoint.position;

					if (aimPosLocal.z < 0.4f)
						firePointPos -= gun.firePoint.forward * 0.4f;

					GameObject projFab = (GameObject)Instantiate(projectilePrefab,firePointPos,Quaternion.identity);
					mgProjectile proj = projFab.GetComponent<mgProjectile>();
					// This is an exact type match, so subclasses of ArmControllerScript keep the
					// prefab's own speed and damage.
					if(gun.curGunController && gun.curGunController.GetType() == typeof(ArmControllerScript)) {
						ArmControllerScript controller = (ArmControllerScript)gun.curGunController;
						proj.speed = controller.ShootSettings.bulletVelocity;
						proj.damage = controller.ShootSettings.damage;
					}
					// Only the local client's and bots' projectiles deal damage, so a hit is not
					// applied a second time on each machine that replays the shot.
					if(gun.player == g.client || gun.player.isBot) {
						proj.doDamage = true;
					}
					// A null direction becomes zero only for LookAt. NormalizeFireDir turns it
					// back into null before it reaches the projectile.
					if(dir == null) {
						dir = Vector3.zero;
					}
					projFab.transform.LookAt(projFab.transform.position+dir.Value,Vector3.up);
					proj.fire(gun.player, projFab,raycastFromCamera && gun.player.isClient, NormalizeFireDir(dir));
					// The recoil impulse pushes the driven car opposite to the projectile's
					// facing.
					if(gun.player.isInCar) {
						gun.player.drivingCar.rb.AddForce(-projFab.transform.forward*recoilForceMag,ForceMode.Impulse);
					}
					// ignore own collisions
					if(proj.rb != null) {
						Collider projCol = proj.rb.GetComponent<Collider>();
						foreach(Collider col in proj.player.curEntity.colliders) {
							if(col.enabled) {
								Physics.IgnoreCollision(projCol,col);
							}
						}
					}
				}
				

				// Shell
				if(shellObj && camDist<60) {
					// Casings spawn one unit up and one unit right of the launcher. They inherit
					// the gun's velocity, then get an outward push along that offset plus random
					// scatter.
					Vector3 shellOffset = tf.up*1f + tf.right*1f;
					GameObject shellFab = (GameObject)Instantiate(shellObj,tf.position+shellOffset,Random.rotation);
					shellFab.transform.localScale = new Vector3(shellScale,shellScale,shellScale);
					Rigidbody srb = shellFab.GetComponent<Rigidbody>();
					srb.linearVelocity = gun.rb.linearVelocity;
					srb.AddForce((shellOffset*2f + Game.getRndVector(1f))*ShellOutForce);
					Destroy(shellFab.gameObject,ShellLifeTime);
				}
				

				// Play Shoot Sound
				if(gunSounds.Length >0) {
					if(asrc) {
						asrc.PlayOneShot(gunSounds[Random.Range(0,gunSounds.Length)],g.sfxVol*gunSoundsVol);
					}
				}
			}else if(gun.player.isClient) {
				reload(gun);
			}

			

			
			
		}

		/// <summary>
		/// Treats both null and a zero vector as "no direction", so callers only ever receive a
		/// usable direction or null.
		/// </summary>
		public static Vector3? NormalizeFireDir(Vector3? dir) {
			return (dir != null && dir.Value != Vector3.zero) ? dir : null;
		}
	}
}
