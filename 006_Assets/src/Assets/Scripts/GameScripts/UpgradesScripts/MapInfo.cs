/*
 * Map asset created from the "Map" entry of the Create menu. It holds per-map settings for play
 * mode, networking, spawning, XP rewards, global vehicle-physics multipliers, and camera and
 * nickname display.
 */
using UnityEngine;

namespace Zalritor {
	[CreateAssetMenu(fileName = "Map", menuName = "Map")]
	public class MapInfo: ScriptableObject {
		/// <summary>
		/// This field hides the inherited Object.name, so it is separate from the asset's own name.
		/// </summary>
		public string name;
		public PlayMode playMode = PlayMode.Arena;   // Race: the scene carries GameManagerRace
		public bool isSoccar;
		public int netVersion = 1;
		public bool webGLEnabled = true;
		public bool newRoundSpawnNearBase = true;
		public float respawnInBaseMinDist;
		[Space(20)]
		public float flagXPRewardCoef = 1;
		[Space(10)]
		public float globalThrottleCoef = 1;
		public float globalGroundTurboCoef = 1;
		public float globalAirTurboCoef = 1;
		public float globalTankAirTurboFrict = 1;
		public float globalJumpForce = 1;
		[Header ("Vehicles")]
		public bool skidmarksEnabled = true;
		public bool overrideForceAlwaysShowNicknames;
		public bool allowCamDistOptimization;
		public float overrideCamFOV;
		/// <summary>
		/// The argument is not read; the configured netVersion is returned in every case.
		/// </summary>
		public int GetNetVersion (bool roomHasMinLevelReq) {
			return netVersion;
		}
	}
}
