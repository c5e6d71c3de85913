// Stand-in for Unity's engine: what the player's audio did (no sound is made), for the host and tests to hear.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        /// <summary>The clips played as one-shots (AudioSource.PlayOneShot), in order.</summary>
        public static IReadOnlyList<AudioClip> OneShots => AudioSource.s_OneShots;

        /// <summary>An exposed parameter of a mixer as last set, or null.</summary>
        public static float? MixerParameter(AudioMixer mixer, string name) =>
            mixer.m_Parameters.TryGetValue(name, out float value) ? value : (float?)null;

        private static void ResetAudio()
        {
            AudioSource.s_OneShots.Clear();
            AudioListener.volume = 1f;
        }
    }
}
