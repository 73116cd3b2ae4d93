// Stand-in for the Unity engine (not the engine): the seedable random number source.
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random generator = new System.Random();

        /// <summary>
        /// This is internal here and public in Unity, and the same seed gives different numbers
        /// than Unity's generator.
        /// </summary>
        internal static void InitState(int seed) => generator = new System.Random(seed);

        public static float value => generator.Next(0x1000001) / (float)0x1000000;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            return minInclusive < maxExclusive ? generator.Next(minInclusive, maxExclusive) : generator.Next(maxExclusive + 1, minInclusive + 1);
        }
    }
}
