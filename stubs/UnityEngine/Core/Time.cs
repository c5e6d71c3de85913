// Stand-in for Unity's engine: Time (simulated; each frame advances by the frame's delta).
namespace UnityEngine
{
    public static partial class Time
    {
        internal static double s_Time, s_FixedTime, s_UnscaledTime, s_Realtime;
        internal static float s_DeltaTime, s_UnscaledDeltaTime;
        internal static bool s_InFixedStep;

        public static float time => (float)(s_InFixedStep ? s_FixedTime : s_Time);
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float realtimeSinceStartup => (float)s_Realtime;
        public static int frameCount { get; internal set; }
    }
}
