// Stand-in for the Unity engine (not the engine): keyframes and the Hermite animation curve.
namespace UnityEngine
{
    public struct Keyframe
    {
        private float timeValue;
        private float valueValue;
        private float inTangentValue;
        private float outTangentValue;

        public Keyframe(float time, float value)
        {
            timeValue = time;
            valueValue = value;
            inTangentValue = 0f;
            outTangentValue = 0f;
        }

        internal float time
        {
            get => timeValue;
            set => timeValue = value;
        }
    }

    public class AnimationCurve
    {
        private readonly System.Collections.Generic.List<Keyframe> keyList = new System.Collections.Generic.List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        /// <summary>
        /// keys is internal here, so code outside the assembly can't read or replace the keys, as
        /// Unity's public property allows.
        /// </summary>
        internal Keyframe[] keys
        {
            get => keyList.ToArray();
            set
            {
                keyList.Clear();
                keyList.AddRange(value);
                keyList.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }
    }
}
