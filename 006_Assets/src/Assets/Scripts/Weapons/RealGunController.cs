using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// A gun that fires its own shells instead of the entity's WeaponLauncher (mgGun.Shoot hands it the shot),
	/// at its own rate (mgGun reads shootDelay).
	/// </summary>
	public class RealGunController : GunController {
		public float shootDelay = 0.15f;

		public void Shoot(mgGun gun, Vector3 dir) {
			showFire(gun, dir);
			if (!projectile) {
				return;
			}
			Transform from = firePoint ? firePoint : gun.firePoint;
			GameObject obj = Instantiate(projectile.gameObject, from.position, Quaternion.LookRotation(dir));
			mgProjectile proj = obj.GetComponent<mgProjectile>();
			proj.doDamage = gun.player.isClient || gun.player.isBot;
			proj.fire(gun.player, obj, false, dir);
		}
	}
}
