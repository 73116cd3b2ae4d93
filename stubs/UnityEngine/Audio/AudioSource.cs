// Stand-in for the Unity engine (not the engine): an audio source's settings and its playback position, kept on the listener's clock.
namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        private AudioClip currentClip;
        private float currentVolume = 1f;
        private float currentPitch = 1f;
        private bool looping;
        private float blend;
        private float doppler = 1f;
        private bool playing;
        // While playing: the sample position at anchorTime. While stopped: where the next Play starts.
        private double anchorSample;
        private double anchorTime;

        internal AudioSource()
        {
        }

        public AudioClip clip
        {
            get { return currentClip; }
            set
            {
                if (!ReferenceEquals(value, currentClip))
                {
                    Stop();
                }
                currentClip = value;
            }
        }

        public float volume
        {
            get { return currentVolume; }
            set { currentVolume = Mathf.Clamp01(value); }
        }

        public float pitch
        {
            get { return currentPitch; }
            set
            {
                Rebase();
                currentPitch = Mathf.Clamp(value, -3f, 3f);
            }
        }

        public bool loop
        {
            get { return looping; }
            set
            {
                Rebase();
                looping = value;
            }
        }

        public float spatialBlend
        {
            get { return blend; }
            set { blend = Mathf.Clamp01(value); }
        }

        public float dopplerLevel
        {
            get { return doppler; }
            set { doppler = Mathf.Clamp(value, 0f, 5f); }
        }

        public bool playOnAwake { get; set; } = true;

        public bool isPlaying
        {
            get
            {
                Settle();
                return playing;
            }
        }

        public int timeSamples
        {
            get
            {
                Settle();
                return (int)(playing ? Position() : anchorSample);
            }
            set
            {
                Settle();
                int last = currentClip != null ? Mathf.Max(0, currentClip.samples - 1) : 0;
                anchorSample = Mathf.Clamp(value, 0, last);
                anchorTime = AudioListener.AudioTime;
            }
        }

        public void Play()
        {
            Settle();
            if (currentClip == null || !isActiveAndEnabled)
            {
                return;
            }
            if (playing)
            {
                anchorSample = 0;
            }
            playing = true;
            anchorTime = AudioListener.AudioTime;
        }

        public void Stop()
        {
            playing = false;
            anchorSample = 0;
        }

        private double Position()
        {
            double elapsed = System.Math.Max(0.0, AudioListener.AudioTime - anchorTime);
            double position = anchorSample + elapsed * System.Math.Max(0f, currentPitch) * currentClip.frequency;
            if (looping)
            {
                return currentClip.samples > 0 ? position % currentClip.samples : 0.0;
            }
            return position;
        }

        // A source stops once a non-looping clip has run out, its clip is gone, or it is no longer active and enabled.
        private void Settle()
        {
            if (playing && (currentClip == null || !isActiveAndEnabled || (!looping && Position() >= currentClip.samples)))
            {
                Stop();
            }
        }

        private void Rebase()
        {
            Settle();
            if (playing)
            {
                anchorSample = Position();
                anchorTime = AudioListener.AudioTime;
            }
        }
    }
}
