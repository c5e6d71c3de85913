/*
 * Every half second of unscaled time, reads the lobby bridge's last room count and the player's
 * current level, scales each to 0–1 against its configured maximum, and writes both values to the
 * mixer's exposed parameters.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace Zalritor.UI
{
	/// <summary>
	/// Maps lobby state (open room count and player level) onto exposed
	/// AudioMixer parameters, updated twice a second.
	/// </summary>
	public class LobbyMusicDirector : MonoBehaviour
	{
		[Tooltip("AudioMixer that exposes 'arousal' and 'valence' parameters.")]
		public AudioMixer mixer;

		[Tooltip("Exposed mixer parameter name for energy/intensity.")]
		public string arousalParam = "arousal";

		[Tooltip("Exposed mixer parameter name for mood/positivity.")]
		public string valenceParam = "valence";

		[Tooltip("Room count that maps to maximum arousal (0–1 linear clamp).")]
		public int maxRoomsForArousal = 10;

		[Tooltip("Player level that maps to maximum valence (0–1 linear clamp).")]
		public int maxLevelForValence = 50;

		const float UpdateHz = 2f;
		float _nextUpdate;

		void Update()
		{
			if (mixer == null) return;
			if (Time.unscaledTime < _nextUpdate) return;
			// The next tick is scheduled before the bridge check, so a missing bridge is retried
			// half a second later rather than every frame.
			_nextUpdate = Time.unscaledTime + (1f / UpdateHz);

			var bridge = LobbyUIBridge.s;
			if (bridge == null) return;

			int rooms = bridge.LastRoomCount;
			int level = phpLogin.curLevel;

			// Mathf.Max(1, …) prevents division by zero. For example, 5 rooms with a maximum of 10
			// gives 0.5, and 14 rooms clamps to 1.
			float arousal = Mathf.Clamp01((float)rooms / Mathf.Max(1, maxRoomsForArousal));
			float valence = Mathf.Clamp01((float)level / Mathf.Max(1, maxLevelForValence));

			mixer.SetFloat(arousalParam, arousal);
			mixer.SetFloat(valenceParam, valence);
		}
	}
}
