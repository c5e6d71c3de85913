using UnityEngine;
using Zalritor;

/// <summary>Plays a one-shot sound effect at the player's sound-effects volume.</summary>
public static class Audio
{
	static AudioSource source;

	public static void Play(AudioClip clip, float volume)
	{
		if (clip == null) return;
		if (!source)
		{
			var go = new GameObject("Audio");
			Object.DontDestroyOnLoad(go);
			source = go.AddComponent<AudioSource>();
		}
		source.PlayOneShot(clip, volume * (Game.s != null ? Game.s.sfxVol : 1f));
	}
}
