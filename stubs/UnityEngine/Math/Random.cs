// Stand-in for Unity's UnityEngine.Random: only the members this project calls.
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random _rng = new System.Random();

        // In [0, 1], both ends included.
        public static float value => (float)(_rng.Next(0, 16777217) / 16777216.0);

        // In [min, max), or min when they are equal.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive > minInclusive)
            {
                return (int)_rng.NextInt64(minInclusive, maxExclusive);
            }
            if (maxExclusive == minInclusive)
            {
                return minInclusive;
            }
            // Reversed bounds: (max, min].
            return (int)_rng.NextInt64((long)maxExclusive + 1, (long)minInclusive + 1);
        }

        // In [min, max], both ends included.
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }
    }
}
