// Stand-in for the Unity engine (not the engine): the color gradient and its keys.
namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        private GradientColorKey[] colorKeyList = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] alphaKeyList = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])colorKeyList.Clone();
            set => colorKeyList = Sorted(value, k => k.time);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])alphaKeyList.Clone();
            set => alphaKeyList = Sorted(value, k => k.time);
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Interpolate(colorKeyList, time, k => k.time, k => k.color, Color.LerpUnclamped, Color.white);
            c.a = Interpolate(alphaKeyList, time, k => k.time, k => k.alpha, Mathf.LerpUnclamped, 1f);
            return c;
        }

        private static T[] Sorted<T>(T[] keys, System.Func<T, float> timeOf)
        {
            T[] copy = (T[])keys.Clone();
            System.Array.Sort(copy, (p, q) => timeOf(p).CompareTo(timeOf(q)));
            return copy;
        }

        private static V Interpolate<T, V>(T[] keys, float time, System.Func<T, float> timeOf, System.Func<T, V> valueOf, System.Func<V, V, float, V> lerp, V fallback)
        {
            if (keys.Length == 0)
            {
                return fallback;
            }
            if (time <= timeOf(keys[0]))
            {
                return valueOf(keys[0]);
            }
            for (int i = 1; i < keys.Length; i++)
            {
                float t1 = timeOf(keys[i]);
                if (time <= t1)
                {
                    float t0 = timeOf(keys[i - 1]);
                    float f = t1 > t0 ? (time - t0) / (t1 - t0) : 1f;
                    return lerp(valueOf(keys[i - 1]), valueOf(keys[i]), f);
                }
            }
            return valueOf(keys[keys.Length - 1]);
        }
    }
}
