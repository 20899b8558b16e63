using System;

namespace LethalZero.Loop;

/// <summary>
/// A part of the plug-in that leans on a game member some builds of the game lack. Used as an
/// exception filter around the call: a missing member switches the part off for the rest of the
/// session instead of failing every time it is reached.
/// </summary>
internal sealed class GameFeature
{
    /// <summary>What the player loses when the feature goes off, e.g. "restoring the television".</summary>
    private readonly string what;

    internal bool Off { get; private set; }

    internal GameFeature(string what) => this.what = what;

    /// <summary>
    /// True when <paramref name="e"/> says this build of the game lacks a member or type the
    /// feature uses; the feature then goes off. Any other exception is left to the caller.
    /// </summary>
    internal bool Missing(Exception e)
    {
        // MissingFieldException and MissingMethodException are both MissingMemberExceptions.
        if (e is not (MissingMemberException or TypeLoadException)) return false;

        // Said once: later calls are skipped through Off, but a caller already inside its try
        // may still land here.
        if (!Off)
        {
            Off = true;
            Plugin.Log.LogWarning($"This build of the game lacks {e.Message}; {what} is switched off.");
        }
        return true;
    }
}
