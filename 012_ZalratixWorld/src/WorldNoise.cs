using UnityEngine;

namespace Zalratix.World
{
    /// <summary>
    /// Deterministic integer hashing and value noise used for procedural terrain.
    /// </summary>
    /// <remarks>
    /// Built on explicit integer hashing rather than <c>UnityEngine.Random</c> so that every
    /// client *and* the authoritative server produce bit-identical worlds from a seed.
    /// Do not replace with built-in RNG calls.
    /// </remarks>
    public static class WorldNoise
    {
        /// <summary>Avalanches the bits of a position and seed into a uniformly distributed uint.</summary>
        public static uint Hash(int x, int y, int z, int seed)
        {
            unchecked
            {
                // Mixing the seed first means the same position hashes differently in each world.
                uint h = (uint)(seed * unchecked((int)0x9E3779B1));
                h ^= (uint)x * 0x85EBCA77u;
                h = RotateLeft(h, 13);
                h ^= (uint)y * 0xC2B2AE3Du;
                h = RotateLeft(h, 17);
                h ^= (uint)z * 0x27D4EB2Fu;
                // Final xor-shift and multiply rounds spread every input bit across the whole
                // output, so nearby coordinates give unrelated values.
                h ^= h >> 15;
                h *= 0x85EBCA77u;
                h ^= h >> 13;
                h *= 0xC2B2AE3Du;
                h ^= h >> 16;
                return h;
            }
        }

        /// <summary>Deterministic value in [0, 1].</summary>
        public static float Unit(int x, int y, int z, int seed)
        {
            // Divides by uint.MaxValue, so both 0 and 1 are reachable; the range is closed at both
            // ends.
            return Hash(x, y, z, seed) / (float)uint.MaxValue;
        }

        /// <summary>Deterministic integer in [0, exclusiveMax).</summary>
        public static int Range(int x, int y, int z, int seed, int exclusiveMax)
        {
            // Zero or negative bounds return 0 rather than throwing on a modulo by zero.
            return exclusiveMax > 0 ? (int)(Hash(x, y, z, seed) % (uint)exclusiveMax) : 0;
        }

        /// <summary>Smooth 2D value noise in [0, 1].</summary>
        public static float Value2D(float x, float z, int seed)
        {
            // Own floor helper, so negative coordinates round down: -0.5 gives -1 and a fraction
            // of 0.5.
            int ix = FloorToInt(x);
            int iz = FloorToInt(z);
            float tx = Smooth(x - ix);
            float tz = Smooth(z - iz);

            // Corners use y 0 so 2D noise reuses the 3D hash; the four corners are then blended by
            // the smoothed fractions.
            float v00 = Unit(ix, 0, iz, seed);
            float v10 = Unit(ix + 1, 0, iz, seed);
            float v01 = Unit(ix, 0, iz + 1, seed);
            float v11 = Unit(ix + 1, 0, iz + 1, seed);

            float a = v00 + (v10 - v00) * tx;
            float b = v01 + (v11 - v01) * tx;
            return a + (b - a) * tz;
        }

        /// <summary>Fractal 2D value noise in [0, 1].</summary>
        public static float Fractal2D(float x, float z, int seed, int octaves, float frequency)
        {
            float total = 0f;
            float amplitude = 1f;
            float maxTotal = 0f;

            for (int o = 0; o < octaves; o++)
            {
                // Each octave gets its own offset and seed so layers do not line up on the same
                // lattice points.
                total += Value2D(x * frequency + o * 37.13f, z * frequency + o * 91.71f, seed + o * 7919) * amplitude;
                maxTotal += amplitude;
                amplitude *= 0.5f;
                frequency *= 2f;
            }

            // Dividing by the sum of amplitudes keeps the result in [0, 1]; with 3 octaves that
            // sum is 1 + 0.5 + 0.25 = 1.75.  Zero octaves return 0.
            return maxTotal > 0f ? total / maxTotal : 0f;
        }

        private static float Smooth(float t)
        {
            // Quintic fade: zero slope and zero curvature at 0 and 1, so cell edges leave no
            // visible creases.
            return t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        private static int FloorToInt(float value)
        {
            // The cast truncates toward zero; subtract one when that rounded a negative value up.
            int i = (int)value;
            return value < i ? i - 1 : i;
        }

        private static uint RotateLeft(uint value, int count)
        {
            // Count must be 1..31; only 13 and 17 are passed.
            return (value << count) | (value >> (32 - count));
        }
    }
}
