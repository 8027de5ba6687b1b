// Stand-in for the Unity engine: Time (simulated clock advanced by UnityEngine.StandIn.Engine.Frame).
namespace UnityEngine
{
    public class Time
    {
        internal static double s_Time, s_UnscaledTime, s_Realtime, s_FixedTime, s_FixedUnscaledTime, s_TimeSinceLevelLoadStart;
        internal static float s_DeltaTime, s_UnscaledDeltaTime;
        internal static int s_FrameCount;
        internal static bool s_InFixed;
        private static float s_TimeScale = 1f, s_FixedDeltaTime = 0.02f, s_MaximumDeltaTime = 1f / 3f;

        internal static void Reset()
        {
            // The clock and the frame counter belong to the process, as in Unity: a fresh game in the same process
            // keeps them running, so static "next time"/frame marks of an earlier session never lie in the future.
            s_TimeSinceLevelLoadStart = s_Time;
            s_DeltaTime = s_UnscaledDeltaTime = 0f;
            s_InFixed = false;
            s_TimeScale = 1f; s_FixedDeltaTime = 0.02f; s_MaximumDeltaTime = 1f / 3f;
            captureFramerate = 0;
        }

        public static float time => s_InFixed ? (float)s_FixedTime : (float)s_Time;
        public static float unscaledTime => s_InFixed ? (float)s_FixedUnscaledTime : (float)s_UnscaledTime;
        public static float deltaTime => s_InFixed ? s_FixedDeltaTime : s_DeltaTime;
        public static float unscaledDeltaTime => s_InFixed ? s_FixedDeltaTime : s_UnscaledDeltaTime;
        public static float fixedDeltaTime { get => s_FixedDeltaTime; set => s_FixedDeltaTime = value < 0.0001f ? 0.0001f : value; }
        public static float maximumDeltaTime { get => s_MaximumDeltaTime; set => s_MaximumDeltaTime = value; }
        public static float timeScale
        {
            get => s_TimeScale;
            set { if (value < 0f) { Debug.LogError("Time.timeScale can't be negative"); return; } s_TimeScale = value; }
        }
        public static int frameCount => s_FrameCount;
        public static float realtimeSinceStartup => (float)s_Realtime;
        public static double realtimeSinceStartupAsDouble => s_Realtime;
        public static int captureFramerate { get; set; }
    }
}
