using System;
using Microsoft.Xna.Framework;

namespace FenmeNia
{
    /// <summary>
    /// Xorshift random number generator shared through Instance.
    /// </summary>
    public class FastRandom
    {
        private static FastRandom instance = new FastRandom((uint)Environment.TickCount);
        public static FastRandom Instance { get { return instance; } }

        private uint x, y = 842502087, z = 3579807591, w = 273326509;

        private FastRandom(uint seed)
        {
            x = seed | 1;
        }

        private uint NextUInt()
        {
            uint t = x ^ (x << 11);
            x = y; y = z; z = w;
            return w = w ^ (w >> 19) ^ t ^ (t >> 8);
        }

        /// <summary>
        /// In [0, 1).
        /// </summary>
        public double NextDouble()
        {
            return NextUInt() * (1.0 / 4294967296.0);
        }

        public float NextFloat()
        {
            return (float)NextDouble();
        }

        /// <summary>
        /// In [0, max).
        /// </summary>
        public int Next(int max)
        {
            return (int)(NextDouble() * max);
        }

        /// <summary>
        /// In [min, max).
        /// </summary>
        public int Next(int min, int max)
        {
            return min + (int)(NextDouble() * (max - min));
        }

        /// <summary>
        /// True with the given probability (0 to 1).
        /// </summary>
        public bool Chance(float probability)
        {
            return NextDouble() < probability;
        }

        /// <summary>
        /// Unit vector of uniformly random direction.
        /// </summary>
        public Vector3 NextUniformVector3()
        {
            float z = 2f * NextFloat() - 1f;
            float angle = MathHelper.TwoPi * NextFloat();
            float r = (float)Math.Sqrt(1f - z * z);
            return new Vector3(r * (float)Math.Cos(angle), r * (float)Math.Sin(angle), z);
        }

        /// <summary>
        /// Random direction with a length between minLength and maxLength.
        /// </summary>
        public Vector3 NextUniformVector3(float minLength, float maxLength)
        {
            return NextUniformVector3() * MathHelper.Lerp(minLength, maxLength, NextFloat());
        }
    }
}
