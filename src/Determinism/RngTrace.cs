using System.Collections.Generic;

namespace LethalZero.Determinism
{
    /// <summary>
    /// A record of the round's draws from LoopRng: which sites and streams drew, split at the
    /// moment the level is ready (before it, the level's generation; after it, play). When the
    /// round ends it is summed up in one log line whose digests can be compared between two
    /// loops of a day, or between host and crewmate, to find where they parted.
    /// </summary>
    internal static class RngTrace
    {
        /// <summary>Draws can come from worker threads, so every change goes through this.</summary>
        private static readonly object Gate = new();

        private static volatile bool active;
        private static int seed;
        private static int level;
        private static bool levelReady;
        private static Tally generation;
        private static Tally play;

        /// <summary>Read without the lock by LoopRng, so an idle trace costs nothing per draw.</summary>
        internal static bool Active => active;

        /// <summary>
        /// Starts a new record. The same seed and level again (the level's generation after its
        /// scene loaded) go on with the open record; another round still open is ended first, so
        /// its line is not lost.
        /// </summary>
        internal static void BeginRound(int mapSeed, int levelId)
        {
            lock (Gate)
            {
                if (active && seed == mapSeed && level == levelId) return;
            }
            EndRound();
            lock (Gate)
            {
                seed = mapSeed;
                level = levelId;
                levelReady = false;
                generation = new Tally();
                play = new Tally();
                active = true;
            }
        }

        internal static void Record(int site, ulong stream)
        {
            lock (Gate)
            {
                if (!active) return;
                (levelReady ? play : generation).Add(site, stream);
            }
        }

        /// <summary>Draws from here on are play's, not the level's.</summary>
        internal static void MarkLevelReady()
        {
            lock (Gate)
            {
                if (active) levelReady = true;
            }
        }

        internal static void EndRound()
        {
            string line;
            lock (Gate)
            {
                if (!active) return;
                active = false;
                line = $"RNG trace for seed {seed}, level {level}: generation {generation}; play {play}.";
            }
            Plugin.Log.LogInfo(line);
        }

        private sealed class Tally
        {
            private int draws;
            private readonly HashSet<ulong> streams = new();
            private readonly HashSet<int> sites = new();
            /// <summary>Chained through every draw in turn, so the same draws in another order differ.</summary>
            private ulong digest;

            internal void Add(int site, ulong stream)
            {
                draws++;
                streams.Add(stream);
                sites.Add(site);
                digest = ZHash.Combine(digest, ZHash.Combine((uint)site, stream));
            }

            public override string ToString() =>
                $"{draws} draws, {streams.Count} streams, {sites.Count} sites, digest {digest:X16}";
        }
    }
}
