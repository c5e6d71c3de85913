// Stand-in for Unity's engine: audio is a data holder (what plays); no sound is made.
namespace UnityEngine
{
    public partial class AudioClip : Object { }

    public partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public partial class AudioSource : Behaviour
    {
        public bool isPlaying { get; private set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float pitch { get; set; } = 1f;

        /// <summary>
        /// isPlaying stays true until Stop, even for a clip that does not loop; in Unity it turns
        /// false when the clip ends.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        internal static readonly System.Collections.Generic.List<AudioClip> s_OneShots = new System.Collections.Generic.List<AudioClip>();

        public void PlayOneShot(AudioClip clip) => s_OneShots.Add(clip);
        public void PlayOneShot(AudioClip clip, float volumeScale) => s_OneShots.Add(clip);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
    }
}
