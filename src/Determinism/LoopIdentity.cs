/*
 * Gives every object a 64-bit key that should come out the same on every client, built from
 * structure: player slot, prefab hash plus spawn order, or hierarchy path. KeyOf first redirects
 * compiler-generated closures and enumerators to their outer instance, then checks pinned keys,
 * then the per-round cache, and only then computes a key. OnNetworkSpawn feeds the spawn ordinals,
 * and ResetRound starts each round by dropping cached keys. All shared tables are guarded by one
 * lock, Gate, and a round token marks which spawn records are current.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalZero.Determinism
{
    // ---------------------------------------------------------------- identity
    /// <summary>
    /// Assigns every object a key that is the same on every client - derived from what the
    /// object IS, never from an allocation counter.
    ///
    /// Network objects hash their prefab hash with their position in the round's spawn order
    /// (or their rank among earlier persistent spawns). Non-network game objects hash their type
    /// name with a path built from hierarchy sibling-indices up to the nearest network object.
    /// Players use their index in StartOfRound.allPlayerScripts.
    /// </summary>
    internal static class LoopIdentity
    {
        /// <summary>
        /// Each key family mixes in its own tag, so a player index and a spawn ordinal with the
        /// same number still hash apart.
        /// </summary>
        private const ulong TagPlayer = 1347174745UL, TagSceneNet = 1396919886UL;
        private const ulong TagRoundNet = 1380861268UL, TagPersistNet = 1347306836UL;
        private const ulong TagScenePath = 1397768532UL;
        private const ulong TagFallback = 1178749696UL, TagPinnedNet = 1346981454UL;

        /// <summary>
        /// Keys cached for the current round; the weak table lets destroyed objects drop out, and
        /// ResetRound replaces it wholesale.
        /// </summary>
        private static ConditionalWeakTable<object, Box> roundKeys = new();
        /// <summary>
        /// Pinned keys outlive ResetRound and go away only through ClearPins.
        /// </summary>
        private static ConditionalWeakTable<object, Box> pinnedKeys = new();
        private static readonly ConditionalWeakTable<NetworkObject, SpawnInfo> SpawnInfos = new();
        /// <summary>
        /// Next spawn ordinal per PrefabIdHash; it is cleared only for a new round, so a reset
        /// within the same world keeps counting on.
        /// </summary>
        private static readonly Dictionary<uint, int> SpawnCounters = new();
        private static readonly Dictionary<Type, int> FallbackCounters = new();
        private static readonly Dictionary<Type, ulong> TypeHashes = new();
        private static readonly Dictionary<string, ulong> NameHashes = new();
        /// <summary>
        /// Null results are cached too, so a type without the field is not reflected on again.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo> OuterThisFields = new();
        private static readonly object Gate = new object();

        /// <summary>
        /// Bumped on each new round; a SpawnInfo carrying an older token is ignored, so last
        /// round's ordinals never leak in.
        /// </summary>
        private static int roundToken;

        internal static int Fallbacks { get; private set; }

        /// <summary>
        /// Every reset drops cached keys and fallback counts, but only a new round retires spawn
        /// records; with newRound false, an object spawned earlier keeps its ordinal because the
        /// token is unchanged.
        /// </summary>
        internal static void ResetRound(bool newRound)
        {
            lock (Gate)
            {
                roundKeys = new ConditionalWeakTable<object, Box>();
                FallbackCounters.Clear();
                Fallbacks = 0;
                if (newRound)
                {
                    roundToken++;
                    SpawnCounters.Clear();
                }
            }
        }

        /// <summary>Drop all pinned keys.</summary>
        internal static void ClearPins()
        {
            lock (Gate) pinnedKeys = new ConditionalWeakTable<object, Box>();
        }

        /// <summary>Pin a key for an object that must not be re-derived.</summary>
        internal static void Pin(object obj, ulong key)
        {
            if (obj == null) return;
            lock (Gate)
            {
                PinOne(obj, key);
                // The second null check uses Unity's overloaded equality to skip destroyed
                // behaviours.
                if (obj is NetworkBehaviour b && b != null && b.NetworkObject != null)
                {
                    // The NetworkObject shares this identity.
                    PinOne(b.NetworkObject, ZHash.Combine(key, TagPinnedNet));
                }
            }
        }

        /// <summary>
        /// ConditionalWeakTable.Add throws on an existing key, hence the Remove first; dropping the
        /// round entry stops a stale computed key from being served.
        /// </summary>
        private static void PinOne(object obj, ulong key)
        {
            pinnedKeys.Remove(obj);
            pinnedKeys.Add(obj, new Box(key));
            roundKeys.Remove(obj);
        }

        /// <summary>
        /// Ordinals match across clients only if each prefab's instances spawn in the same order;
        /// for example, the third spawn of a prefab gets ordinal 2 and leaves its counter at 3.
        /// </summary>
        internal static void OnNetworkSpawn(NetworkObject no)
        {
            if (no == null) return;
            lock (Gate)
            {
                var hash = no.PrefabIdHash;
                SpawnCounters.TryGetValue(hash, out var ordinal);
                SpawnCounters[hash] = ordinal + 1;
                // Remove before Add so a respawned object takes its newest ordinal.
                SpawnInfos.Remove(no);
                SpawnInfos.Add(no, new SpawnInfo(roundToken, ordinal));
            }
        }

        /// <summary>The key every client computes for this object.</summary>
        internal static ulong KeyOf(object obj)
        {
            if (obj == null) return 0UL;
            lock (Gate)
            {
                // Unwrapping before lookup lets a coroutine or lambda share the key of the
                // instance that made it.
                obj = Unwrap(obj);
                if (pinnedKeys.TryGetValue(obj, out var pinned)) return pinned.Key;
                if (roundKeys.TryGetValue(obj, out var cached)) return cached.Key;
                var key = Compute(obj);
                roundKeys.Add(obj, new Box(key));
                return key;
            }
        }

        /// <summary>
        /// A small ordinal that is the same on every client.
        /// </summary>
        internal static ulong StableOrdinal(object obj)
        {
            // Objects without a NetworkObject all get 1.
            var no = (obj as NetworkObject) ?? (obj as NetworkBehaviour)?.NetworkObject;
            if (no == null) return 1;
            lock (Gate)
            {
                // Ordinals spawned this round map to 1, 2, 3, ...; anything else falls back to its
                // key folded into 1..50000.
                if (SpawnInfos.TryGetValue(no, out var info) && info.Round == roundToken)
                    return (ulong)info.Ordinal + 1UL;
            }
            return KeyOf(no) % 50000UL + 1UL;
        }

        private static ulong Compute(object obj)
        {
            try
            {
                // A player missing from allPlayerScripts falls through to the checks below.
                if (obj is PlayerControllerB pcb)
                {
                    var sor = StartOfRound.Instance;
                    var idx = sor != null ? Array.IndexOf(sor.allPlayerScripts, pcb) : -1;
                    if (idx >= 0) return ZHash.Combine(TagPlayer, (ulong)idx);
                }
                if (obj is Component c && c != null) return ComponentKey(c);
                // GameObject keys mix in an extra constant so they differ from the plain transform
                // key.
                if (obj is GameObject go && go != null) return ZHash.Combine(TransformKey(go.transform, out _), 0x474Ful);
            }
            catch (Exception)
            {
                // A dying object must not take the round with it.
            }
            // Reached when no branch matched or a branch threw.
            return FallbackKey(obj);
        }

        /// <summary>
        /// The ordinal is the component's index among same-type components on its GameObject; for
        /// two AudioSources the second gets 1, and 0 is used if it is not found.
        /// </summary>
        private static ulong ComponentKey(Component c)
        {
            var key = TransformKey(c.transform, out _);
            var type = c.GetType();
            var ordinal = 0;
            var all = c.GetComponents(type);
            for (var i = 0; i < all.Length; i++)
            {
                if (ReferenceEquals(all[i], c)) { ordinal = i; break; }
            }
            return ZHash.Combine(ZHash.Combine(key, TypeHash(type)), (ulong)ordinal);
        }

        /// <summary>
        /// Walks up from t to the nearest spawned NetworkObject, which is excluded, mixing in each
        /// node's name and sibling index. With no spawned ancestor the walk reaches the scene root
        /// and the scene name is mixed in. If t carries the NetworkObject itself, the path stays at
        /// its starting constant.
        /// </summary>
        private static ulong TransformKey(Transform t, out bool networked)
        {
            var net = t.GetComponentInParent<NetworkObject>(true);
            networked = net != null && net.IsSpawned;
            var root = networked ? net.transform : null;
            var path = 2654435769UL;
            for (var cur = t; cur != null && cur != root; cur = cur.parent)
            {
                path = ZHash.Combine(ZHash.Combine(path, NameHash(cur.name)), (ulong)cur.GetSiblingIndex());
            }
            if (!networked)
            {
                return ZHash.Combine(ZHash.Combine(TagScenePath, NameHash(t.gameObject.scene.name ?? "")), path);
            }
            return ZHash.Combine(NetworkKey(net), path);
        }

        private static ulong NetworkKey(NetworkObject no)
        {
            if (pinnedKeys.TryGetValue(no, out var pinned)) return pinned.Key;
            var hash = no.PrefabIdHash;
            // A null IsSceneObject counts as not a scene object.
            if (no.IsSceneObject ?? false) return ZHash.Combine(TagSceneNet, hash);
            if (SpawnInfos.TryGetValue(no, out var info) && info.Round == roundToken)
                return ZHash.Combine(ZHash.Combine(TagRoundNet, hash), (ulong)info.Ordinal);
            // Spawned outside the current round's tracking.
            return ZHash.Combine(ZHash.Combine(TagPersistNet, hash), (ulong)PersistentRank(no, hash));
        }

        /// <summary>
        /// Counts other untracked, non-scene objects of the same prefab with a lower
        /// NetworkObjectId; with untracked ids 5, 9 and 12, the object with id 12 gets rank 2.
        /// </summary>
        private static int PersistentRank(NetworkObject no, uint hash)
        {
            var spawned = NetworkManager.Singleton != null ? NetworkManager.Singleton.SpawnManager?.SpawnedObjectsList : null;
            if (spawned == null) return 0;
            var rank = 0;
            foreach (var o in spawned)
            {
                if (o == null || ReferenceEquals(o, no)) continue;
                if (o.NetworkObjectId < no.NetworkObjectId && !(o.IsSceneObject ?? false) && o.PrefabIdHash == hash
                    && (!SpawnInfos.TryGetValue(o, out var info) || info.Round != roundToken))
                {
                    rank++;
                }
            }
            return rank;
        }

        /// <summary>
        /// These keys depend on call order: within a round the first fallback of a type gets 0 and
        /// the next gets 1, until ResetRound clears the counts.
        /// </summary>
        private static ulong FallbackKey(object obj)
        {
            var type = obj.GetType();
            FallbackCounters.TryGetValue(type, out var n);
            FallbackCounters[type] = n + 1;
            Fallbacks++;
            return ZHash.Combine(ZHash.Combine(TagFallback, TypeHash(type)), (ulong)n);
        }

        internal static ulong TypeHash(Type type)
        {
            if (!TypeHashes.TryGetValue(type, out var h))
            {
                // FullName can be null for some types, so Name is used instead.
                h = ZHash.Fnv64(type.FullName ?? type.Name);
                TypeHashes[type] = h;
            }
            return h;
        }

        private static ulong NameHash(string name)
        {
            if (!NameHashes.TryGetValue(name, out var h))
            {
                h = ZHash.Fnv64(name);
                // The cache stops growing at 65536 names; past that, names are hashed afresh each
                // time.
                if (NameHashes.Count < 1 << 16) NameHashes[name] = h;
            }
            return h;
        }

        /// <summary>
        /// Coroutine enumerators and closure instances are per-call, so key the outer instance
        /// (<c>&lt;>4__this</c>) instead of the wrapper itself.
        /// </summary>
        private static object Unwrap(object obj)
        {
            // At most four hops through nested compiler-generated types, whose names start with
            // '<'; it stops at a missing field or a null outer value.
            for (var hops = 0; hops < 4 && obj != null; hops++)
            {
                var t = obj.GetType();
                if (t.Name.Length == 0 || t.Name[0] != '<') break;
                var outer = OuterThis(t);
                if (outer == null) break;
                var next = outer.GetValue(obj);
                if (next == null) break;
                obj = next;
            }
            return obj;
        }

        private static FieldInfo OuterThis(Type t)
        {
            if (OuterThisFields.TryGetValue(t, out var f)) return f;
            f = t.GetField("<>4__this", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            OuterThisFields[t] = f;
            return f;
        }

        /// <summary>
        /// A reference-type wrapper, because ConditionalWeakTable needs class values.
        /// </summary>
        private sealed class Box
        {
            internal readonly ulong Key;
            internal Box(ulong key) => Key = key;
        }

        private sealed class SpawnInfo
        {
            internal readonly int Round, Ordinal;
            internal SpawnInfo(int round, int ordinal)
            {
                Round = round;
                Ordinal = ordinal;
            }
        }
    }
}
