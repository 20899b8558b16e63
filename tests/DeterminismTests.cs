using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using LethalZero.Determinism;
using LethalZero.Loop;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LethalZero.Tests
{
    public class DeterminismTests
    {
        /// <summary>What a landing drew: the game's persistent generator, its scrap, and a loop stream.</summary>
        private static string Draws() =>
            $"{RoundManager.Instance.firstEnemySpawnHour}|{string.Join(";", RoundManager.Instance.generatedScrap)}|" +
            $"{LoopRng.RangeInt(0, 1 << 30, 11, Game.Me)},{LoopRng.RangeInt(0, 1 << 30, 11, Game.Me)}";

        // The reland after a Return by Death draws what the first landing drew; another day on another moon draws others.
        [Fact]
        public void RelandDrawsTheSameAndAnotherDayDrawsOthers()
        {
            using var game = new Game();
            game.Land();
            string first = Draws();
            game.Run("die gravity", "wait 16");
            Assert.Equal(2, LoopManager.LoopNumber);
            Assert.Equal(first, Draws());

            game.Run("lever", "wait 12", "route 1", "lever", "wait 6");
            Assert.Equal(1, StartOfRound.Instance.currentLevelID);
            Assert.NotEqual(first.Split('|'), Draws().Split('|'));
        }

        // With DeterministicRng off the loop's streams still restart, but the game's persistent generator runs on.
        [Fact]
        public void WithoutDeterministicRngOnlyTheStreamsRepeat()
        {
            using var game = new Game();
            game.Config("DeterministicRng", "false");
            game.Land();
            string[] first = Draws().Split('|');
            game.Run("die gravity", "wait 16");
            string[] again = Draws().Split('|');
            Assert.Equal(first[2], again[2]);
            Assert.NotEqual(first[0], again[0]);
        }

        private static string Drawn(Game game, string line) => Regex.Match(game.Output(line), @"rng site .*").Value;

        // Another plug-in drawing from LoopRng gets the same values in the same round, site and caller, others elsewhere.
        [Fact]
        public void OutsideCallerDrawsTheSameInEveryLoop()
        {
            using var game = new Game();
            game.Land();
            string a = Drawn(game, "rng 5 player 1"), site = Drawn(game, "rng 6 player 1"), caller = Drawn(game, "rng 5 player 2");
            Assert.StartsWith("rng site 5", a);
            Assert.NotEqual(a.Substring(a.IndexOf(':')), site.Substring(site.IndexOf(':')));
            Assert.NotEqual(a.Substring(a.IndexOf(':')), caller.Substring(caller.IndexOf(':')));
            game.Run("die gravity", "wait 16");
            Assert.Equal(a, Drawn(game, "rng 5 player 1"));
        }

        // The round's draws are summed up in the log when a rewind begins; the same loop again gives the same line.
        [Fact]
        public void RewindLogsTheRoundsTrace()
        {
            using var game = new Game();
            game.Land();
            int seed = StartOfRound.Instance.randomMapSeed;
            game.Run("rng 5 player 1", "die gravity");
            string trace = game.Log.SkipWhile(l => !l.StartsWith("Return by Death: loop 2")).Skip(1).First();
            Assert.StartsWith($"RNG trace for seed {seed}, level 0: generation 0 draws", trace);
            Assert.Matches(@"play [1-9]\d* draws, 1 streams, 1 sites, digest [0-9A-F]{16}\.$", trace);
            game.Run("wait 16", "rng 5 player 1", "die gravity");
            Assert.Equal(trace, game.Log.SkipWhile(l => !l.StartsWith("Return by Death: loop 3")).Skip(1).First());
        }

        // RangeInt is half-open, equal bounds give min, reversed bounds give (max, min].
        [Theory]
        [InlineData(0, 3, new[] { 0, 1, 2 })]
        [InlineData(-2, 1, new[] { -2, -1, 0 })]
        [InlineData(4, 4, new[] { 4 })]
        [InlineData(10, 7, new[] { 8, 9, 10 })]
        public void RangeIntKeepsToItsBounds(int min, int max, int[] expected)
        {
            using var game = new Game();
            LoopRng.BeginRound(1234, 0, true);
            var seen = new SortedSet<int>();
            for (int i = 0; i < 300; i++) seen.Add(LoopRng.RangeInt(min, max, 3, Game.Me));
            Assert.Equal(expected, seen);
        }

        // Drawing from one stream leaves another's sequence as it was.
        [Fact]
        public void StreamsAreIndependent()
        {
            using var game = new Game();
            PlayerControllerB other = StartOfRound.Instance.allPlayerScripts[1];
            LoopRng.BeginRound(99, 1, true);
            float[] alone = Enumerable.Range(0, 5).Select(_ => LoopRng.Value(1, Game.Me)).ToArray();
            LoopRng.BeginRound(99, 1, true);
            var mixed = new List<float>();
            for (int i = 0; i < 5; i++)
            {
                LoopRng.Value(2, Game.Me);
                LoopRng.Value(1, other);
                mixed.Add(LoopRng.Value(1, Game.Me));
            }
            Assert.Equal(alone, mixed);
        }

        // Players are keyed by their slot, whatever object fills it.
        [Fact]
        public void PlayerKeyIsItsSlot()
        {
            using var game = new Game();
            var players = StartOfRound.Instance.allPlayerScripts;
            ulong one = LoopIdentity.KeyOf(players[1]), two = LoopIdentity.KeyOf(players[2]);
            Assert.NotEqual(one, two);
            (players[1], players[2]) = (players[2], players[1]);
            LoopIdentity.ResetRound(true);
            Assert.Equal(one, LoopIdentity.KeyOf(players[1]));
            Assert.Equal(two, LoopIdentity.KeyOf(players[2]));
        }

        // Network objects spawned in a round are keyed by prefab and spawn order, so the next round's copies get the same keys.
        [Fact]
        public void NetworkObjectKeyIsPrefabAndSpawnOrder()
        {
            using var game = new Game();
            ulong[] Spawn(int prefab)
            {
                LoopRng.BeginRound(5, 0, true);
                return Enumerable.Range(0, 2).Select(_ =>
                {
                    GameObject go = UnityEngine.Object.Instantiate(game.World.Items[prefab].spawnPrefab);
                    go.SetActive(true);
                    go.GetComponent<NetworkObject>().Spawn();
                    return LoopIdentity.KeyOf(go.GetComponent<GrabbableObject>());
                }).ToArray();
            }
            ulong[] first = Spawn(0), again = Spawn(0), other = Spawn(1);
            Assert.NotEqual(first[0], first[1]);
            Assert.Equal(first, again);
            Assert.Empty(first.Intersect(other));
        }

        // An object with no network object is keyed by its scene path of names.
        [Fact]
        public void SceneObjectKeyIsItsNamePath()
        {
            using var game = new Game();
            GameObject Build(string leaf)
            {
                var root = new GameObject("Rocks");
                new GameObject(leaf).transform.SetParent(root.transform, false);
                return root;
            }
            GameObject a = Build("Pebble");
            ulong key = LoopIdentity.KeyOf(a.transform.GetChild(0).gameObject);
            UnityEngine.Object.Destroy(a);
            Engine.Step();
            LoopIdentity.ResetRound(true);
            GameObject b = Build("Pebble");
            Assert.Equal(key, LoopIdentity.KeyOf(b.transform.GetChild(0).gameObject));
            UnityEngine.Object.Destroy(b);
            Engine.Step();
            Assert.NotEqual(key, LoopIdentity.KeyOf(Build("Stone").transform.GetChild(0).gameObject));
        }

        // A pinned key wins over the derived one, across rounds, until the pins are cleared.
        [Fact]
        public void PinnedKeyWinsUntilCleared()
        {
            using var game = new Game();
            var player = StartOfRound.Instance.allPlayerScripts[3];
            ulong derived = LoopIdentity.KeyOf(player);
            LoopIdentity.Pin(player, 42UL);
            LoopIdentity.ResetRound(true);
            Assert.Equal(42UL, LoopIdentity.KeyOf(player));
            LoopIdentity.ClearPins();
            Assert.Equal(derived, LoopIdentity.KeyOf(player));
        }
    }
}
