/*
 * Lets LoopManager.HoldDeathView decide per player whether PlayerControllerB.SetWhoToSpectate runs
 * at all.
 */
using HarmonyLib;
using GameNetcodeStuff;

namespace LethalZero.Patches
{
    [HarmonyPatch]
    internal static class DeathViewPatch
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerControllerB), "SetWhoToSpectate")]
        private static bool SetWhoToSpectatePrefix(PlayerControllerB __instance)
        {
            try
            {
                // A Harmony prefix that returns false skips the original method, so while the view
                // is held the spectated player is not switched.
                return !LethalZero.Loop.LoopManager.HoldDeathView(__instance);
            }
            catch (System.Exception e)
            {
                PatchGuard.Failed("Death view", e);
                return true;   // vanilla behaviour if the hook itself broke
            }
        }
    }
}
