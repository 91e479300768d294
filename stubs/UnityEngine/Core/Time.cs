// Stand-in for Unity's Time: clocks advanced by the frame loop (EngineLoop.Frame), not by the wall clock.
namespace UnityEngine
{
    public static class Time
    {
        internal static double s_Time, s_Unscaled, s_FixedTime;
        internal static float s_Delta, s_UnscaledDelta;
        internal static bool s_InFixed;

        public static float time => (float)(s_InFixed ? s_FixedTime : s_Time);
        public static double timeAsDouble => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
        public static float unscaledTime => (float)s_Unscaled;
        public static double unscaledTimeAsDouble => s_Unscaled;
        public static float unscaledDeltaTime => s_UnscaledDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        // Real time as the frame loop has seen it: the sum of the frames' unscaled deltas.
        public static float realtimeSinceStartup => (float)s_Unscaled;
        public static double realtimeSinceStartupAsDouble => s_Unscaled;

        internal static void Advance(float delta)
        {
            frameCount++;
            s_UnscaledDelta = delta;
            s_Unscaled += delta;
            s_Delta = delta * timeScale;
            s_Time += s_Delta;
        }

        internal static void Reset()
        {
            s_Time = s_Unscaled = s_FixedTime = 0;
            s_Delta = s_UnscaledDelta = 0f;
            s_InFixed = false;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
        }
    }
}
