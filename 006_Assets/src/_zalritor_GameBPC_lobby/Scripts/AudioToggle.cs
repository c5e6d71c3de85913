/*
 * Keeps global audio either muted or at full volume, stores the choice in PlayerPrefs and
 * announces every change through a static event.
 */
using UnityEngine;
using Zalritor;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Zalritor
{
	public class AudioToggle : MonoBehaviourInit
	{
		public static AudioToggle s;

		public static string prefKey_AudioVol = "AudioVol";
		public static UnityEngine.Events.UnityEvent<bool> OnMutePrefUpdated = new UnityEngine.Events.UnityEvent<bool>();
		
		public bool isMuted
		{ 
			get { return AudioListener.volume == 0; } 
		}

		protected void Awake()
		{
			// A missing key reads as 0, not -1, so a first run starts unmuted and writes 1.
			UpdateMutePref(PlayerPrefs.GetFloat(prefKey_AudioVol)==-1);
		}

		protected override void Init() 
		{
			s = this;
			UpdateMutePref(PlayerPrefs.GetFloat(prefKey_AudioVol) == -1);
		}

		void OnEnable()
		{
			UpdateMutePref(PlayerPrefs.GetFloat(prefKey_AudioVol) == -1);
		}

		public void ToggleMute()
		{
			UpdateMutePref(!isMuted);
		}

		public void UpdateMutePref(bool isMutedPref)
		{
			AudioListener.volume = isMutedPref? 0 : 1;
			// Muted is stored as -1. Any other stored value, including the missing-key 0, reads
			// back as unmuted.
			PlayerPrefs.SetFloat(prefKey_AudioVol, AudioListener.volume == 0 ? -1 : AudioListener.volume);
			
			OnMutePrefUpdated?.Invoke(isMutedPref); // Update any Speaker icons
		}
	}
}
