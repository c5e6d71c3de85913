using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// The first-person arms of a soldier's gun: its shot settings give the launcher's shell its speed and damage
	/// (WeaponLauncher) and the camera its field of view while aiming (mgSoldier).
	/// </summary>
	public class ArmControllerScript : GunController {
		[System.Serializable]
		public class shootSettings {
			public float aimedFOV = 45f;
			public float bulletVelocity = 400f;
			public float damage = 20f;
		}

		public shootSettings ShootSettings = new shootSettings();
	}
}
