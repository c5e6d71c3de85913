using UnityEngine;
using Zalritor.QA;

namespace Zalritor.UI
{
	/// <summary>
	/// The lobby's UI sound cues (level up, join, create, quick join, invite, tab change, friend online,
	/// login, chat send), each played once on the scene's AudioSource with a small random pitch
	/// variation so repeated cues don't sound mechanical.
	/// </summary>
	public class UiSfxDirector : MonoBehaviour
	{
		public static UiSfxDirector s;

		[Tooltip("Source the cues play on; defaults to this object's AudioSource.")]
		public AudioSource source;

		public AudioClip levelUp, joinRoom, createRoom, quickJoin, invite, tabChange, friendOnline, login, chatSend;

		[Tooltip("Cue volume (0–1).")]
		public float volume = 0.8f;

		[Tooltip("Pitch varies by up to ± this around 1.")]
		public float pitchJitter = 0.05f;

		readonly System.Random _rng = new System.Random();

		void Awake()
		{
			s = this;
			if (source == null) source = GetComponent<AudioSource>();
		}

		void OnDestroy()
		{
			if (s == this) s = null;
		}

		public void OnLevelUp() => Play(levelUp);
		public void OnJoinRoom() => Play(joinRoom);
		public void OnCreateRoom() => Play(createRoom);
		public void OnQuickJoin() => Play(quickJoin);
		public void OnInvite() => Play(invite);
		public void OnTabChange() => Play(tabChange);
		public void OnFriendOnline() => Play(friendOnline);
		public void OnLogin() => Play(login);
		public void OnChatSend() => Play(chatSend);

		void Play(AudioClip clip)
		{
			if (clip == null || source == null) return;
			source.pitch = UiSfxJitter.Jittered(1f, pitchJitter, _rng);
			source.PlayOneShot(clip, volume);
		}
	}
}
