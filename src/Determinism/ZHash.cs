using System.Text;

namespace LethalZero.Determinism
{
    /// <summary>
    /// The hashes every key and seed of the loop is built from. Pure arithmetic on fixed
    /// constants, so every machine and every run gets the same value for the same input; never
    /// string.GetHashCode, which .NET randomises per process.
    /// </summary>
    internal static class ZHash
    {
        private const ulong Gamma = 0x9E3779B97F4A7C15UL;
        private const ulong FnvOffset = 14695981039346656037UL;
        private const ulong FnvPrime = 1099511628211UL;

        /// <summary>
        /// Hashes two values into one. Order matters: Combine(a, b) and Combine(b, a) differ, so
        /// a path of keys hashes differently from its reverse.
        /// </summary>
        internal static ulong Combine(ulong a, ulong b) => Mix(Mix(a) ^ b);

        /// <summary>
        /// SplitMix64: one Weyl step, then its finaliser. The step keeps 0 from mapping to 0.
        /// </summary>
        internal static ulong Mix(ulong x)
        {
            var z = x + Gamma;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>FNV-1a, 64 bits, over the UTF-8 bytes: the same on every platform.</summary>
        internal static ulong Fnv64(string text)
        {
            var h = FnvOffset;
            foreach (var b in Encoding.UTF8.GetBytes(text))
            {
                h ^= b;
                h *= FnvPrime;
            }
            return h;
        }

        /// <summary>
        /// An int seed for System.Random. Both halves are folded in, and the sign bit is dropped
        /// because System.Random treats a seed and its negation alike.
        /// </summary>
        internal static int ToSeed(ulong hash) => (int)((hash ^ (hash >> 32)) & 0x7FFFFFFFUL);
    }
}
