// Stand-in for the Unity engine (not the engine): the color gradient and its keys.
namespace UnityEngine
{
    public struct GradientColorKey
    {
        internal Color color;
        internal float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        internal float alpha;
        internal float time;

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

        /// <summary>
        /// colorKeys and alphaKeys are internal here, while Unity exposes both as public
        /// properties.
        /// </summary>
        internal GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])colorKeyList.Clone();
            set => colorKeyList = Sorted(value, k => k.time);
        }

        internal GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])alphaKeyList.Clone();
            set => alphaKeyList = Sorted(value, k => k.time);
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        private static T[] Sorted<T>(T[] keys, System.Func<T, float> timeOf)
        {
            T[] copy = (T[])keys.Clone();
            System.Array.Sort(copy, (p, q) => timeOf(p).CompareTo(timeOf(q)));
            return copy;
        }
    }
}
