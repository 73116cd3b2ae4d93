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

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            timeValue = time;
            valueValue = value;
            inTangentValue = inTangent;
            outTangentValue = outTangent;
        }

        public float time
        {
            get => timeValue;
            set => timeValue = value;
        }

        public float value
        {
            get => valueValue;
            set => valueValue = value;
        }

        public float inTangent
        {
            get => inTangentValue;
            set => inTangentValue = value;
        }

        public float outTangent
        {
            get => outTangentValue;
            set => outTangentValue = value;
        }
    }

    public class AnimationCurve
    {
        private readonly System.Collections.Generic.List<Keyframe> keyList = new System.Collections.Generic.List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public AnimationCurve()
        {
        }

        public Keyframe[] keys
        {
            get => keyList.ToArray();
            set
            {
                keyList.Clear();
                keyList.AddRange(value);
                keyList.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => keyList.Count;

        public int AddKey(Keyframe key)
        {
            int index = 0;
            while (index < keyList.Count && keyList[index].time < key.time)
            {
                index++;
            }
            if (index < keyList.Count && keyList[index].time == key.time)
            {
                return -1;
            }
            keyList.Insert(index, key);
            return index;
        }

        public int AddKey(float time, float value)
        {
            int index = AddKey(new Keyframe(time, value));
            if (index >= 0 && keyList.Count > 1)
            {
                Keyframe before = keyList[Mathf.Max(index - 1, 0)];
                Keyframe after = keyList[Mathf.Min(index + 1, keyList.Count - 1)];
                float slope = (after.value - before.value) / (after.time - before.time);
                keyList[index] = new Keyframe(time, value, slope, slope);
            }
            return index;
        }

        public float Evaluate(float time)
        {
            int count = keyList.Count;
            if (count == 0)
            {
                return 0f;
            }
            if (time <= keyList[0].time)
            {
                return keyList[0].value;
            }
            if (time >= keyList[count - 1].time)
            {
                return keyList[count - 1].value;
            }
            int i = 1;
            while (keyList[i].time < time)
            {
                i++;
            }
            Keyframe k0 = keyList[i - 1];
            Keyframe k1 = keyList[i];
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent))
            {
                return k0.value;
            }
            float dt = k1.time - k0.time;
            float t = (time - k0.time) / dt;
            float t2 = t * t;
            float t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * k0.value + (t3 - 2f * t2 + t) * k0.outTangent * dt
                + (-2f * t3 + 3f * t2) * k1.value + (t3 - t2) * k1.inTangent * dt;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }
    }
}
