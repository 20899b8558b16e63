using System;
using HarmonyLib;
using LethalZero.Net;
using LethalZero.Taboo;
using UnityEngine;

namespace LethalZero.Patches;

[HarmonyPatch]
internal static class TabooPatch
{
    // Vanilla caps chat at 50 characters; a message that hits the cap may have been
    // cut off mid-word, so it is not checked.
    private const int VanillaChatLimit = 50;

    // ----- the chat ------------------------------------------------------------------

    /// <summary>
    /// The chat path: checked when the host's own message is submitted. Clearing the field
    /// before the game reads it stops the message.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SubmitChat_performed))]
    private static void SubmitChatPrefix(HUDManager __instance, UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        try
        {
            // Only the host checks, and only its own messages.
            if (!ZeroConfig.WitchTaboo.Value || !ZeroNet.IsServer || __instance.chatTextField == null)
            {
                return;
            }

            GameNetcodeStuff.PlayerControllerB local =
                GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

            // The input callback fires in other phases too; only the performed phase submits. A
            // dead host's chat is not checked.
            if (!context.performed || local == null || !local.isTypingChat || !local.isHostPlayerObject
                || local.isPlayerDead)
            {
                return;
            }

            string message = __instance.chatTextField.text;
            if (string.IsNullOrEmpty(message) || message.Length >= VanillaChatLimit)
            {
                return;
            }

            float now = UnityEngine.Time.realtimeSinceStartup;
            if (!TabooMatcher.IsTabooInContext(message, now))
            {
                // Remembered so later messages are checked in context.
                TabooMatcher.Remember(message, now);
                return;
            }

            // The game then reads an empty field and sends nothing.
            __instance.chatTextField.text = string.Empty;
        }
        catch (Exception e)
        {
            PatchGuard.Failed("Taboo check (chat)", e);
            // A failed check lets the message through and summons nothing.
            return;
        }

        // Reached only for a taboo message. The context is forgotten before the witch is summoned,
        // even if summoning then fails.
        TabooMatcher.Forget();

        try
        {
            Witch.Server_Offend(TabooChannel.Chat);
        }
        catch (Exception e)
        {
            PatchGuard.Failed("The Witch's hand (chat)", e);
        }
    }

    // ----- the signal translator -------------------------------------------------------

    private static bool inLocalTerminalParse;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.ParsePlayerSentence))]
    private static void ParseSentencePrefix()
    {
        // Set only while this machine's terminal parses input, so the RPC prefix can tell local
        // sentences from calls made at any other time.
        inLocalTerminalParse = true;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.ParsePlayerSentence))]
    private static void ParseSentenceFinalizer()
    {
        // A finalizer runs even if parsing throws, so the flag cannot stay set and mark later
        // calls as local.
        inLocalTerminalParse = false;
    }

    /// <summary>
    /// The signal translator path: only a message typed on this machine's terminal is
    /// checked. A taboo message is not sent; any other flows on exactly as before.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.UseSignalTranslatorServerRpc))]
    private static bool SignalTranslatorPrefix(string __0)
    {
        // __0 is the RPC's first argument, the translator message.
        try
        {
            if (!inLocalTerminalParse || !ZeroConfig.WitchTaboo.Value || !ZeroNet.IsServer)
            {
                return true;
            }

            float now = UnityEngine.Time.realtimeSinceStartup;
            if (!TabooMatcher.IsTabooInContext(__0, now))
            {
                // Remembered so later messages are checked in context.
                TabooMatcher.Remember(__0, now);
                return true;
            }
        }
        catch (Exception e)
        {
            PatchGuard.Failed("Taboo check (signal translator)", e);
            // On a failed check the message is sent as usual.
            return true;
        }

        TabooMatcher.Forget();

        try
        {
            Witch.Server_Offend(TabooChannel.SignalTranslator);
        }
        catch (Exception e)
        {
            PatchGuard.Failed("The Witch's hand (signal translator)", e);
        }

        return false;
    }
}
