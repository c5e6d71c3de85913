using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// A fired shell. WeaponLauncher (and the real guns, grenades) spawn it and call fire(); it flies on its Rigidbody,
	/// sweeps the path it flew each physics step and explodes on the first collider in the way, or where it is when
	/// its life runs out. The shooter's own shells (doDamage) hurt what they hit through RPCdoDamage, which the
	/// victim's side (or the master, for bots) applies.
	/// The static fields are the QA read-back of CheatRegistry's "getShellProbe".
	/// </summary>
	[RequireComponent(typeof(Rigidbody))]
	public class mgProjectile : MonoBehaviour {
		public static float lastTravelDist = -1f;	// from the fire point to where the last shell exploded
		public static float lastFireTime = -1f;
		public static int qaFireCount;
		public static int qaExplodeCount;

		public float speed = 100f;
		public float life = 8f;
		public float damage = 10f;
		public float impactForce = 10f;
		public GameObject explosionPrefab;
		public GameObject splashPrefab;
		[System.NonSerialized] public bool doDamage;
		[System.NonSerialized] public Player player;
		[System.NonSerialized] public Rigidbody rb;

		Transform tf;
		Vector3 firePos;
		Vector3 prevPos;
		bool fired;
		bool exploded;

		void Awake() {
			tf = transform;
			rb = GetComponent<Rigidbody>();
		}

		/// <summary>Launch along dir; without one, toward the owner's aim (or straight out of the camera).</summary>
		public void fire(Player owner, GameObject obj, bool rayFromCamera, Vector3? dir) {
			player = owner;
			tf = obj.transform;
			Vector3 flyDir;
			if (dir != null) {
				flyDir = dir.Value;
			} else if (rayFromCamera) {
				flyDir = Game.s.cam.transform.forward;
			} else {
				flyDir = owner.curEntity.gun.aimPos - tf.position;
			}
			flyDir.Normalize();
			tf.rotation = Quaternion.LookRotation(flyDir);
			// muzzle speed plus the launcher's own speed, as the bots' ballistic aim reckons it (mgGun.updateAim)
			Rigidbody ownerRb = owner.curEntity.rb;
			rb.linearVelocity = flyDir * (speed + (ownerRb != null ? ownerRb.linearVelocity.magnitude : 0f));
			firePos = prevPos = tf.position;
			fired = true;
			lastFireTime = Time.time;
			qaFireCount++;
			Invoke("lifeOver", life);
		}

		void FixedUpdate() {
			if (!fired || exploded) {
				return;
			}
			Vector3 step = tf.position - prevPos;
			if (step.sqrMagnitude > 0f) {
				RaycastHit nearest = default(RaycastHit);
				foreach (RaycastHit h in Physics.RaycastAll(new Ray(prevPos, step), step.magnitude, GameData.s.settings.bulletLayerMask, QueryTriggerInteraction.Ignore)) {
					if (!isOwn(h.collider) && (nearest.collider == null || h.distance < nearest.distance)) {
						nearest = h;
					}
				}
				if (nearest.collider != null) {
					impact(nearest.collider, nearest.point);
					return;
				}
			}
			prevPos = tf.position;
		}

		bool isOwn(Collider col) {
			if (col.GetComponentInParent<mgProjectile>() != null) {
				return true;
			}
			if (player == null) {
				return false;
			}
			Transform root = col.transform.root;
			return (player.curEntity && root == player.curEntity.tf.root) || (player.soldier && root == player.soldier.tf.root);
		}

		void impact(Collider col, Vector3 point) {
			Vector3 impactDir = rb.linearVelocity.normalized;
			PlayerEntity victim = col.GetComponentInParent<PlayerEntity>();
			if (doDamage) {
				if (victim != null && victim.player && victim.player != player) {
					hurt(victim, col, point, impactDir);
				} else if (victim == null) {
					Rigidbody hitRb = col.GetComponentInParent<Rigidbody>();
					if (hitRb != null) {
						hitRb.AddForceAtPosition(impactDir * impactForce, point, ForceMode.Impulse);
					}
					if (SoccarBall.s && hitRb == SoccarBall.s.rb && player.isClient) {
						SoccarBall.s.clientBulletHit();
					}
				}
			}
			explode(point, explosionPrefab);
		}

		void hurt(PlayerEntity victim, Collider col, Vector3 point, Vector3 impactDir) {
			if (!victim.isAlive) {
				return;
			}
			if (Game.playMode == PlayMode.Arena && victim.player.teamName == player.teamName) {
				return;	// no friendly fire between teams
			}
			Vector3 relativePos = point - victim.tf.position;
			victim.assignRecentHitInfo(relativePos, rb.linearVelocity);
			if (victim.GetComponent<RigAssembly>() != null) {
				victim.bulletForce(impactDir, point, col, this);
			} else if (!victim.ignoreBulletForce && victim.rb != null) {
				victim.rb.AddForceAtPosition(impactDir * impactForce, point, ForceMode.Impulse);
			}
			float dmg = damage * victim.armorCoef;
			// the victim's side (the master for bots) applies it and announces health and kill; offline the NoOp
			// provider runs the RPC here, as PUN's offline mode does
			mgNetPlayer sender = player.isBot || !player.netPlayer ? (Game.s.hasClient ? Game.s.client.netPlayer : null) : player.netPlayer;	// bots live on the master, beside its client
			if (sender) {
				sender.photonView.RPC("RPCdoDamage", PhotonTargets.All, player.photonID, victim.player.photonID, -dmg, relativePos, PlayerEntity.InjuryCause.Projectile);
			} else {
				victim.addHealth(-dmg, PlayerEntity.InjuryCause.Projectile);
				victim.showDamageBlast(player.curEntity, this, point);
			}
		}

		void lifeOver() {
			explode(tf.position, explosionPrefab);
		}

		/// <summary>The shell went into water (Lake): it ends there with a splash.</summary>
		public void splash() {
			explode(tf.position, splashPrefab);
		}

		void explode(Vector3 pos, GameObject fx) {
			if (exploded) {
				return;
			}
			exploded = true;
			CancelInvoke("lifeOver");
			lastTravelDist = Vector3.Distance(firePos, pos);
			qaExplodeCount++;
			if (fx) {
				Instantiate(fx, pos, Quaternion.identity);
			}
			Destroy(gameObject);
		}
	}
}
