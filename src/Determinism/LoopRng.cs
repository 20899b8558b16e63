using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace LethalZero.Determinism
{
    // ------------------------------------------------------------------ RNG
    /// <summary>
    /// A counter-based generator whose output is a pure function of:
    ///     the round seed   - set once per round start
    ///   x a site constant  - the stream being drawn from
    ///   x the caller       - LoopIdentity.KeyOf
    /// so every client gets the same answer for its own callers, with no payload.
    /// </summary>
    public static class LoopRng
    {
        /// <summary>
        /// Maps a stream id to its last Weyl step. The map is emptied at each round start.
        /// </summary>
        private static readonly Dictionary<ulong, ulong> Streams = new(8192);
        private static readonly object Gate = new();

        private static ulong roundSeed = 5501814693368779589UL;

        /// <summary>Number of rounds started (diagnostic).</summary>
        public static int RoundsStarted { get; private set; }

        /// <summary>The seed the current round uses.</summary>
        internal static ulong RoundSeed => roundSeed;

        public static int CurrentMapSeed { get; private set; } = int.MinValue;

        private static int openLevel = int.MinValue;

        /// <summary>
        /// Start a round. A new (seed, level) world gets a fresh round, so the spawn-order
        /// counters restart.
        /// </summary>
        internal static void BeginRound(int mapSeed, int levelId, bool forceNewRound)
        {
            lock (Gate)
            {
                // Repeating the same seed and level without forcing keeps roundToken and the spawn
                // counters. Round keys and fallback counters reset either way.
                var newWorld = forceNewRound || mapSeed != CurrentMapSeed || levelId != openLevel;
                // The seed depends only on mapSeed and levelId, so replaying the same pair replays
                // the same draws.
                roundSeed = ZHash.Combine(ZHash.Mix((uint)mapSeed), 83860650475852UL ^ (uint)levelId);
                Streams.Clear();
                LoopIdentity.ResetRound(newWorld);
                CurrentMapSeed = mapSeed;
                openLevel = levelId;
                RoundsStarted++;
            }
            RngTrace.BeginRound(mapSeed, levelId);
        }

        private static ulong Next(int site, object self)
        {
            // Callers whose keys are equal share a stream at a given site.
            var stream = ZHash.Combine((uint)site, LoopIdentity.KeyOf(self));
            ulong value;
            lock (Gate)
            {
                // A stream starts at Combine(roundSeed, stream). Its n-th draw is that start plus
                // n times the increment, whatever other streams have drawn.
                if (!Streams.TryGetValue(stream, out var step)) step = ZHash.Combine(roundSeed, stream);
                step += 0x9E3779B97F4A7C15UL; // Weyl increment (Java 8 RNG constant)
                Streams[stream] = step;
                value = step;
            }
            // SplitMix64 output mix (MurmurHash3-style avalanche).
            value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL;
            value = (value ^ (value >> 27)) * 0x94D049BB133111EBUL;
            value ^= value >> 31;
            if (RngTrace.Active) RngTrace.Record(site, stream);
            return value;
        }

        // ----------------------------- distributions matching UnityEngine.Random semantics

        // 24 bits - Unity's own Random.value precision, both ends attainable.
        private static float Unit(ulong bits) => (float)((bits >> 40) * (1.0 / 16777215.0));
        /// <summary>
        /// Top 53 bits divided by 2^53, giving a value in [0, 1).
        /// </summary>
        private static double UnitExclusive(ulong bits) => (bits >> 11) * (1.0 / 9007199254740992.0);

        /// <summary>
        /// Integer in [min, max) - the half-open contract of Random.Range(int,int) and
        /// System.Random.Next(a, b). Reversed bounds yield a value in (max, min].
        /// Lemire's high-multiply technique.
        /// </summary>
        public static int RangeInt(int minInclusive, int maxExclusive, int site, object self)
        {
            var bits = Next(site, self);
            // The draw happens before the equal-bounds check, so the stream advances on every call
            // and later draws stay aligned.
            if (maxExclusive == minInclusive) return minInclusive;
            ulong span;
            if (maxExclusive > minInclusive)
            {
                // Unsigned subtraction wraps to the true span: min -5 and max 5 give 10.
                span = (ulong)maxExclusive - (ulong)minInclusive;
                // The high 32 bits times span, shifted right by 32, falls in [0, span). With span
                // 10 and a high word of 2^31, the result is min + 5.
                return (int)(minInclusive + (long)(((bits >> 32) * span) >> 32));
            }
            // Reversed bounds map onto (max, min].
            span = (ulong)minInclusive - (ulong)maxExclusive;
            // For min 10 and max 2 the span is 8, and results fall in 3..10.
            return (int)(maxExclusive + 1 + (long)(((bits >> 32) * span) >> 32));
        }

        /// <summary>Float in [min, max] - both ends attainable, mirroring Random.Range(float,float).</summary>
        public static float RangeFloat(float minInclusive, float maxInclusive, int site, object self)
        {
            var t = Unit(Next(site, self));
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        /// <summary>[0, 1] inclusive, 24-bit granularity (UnityEngine.Random.value).</summary>
        public static float Value(int site, object self) => Unit(Next(site, self));

        public static Vector3 InsideUnitSphere(int site, object self)
        {
            // Each attempt uses three draws. After 32 rejections the result is zero.
            for (var i = 0; i < 32; i++)
            {
                var v = new Vector3(Signed(site, self), Signed(site, self), Signed(site, self));
                if (v.sqrMagnitude <= 1f) return v;
            }
            return Vector3.zero;
        }

        public static Vector2 InsideUnitCircle(int site, object self)
        {
            for (var i = 0; i < 32; i++)
            {
                var v = new Vector2(Signed(site, self), Signed(site, self));
                if (v.sqrMagnitude <= 1f) return v;
            }
            return Vector2.zero;
        }

        public static Vector3 OnUnitSphere(int site, object self)
        {
            // Normalised from an inside-sphere draw; near-zero draws are resampled.
            for (var i = 0; i < 32; i++)
            {
                var p = InsideUnitSphere(site, self);
                var m = p.sqrMagnitude;
                // Draws with squared length of 1e-6 or less are resampled so the division stays
                // finite.
                if (m > 1e-6f) return p / Mathf.Sqrt(m);
            }
            return Vector3.up;
        }

        /// <summary>
        /// Uniform unit quaternion (Shoemake).
        /// </summary>
        public static Quaternion Rotation(int site, object self)
        {
            var u1 = UnitExclusive(Next(site, self));
            var u2 = UnitExclusive(Next(site, self)) * 2 * System.Math.PI;
            var u3 = UnitExclusive(Next(site, self)) * 2 * System.Math.PI;
            // u1 is below 1, so 1 - u1 is never negative.
            var a = System.Math.Sqrt(1 - u1);
            var b = System.Math.Sqrt(u1);
            return new Quaternion(
                (float)(a * System.Math.Sin(u2)), (float)(a * System.Math.Cos(u2)),
                (float)(b * System.Math.Sin(u3)), (float)(b * System.Math.Cos(u3)));
        }

        /// <summary>
        /// A System.Random whose seed is a pure function of (seed, site, caller).
        /// </summary>
        public static System.Random NewSeededRandom(int site, object self)
        {
            // Uses one draw, so each System.Random created advances the stream once.
            return new System.Random(ZHash.ToSeed(Next(site, self)));
        }

        /// <summary>
        /// A stable id for a behaviour, the same on every client.
        /// </summary>
        public static ulong StableIdFromBehaviour(NetworkBehaviour behaviour)
        {
            return LoopIdentity.StableOrdinal(behaviour);
        }

        /// <summary>
        /// A stable id for a network object, the same on every client.
        /// </summary>
        public static ulong StableIdFromObject(NetworkObject netObject)
        {
            return LoopIdentity.StableOrdinal(netObject);
        }

        /// <summary>
        /// Maps a draw to [-1, 1].
        /// </summary>
        private static float Signed(int site, object self) => Unit(Next(site, self)) * 2f - 1f;
    }
}
