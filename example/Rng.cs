/*
 * Prints one draw of every kind from LoopRng for a given site number and caller object. Draw
 * passes the same site and caller to every call, and Caller turns the optional words into that
 * object.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using LethalZero.Determinism;
using UnityEngine;

namespace Example
{
    /// <summary>Stands in for another plug-in drawing from Lethal:Zero's loop streams.</summary>
    internal static class Rng
    {
        internal static bool Draw(string[] w)
        {
            int site = int.Parse(w[1]);
            object caller = Caller(w);
            // If no caller matches, this returns false, which shows the rng usage line.
            if (caller == null) return false;
            var random = LoopRng.NewSeededRandom(site, caller);
            Console.WriteLine($"rng site {site} for {caller}: int {LoopRng.RangeInt(0, 100, site, caller)}, float {LoopRng.RangeFloat(-1f, 1f, site, caller):0.0000}, " +
                              $"value {LoopRng.Value(site, caller):0.0000}, sphere {LoopRng.InsideUnitSphere(site, caller)}, circle {LoopRng.InsideUnitCircle(site, caller)}, " +
                              $"on sphere {LoopRng.OnUnitSphere(site, caller)}, rotation {LoopRng.Rotation(site, caller)}, seeded {random.Next()}");
            // Stable ids are printed only when the caller is a component whose object carries a
            // NetworkObject.
            if (caller is Component c && c.GetComponent<Unity.Netcode.NetworkObject>() is { } no)
                Console.WriteLine($"stable ids: object {LoopRng.StableIdFromObject(no)}, behaviour {LoopRng.StableIdFromBehaviour((Unity.Netcode.NetworkBehaviour)c)}");
            return true;
        }

        private static object Caller(string[] w)
        {
            // With fewer than four words there is no target, so the round itself is the caller;
            // for example, "rng 3 player" alone counts as that.
            if (w.Length < 4) return StartOfRound.Instance;
            if (w[2] == "player" && int.TryParse(w[3], out int slot) && slot >= 0 && slot < StartOfRound.Instance.allPlayerScripts.Length)
                return StartOfRound.Instance.allPlayerScripts[slot];
            string name = string.Join(' ', w.Skip(3));
            return w[2] == "item" ? UnityEngine.Object.FindObjectsOfType<GrabbableObject>().FirstOrDefault(g => g.itemProperties.itemName.Equals(name, StringComparison.OrdinalIgnoreCase)) : null;
        }
    }
}
