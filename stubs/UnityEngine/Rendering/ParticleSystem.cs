// Stand-in for Unity's engine: ParticleSystem, a data holder (its modules' settings); no particles are simulated.
namespace UnityEngine
{
    public partial class ParticleSystem : Component
    {
        internal sealed class EmissionState
        {
            public bool Enabled = true;
            public float RateOverTimeMultiplier = 1f, RateOverDistanceMultiplier = 1f;
        }

        private readonly EmissionState m_Emission = new EmissionState();

        /// <summary>Like Unity's modules: a struct that writes through to its particle system.</summary>
        public struct EmissionModule
        {
            private readonly EmissionState m_State;
            internal EmissionModule(EmissionState state) { m_State = state; }

            public bool enabled { get => m_State.Enabled; set => m_State.Enabled = value; }
            public float rateOverTimeMultiplier { get => m_State.RateOverTimeMultiplier; set => m_State.RateOverTimeMultiplier = value; }
            public float rateOverDistanceMultiplier { get => m_State.RateOverDistanceMultiplier; set => m_State.RateOverDistanceMultiplier = value; }
        }

        public struct MainModule { }

        public EmissionModule emission => new EmissionModule(m_Emission);
        public MainModule main => new MainModule();

        public void Emit(int count) { }
    }
}
