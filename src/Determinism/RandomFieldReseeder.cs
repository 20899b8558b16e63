/*
 * Replaces each System.Random instance field on the game's Unity objects with a fresh generator
 * seeded from the round seed, the field's identity and the object's LoopIdentity key. On first
 * use, Build scans the assembly that holds StartOfRound for Unity object types that declare such
 * fields. ReseedAll then finds every live instance of each such type, inactive ones included, and
 * swaps each non-null field, returning how many it replaced. Since seeds use LoopIdentity.KeyOf,
 * that identity state should already be set up for the round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LethalZero.Determinism
{
    // ------------------------------------------- persistent System.Random fields
    /// <summary>
    /// Reseeds every System.Random instance field on the game's Unity objects from the round
    /// seed, the field and the object's stable key, so each client draws the same sequence.
    /// </summary>
    internal static class RandomFieldReseeder
    {
        /// <summary>
        /// Null until the first ReseedAll; it is built once and never rebuilt.
        /// </summary>
        private static List<(Type Type, FieldInfo[] Fields)> targets;

        internal static int ReseedAll(ulong roundSeed)
        {
            if (targets == null) Build();
            var n = 0;
            foreach (var (type, fields) in targets)
            {
                UnityEngine.Object[] instances;
                try
                {
                    // Types that FindObjectsByType rejects are skipped rather than aborting the
                    // pass.
                    instances = UnityEngine.Object.FindObjectsByType(
                        type, FindObjectsInactive.Include, FindObjectsSortMode.InstanceID);
                }
                catch { continue; }
                foreach (var obj in instances)
                {
                    if (obj == null) continue;
                    var objKey = LoopIdentity.KeyOf(obj);
                    foreach (var f in fields)
                    {
                        try
                        {
                            // Fields that are null stay null.
                            if (f.GetValue(obj) == null) continue;
                            // A pure function of (seed, type, field, this object): identical on every client.
                            var key = ZHash.Combine(ZHash.Combine(roundSeed,
                                ZHash.Fnv64(type.FullName + "." + f.Name)), objKey);
                            // A new instance, so any draws made from the old one no longer affect
                            // the sequence.
                            f.SetValue(obj, new System.Random(ZHash.ToSeed(key)));
                            n++;
                        }
                        catch (Exception e)
                        {
                            Plugin.Log.LogDebug($"Reseed {type.Name}.{f.Name} failed: {e.Message}");
                        }
                    }
                }
            }
            return n;
        }

        private static void Build()
        {
            targets = new List<(Type, FieldInfo[])>();
            Type[] types;
            try { types = typeof(StartOfRound).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
            {
                // Open generic types and non-Unity types are skipped.
                if (t == null || t.ContainsGenericParameters || !typeof(UnityEngine.Object).IsAssignableFrom(t)) continue;
                if ((t.Namespace ?? "").StartsWith("DigitalRuby", StringComparison.Ordinal)) continue;
                // DeclaredOnly lists inherited fields under their base type; FindObjectsByType on
                // that base also returns derived instances, so those are still covered.
                var fields = t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)
                    .Where(f => f.FieldType == typeof(System.Random)).ToArray();
                if (fields.Length > 0) targets.Add((t, fields));
            }
            Plugin.Log.LogInfo($"Deterministic RNG: tracking {targets.Sum(t => t.Fields.Length)} "
                + $"persistent System.Random fields on {targets.Count} types.");
        }
    }
}
