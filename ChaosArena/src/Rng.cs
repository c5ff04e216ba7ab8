/*
 * A xorshift32 generator; every draw comes from NextUInt, so the same seed and the same sequence
 * of calls give the same numbers.
 */
using System;

namespace ChaosArena
{
    // deterministic RNG for the server simulation (same seeds give stable worlds)
    public class Rng
    {
        private uint _s;
        /// <summary>
        /// Seeded from the tick count, so runs built this way differ from one another.
        /// </summary>
        public Rng() : this((uint)Environment.TickCount) { }
        /// <summary>
        /// Zero is a fixed point of xorshift and would yield only zeros, so it is replaced by a
        /// fixed nonzero seed.
        /// </summary>
        public Rng(uint seed) { _s = seed == 0 ? 0x9E3779B9u : seed; }
        public uint NextUInt()
        {
            var x = _s;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            _s = x;
            return x;
        }
        /// <summary>
        /// The top 24 bits scaled by 2^-24 give a value in [0, 1) that a float holds exactly.
        /// </summary>
        public float NextFloat() { return (float)(NextUInt() >> 8) * (1f / (1 << 24)); }
        public float Range(float a, float b) { return a + (b - a) * NextFloat(); }
        /// <summary>
        /// Half-open: a result in [a, b); when b &lt;= a the result is a.
        /// </summary>
        public int Range(int a, int b) { return b <= a ? a : a + (int)(NextUInt() % (uint)(b - a)); }
        /// <summary>
        /// Gives [0, maxExclusive), and 0 when maxExclusive &lt;= 0.
        /// </summary>
        public int Next(int maxExclusive) { return maxExclusive <= 0 ? 0 : (int)(NextUInt() % (uint)maxExclusive); }
        /// <summary>
        /// p &lt;= 0 is never true; p &gt;= 1 is always true, since NextFloat stays below 1.
        /// </summary>
        public bool Chance(float p) { return NextFloat() < p; }
    }
}
