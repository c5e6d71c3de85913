using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// A hand-held gun of a soldier (Gunventory swaps them and hands the current one to mgGun.curGunController).
	/// It names the shell it fires, may hold fire, and shows a remote player's shot with its muzzle flash.
	/// </summary>
	public class GunController : MonoBehaviour {
		public mgProjectile projectile;	// the shell prefab this gun fires
		public Transform firePoint;
		public GameObject muzzleFlash;
		public float muzzleFlashDur = 0.05f;

		protected virtual void Awake() {
			if (muzzleFlash) {
				muzzleFlash.SetActive(false);
			}
		}

		public virtual bool CanShoot() {
			return isActiveAndEnabled;
		}

		public virtual void showFire(mgGun gun, Vector3 dir) {
			if (!muzzleFlash) {
				return;
			}
			if (dir != Vector3.zero) {
				muzzleFlash.transform.rotation = Quaternion.LookRotation(dir);
			}
			muzzleFlash.SetActive(true);
			CancelInvoke("hideMuzzleFlash");
			Invoke("hideMuzzleFlash", muzzleFlashDur);
		}

		void hideMuzzleFlash() {
			muzzleFlash.SetActive(false);
		}
	}
}
