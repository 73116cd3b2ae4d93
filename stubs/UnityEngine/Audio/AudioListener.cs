// Stand-in for the Unity engine (not the engine): the listener's global volume and pause, and the clock audio sources run on.
namespace UnityEngine
{
    public sealed class AudioListener : Behaviour
    {
        private static bool paused;
        private static float pauseStartTime;
        private static float pausedSeconds;

        internal AudioListener()
        {
        }

        public static float volume { get; set; } = 1f;

        public static bool pause
        {
            get { return paused; }
            set
            {
                if (value == paused)
                {
                    return;
                }
                if (value)
                {
                    pauseStartTime = Time.unscaledTime;
                }
                else
                {
                    pausedSeconds += Time.unscaledTime - pauseStartTime;
                }
                paused = value;
            }
        }

        // Unscaled host time that stands still while the listener is paused.
        internal static double AudioTime
        {
            get { return (double)(paused ? pauseStartTime : Time.unscaledTime) - pausedSeconds; }
        }
    }
}
