// Stand-in for Unity's engine: the legacy Animation component, a data holder of whether its clip plays (nothing moves).
namespace UnityEngine
{
    public partial class Animation : Behaviour
    {
        public bool isPlaying { get; private set; }

        /// <summary>Plays the default clip.</summary>
        public bool Play() => isPlaying = true;
    }
}
