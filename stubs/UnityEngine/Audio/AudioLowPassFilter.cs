// Stand-in for the Unity engine (not the engine): the low-pass filter component's cutoff setting.
namespace UnityEngine
{
    public sealed class AudioLowPassFilter : Behaviour
    {
        private float cutoff = 5007.7f;

        internal AudioLowPassFilter()
        {
        }

        public float cutoffFrequency
        {
            get { return cutoff; }
            set { cutoff = Mathf.Clamp(value, 10f, 22000f); }
        }
    }
}
