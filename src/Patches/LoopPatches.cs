using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LethalZero.Determinism;
using LethalZero.Loop;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LethalZero.Patches;

/// <summary>
/// The game-side hooks of the loop. Hosts and clients alike go through these.
/// </summary>
[HarmonyPatch]
internal static class LoopPatches
{
    // ----- session and round starts ------------------------------------------------

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start))]
    private static void StartOfRoundStart(StartOfRound __instance)
    {
        LoopManager.OnSessionStart(__instance);
    }

    // ----- the per-client handshake --------------------------------------------------

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnClientConnect))]
    private static void OnClientConnect(StartOfRound __instance, ulong clientId)
    {
        try
        {
            if (__instance.IsServer)
            {
                LoopManager.Server_ExpectHello(clientId);
            }
        }
        catch (Exception e)
        {
            PatchGuard.Failed("Client connect handshake", e);
        }
    }

    // ----- the checkpoint -------------------------------------------------------------

    [HarmonyPrefix]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
    private static void StartGamePrefix(StartOfRound __instance, out SeedOverride __state)
    {
        __state = default;
        // Only the host pulling the lever from orbit gets a checkpoint, and only once per start.
        // Otherwise __state stays default with Active false, and the postfix does nothing.
        if (!__instance.IsServer || !__instance.inShipPhase || __instance.beganLoadingNewLevel)
        {
            return;
        }

        // The seed override is saved here and put back after StartGame has run.
        __state = new SeedOverride
        {
            Active = true,
            OverrideRandomSeed = __instance.overrideRandomSeed,
            OverrideSeedNumber = __instance.overrideSeedNumber,
        };

        // Active is set before this try, so the postfix still restores the override and runs its
        // half even when this half throws.
        try
        {
            LoopManager.Server_BeforeStartGame(__instance);
        }
        catch (Exception e)
        {
            PatchGuard.Failed("Checkpoint (before the lever)", e);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
    private static void StartGamePostfix(StartOfRound __instance, SeedOverride __state)
    {
        // Active is false only when the prefix returned early, so the after-lever half never runs
        // without the before-lever half having been attempted.
        if (!__state.Active)
        {
            return;
        }

        // Whatever the override held before the lever is restored, so a value set during this
        // start does not carry into later starts.
        __instance.overrideRandomSeed = __state.OverrideRandomSeed;
        __instance.overrideSeedNumber = __state.OverrideSeedNumber;

        try
        {
            LoopManager.Server_AfterStartGame(__instance);
        }
        catch (Exception e)
        {
            PatchGuard.Failed("Checkpoint (after the lever)", e);
        }
    }

    // ----- Return by Death: the host's death ------------------------------------------

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    private static void KillPlayerPrefix(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
    {
        try
        {
            // Only the host's own player counts, and only while alive, so a second KillPlayer on
            // an already dead host does not rewind twice.
            if (!__instance.IsServer || !__instance.IsOwner || __instance.isPlayerDead)
            {
                return;
            }

            StartOfRound sor = StartOfRound.Instance;
            // A death in orbit has no round to rewind.
            if (sor == null || sor.inShipPhase)
            {
                return;
            }

            // A death the game itself would refuse is no death, and must not start a rewind.
            if (!__instance.AllowPlayerDeath())
            {
                return;
            }

            // As a prefix this runs before the original body, so the loop hears of the death
            // before the kill takes effect.
            LoopManager.Server_OnHostAboutToDie(causeOfDeath);
        }
        catch (Exception e)
        {
            PatchGuard.Failed("Return by Death (host death)", e);
        }
    }

    // ----- the rewind's drop, unload, autosave and landing ----------------------------

    [HarmonyPrefix]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeaveAutomatically))]
    private static bool ShipLeaveAutomaticallyPrefix()
    {
        // During a rewind the ship must not leave on its own; the rewind drives the departure.
        return !LoopManager.IsRewinding;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft))]
    private static bool ShipHasLeftPrefix()
    {
        // false skips the original body; ShipHasLeft is an ordinary void method.
        return LoopManager.OnShipHasLeft();
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.unloadSceneForAllPlayers))]
    private static void UnloadScenePostfix(ref IEnumerator __result)
    {
        // A null coroutine is left alone; outside a rewind the unload runs unchanged.
        if (__result != null && LoopManager.IsRewinding)
        {
            __result = LoopManager.RewindUnload(__result);
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndOfGame))]
    private static bool EndOfGamePrefix(StartOfRound __instance, ref IEnumerator __result)
    {
        if (!LoopManager.IsRewinding)
        {
            LoopManager.OnRoundEnding();
            return true;
        }

        // The whole end-of-round coroutine is swapped out, and returning false keeps the
        // original's steps from running at all.
        __result = LoopManager.Client_RewindEndOfGame(__instance);
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.AutoSaveShipData))]
    private static bool AutoSavePrefix()
    {
        // The ship's state is not saved while a rewind is under way.
        return !LoopManager.IsRewinding;
    }

    // ----- the ship's voice: the intro and days-left lines ----------------------------

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), "firstDayAnimation")]
    private static void FirstDayAnimationPostfix(StartOfRound __instance, ref IEnumerator __result)
    {
        if (__result != null)
        {
            // The clip is read through a lambda, so the value at tracking time is used, not the
            // one at patch time.
            __result = ShipSpeaker.Track(__result, () => __instance.shipIntroSpeechSFX);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), "playDaysLeftAlertSFXDelayed")]
    private static void DaysLeftAlertPostfix(ref IEnumerator __result)
    {
        if (__result != null)
        {
            // StartOfRound may be gone by the time the clip is read; the lambda then yields null.
            __result = ShipSpeaker.Track(__result,
                () => StartOfRound.Instance != null ? StartOfRound.Instance.zeroDaysLeftAlertSFX : null);
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.DisableShipSpeakerLocalClient))]
    private static void DisableShipSpeakerPrefix()
    {
        ShipSpeaker.OnDisabled();
    }

    // ----- the loading pause: leave the ship -> back inside ---------------------------

    [HarmonyPrefix]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewLevelClientRpc))]
    private static void GenerateNewLevelPrefix()
    {
        // Marks the span of GenerateNewLevelClientRpc, so the reseed prefix below acts only on
        // generator resets made inside it.
        generatingLevel = true;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewLevelClientRpc))]
    private static Exception GenerateNewLevelFinalizer(Exception __exception)
    {
        // A finalizer runs even when the RPC throws, so the flag can never stay set. Returning
        // __exception passes any exception on unchanged, and null when there was none.
        generatingLevel = false;

        try
        {
            LoopManager.OnInteriorGenerating();
        }
        catch (Exception e)
        {
            PatchGuard.Failed("Faster interior generation", e);
        }

        return __exception;
    }

    private static bool generatingLevel;

    /// <summary>
    /// Everything that shortens the loading pause of the rewind, patched onto the original
    /// coroutines when they can be found. A coroutine that is missing keeps its pause.
    /// </summary>
    internal static void PatchLoadPauses(Harmony harmony)
    {
        PatchPause(harmony, typeof(StartOfRound), "OpenShipDoors", nameof(OpenShipDoorsPostfix));
        PatchPause(harmony, typeof(RoundManager), "LoadNewLevelWait", nameof(LoadNewLevelWaitPostfix));
    }

    private static void PatchPause(Harmony harmony, Type type, string method, string postfix)
    {
        try
        {
            MethodInfo target = AccessTools.Method(type, method);
            // A postfix taking ref IEnumerator fits only a coroutine, so a method with another
            // return type is skipped as if missing.
            if (target == null || !typeof(IEnumerator).IsAssignableFrom(target.ReturnType))
            {
                Plugin.Log.LogWarning($"{type.Name}.{method} not found; a rewind keeps that pause.");
                return;
            }

            harmony.Patch(target, postfix: new HarmonyMethod(typeof(LoopPatches), postfix));
        }
        catch (Exception e)
        {
            PatchGuard.Failed($"Shorter pause in {method} (patching)", e);
        }
    }

    /// <summary>Shortens the door-opening pauses while the loop restarts.</summary>
    private static void OpenShipDoorsPostfix(ref IEnumerator __result)
    {
        if (__result != null && LoopManager.RestartingLoop)
        {
            __result = LoopManager.ShortenPauses(__result, 0.1f);
        }
    }

    /// <summary>Shortens the level-load wait while a wake from a rewind is pending.</summary>
    private static void LoadNewLevelWaitPostfix(ref IEnumerator __result)
    {
        if (__result != null && LoopManager.WakePending)
        {
            __result = LoopManager.ShortenPauses(__result, 0.1f);
        }
    }

    /// <summary>
    /// Level generation reseeds the game's generators; while a level is being generated the
    /// loop's own streams are reset from the map seed and the level, on the server and on
    /// everyone's client alike.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.InitializeRandomNumberGenerators))]
    private static void InitializeRandomNumberGeneratorsPrefix(RoundManager __instance)
    {
        // InitializeRandomNumberGenerators is reached outside level generation too; those calls
        // leave the loop's streams alone.
        if (!generatingLevel)
        {
            return;
        }

        try
        {
            StartOfRound sor = StartOfRound.Instance;
            // With no current level on RoundManager, StartOfRound's level id is used instead.
            int level = __instance.currentLevel != null ? __instance.currentLevel.levelID : sor.currentLevelID;
            // newRound false: the streams restart, but this does not count as a new round.
            StartRound(sor.randomMapSeed, level, newRound: false, reason: "level generation");
        }
        catch (Exception e)
        {
            PatchGuard.Failed("RNG reset at level generation", e);
        }

        // Sits outside the try, so it runs even when the reset above failed.
        LoopManager.OnRoundGenerating();
    }

    // ----- spawn order of scene objects -----------------------------------------------

    /// <summary>
    /// Remembers every network object in the order it is spawned, so code that walks
    /// them in that order always sees the same order.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(NetworkObject), "InvokeBehaviourNetworkSpawn")]
    private static void NetworkSpawnPrefix(NetworkObject __instance)
    {
        try
        {
            LoopIdentity.OnNetworkSpawn(__instance);
        }
        catch (Exception e)
        {
            PatchGuard.Failed("Spawn order tracking", e);
        }
    }

    // ----- interiors finished spawning (host and client alike) -------------------------

    [HarmonyPrefix]
    [HarmonyPatch(typeof(StartOfRound), "openingDoorsSequence")]
    private static void OpeningDoorsPrefix()
    {
        // The line that separates the level's spawns from whatever play sparks afterwards.
        RngTrace.MarkLevelReady();

        try
        {
            LoopManager.OnLevelReady();
        }
        catch (Exception e)
        {
            PatchGuard.Failed("Waking from a rewind", e);
        }
    }

    // ----- the round's own RNGs (gauge, bee placements, interior variables) -----------

    internal static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        try
        {
            StartOfRound sor = StartOfRound.Instance;
            // Single-mode loads, and loads before a level is chosen, do not start a round.
            if (mode != LoadSceneMode.Additive || sor == null || sor.currentLevel == null)
            {
                return;
            }

            // Only the current moon's scene.
            if (scene.name != sor.currentLevel.sceneName)
            {
                return;
            }

            // A client whose checkpoint is for this level takes the checkpoint's seed;
            // the server, or a client without a matching checkpoint, the game's map seed.
            CheckpointData ck = LoopManager.Checkpoint;
            int loopSeed = sor.IsServer || ck == null || ck.LevelId != sor.currentLevelID
                ? sor.randomMapSeed
                : ck.Seed;
            StartRound(loopSeed, sor.currentLevelID, newRound: true, reason: "moon scene loaded");
        }
        catch (Exception e)
        {
            PatchGuard.Failed("RNG reset at moon load", e);
        }
    }

    private static void StartRound(int seed, int level, bool newRound, string reason)
    {
        // The loop's streams always restart; the config only gates the reseeding of the game's
        // persistent generators.
        LoopRng.BeginRound(seed, level, newRound);

        if (!ZeroConfig.DeterministicRng.Value)
        {
            return;
        }

        // Reseeded from LoopRng.RoundSeed, which BeginRound has just set, not from the raw seed.
        int count = RandomFieldReseeder.ReseedAll(LoopRng.RoundSeed);
        Plugin.Log.LogDebug($"RNG streams reset at {reason} (seed {seed}, level {level}" +
                            $"{(newRound ? ", new round" : "")}); reseeded {count} persistent generators.");
    }

    /// <summary>Carries the seed override from the prefix to the postfix.</summary>
    internal struct SeedOverride
    {
        /// <summary>
        /// Default false: the prefix took no checkpoint and the postfix must skip.
        /// </summary>
        internal bool Active;
        internal bool OverrideRandomSeed;
        internal int OverrideSeedNumber;
    }
}

/// <summary>
/// A patch that fails is logged, and the game's own code still runs. Reported in full once
/// per patch, not once per patched call.
/// </summary>
internal static class PatchGuard
{
    /// <summary>
    /// Keyed by the patch's description. The set is never cleared, so each patch logs a full error
    /// at most once per game process.
    /// </summary>
    private static readonly HashSet<string> Reported = new();

    internal static void Failed(string patch, Exception e)
    {
        if (Reported.Add(patch))
        {
            Plugin.Log.LogError($"{patch} failed; the game's own code still ran. {e}");
        }
        else
        {
            Plugin.Log.LogDebug($"{patch} failed again: {e.Message}");
        }
    }
}
