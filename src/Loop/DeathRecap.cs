/*
 * Turns a death into one sentence built from pieces: a verb from the cause, the enemy doing the
 * killing, where the player was, and the in-game clock. While the Witch's hand is closing, the
 * verb and killer are forced to "Crushed by the Witch's hand". Killer and Clock can return null,
 * and their pieces are then left out. Where always adds a place. For example, with a Strangulation
 * cause, no killer, a player inside the building and a clock reading 3:00 PM, the result is
 * "Strangled inside the building at 3:00 PM.".
 */
using System;
using System.Globalization;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalZero.Loop;

/// Describes a player's death in one plain sentence: how, by what, where and when.
internal static class DeathRecap
{
    /// One sentence about the death. Pieces that are unknown are left out.
    internal static string? Describe(PlayerControllerB? player, CauseOfDeath cause)
    {
        // There is nothing to describe without a player.
        if (player == null)
        {
            return null;
        }

        // The Witch check overrides both the killer lookup and the cause.
        bool handClosing = Taboo.Witch.HandIsClosing;
        string? killer = handClosing ? "the Witch's hand" : Killer(player);
        // hasKiller only matters for Unknown or unlisted causes, where it chooses between "Killed"
        // and "Died".
        string how = handClosing ? "Crushed" : How(cause, hasKiller: killer != null);
        if (killer != null)
        {
            how += " by " + killer;
        }

        // Where returns its own leading space, so it can be appended directly.
        how += Where(player);

        string? clock = Clock();
        if (clock != null)
        {
            how += " at " + clock;
        }

        return how + ".";
    }

    /// <summary>
    /// Unknown and any cause not listed both map to the same fallback.
    /// </summary>
    private static string How(CauseOfDeath cause, bool hasKiller) =>
        cause switch
        {
            CauseOfDeath.Bludgeoning => "Bludgeoned",
            CauseOfDeath.Gravity => "Fell",
            CauseOfDeath.Blast => "Blown up",
            CauseOfDeath.Strangulation => "Strangled",
            CauseOfDeath.Suffocation => "Suffocated",
            CauseOfDeath.Mauling => "Mauled",
            CauseOfDeath.Gunshots => "Shot",
            CauseOfDeath.Crushing => "Crushed",
            CauseOfDeath.Drowning => "Drowned",
            CauseOfDeath.Abandoned => "Left behind",
            CauseOfDeath.Electrocution => "Electrocuted",
            CauseOfDeath.Kicking => "Kicked",
            CauseOfDeath.Burning => "Burned",
            CauseOfDeath.Stabbing => "Stabbed",
            CauseOfDeath.Fan => "Caught in a fan",
            CauseOfDeath.Inertia => "Crashed",
            CauseOfDeath.Snipped => "Snipped",
            CauseOfDeath.Scratching => "Clawed",
            CauseOfDeath.Unknown => hasKiller ? "Killed" : "Died",
            _ => hasKiller ? "Killed" : "Died",
        };

    /// The enemy the player was caught by, with its article, or null when there
    /// is none or it has no name.
    private static string? Killer(PlayerControllerB player)
    {
        // A player not caught in an enemy's animation has no known killer.
        var enemy = player.inAnimationWithEnemy;
        if (enemy == null)
        {
            return null;
        }

        // The scan node's header before the enemy type's name.
        var scan = enemy.GetComponentInChildren<ScanNodeProperties>(true);
        // Whitespace-only header text falls through to the enemy type's name.
        string? name = scan != null && !string.IsNullOrWhiteSpace(scan.headerText)
            ? scan.headerText
            : enemy.enemyType != null ? enemy.enemyType.enemyName : null;

        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        name = name.Trim();
        // The article comes from the first letter only. For example, "Owl" becomes "an Owl" and
        // "Crab" becomes "a Crab".
        return (("aeiouAEIOU".IndexOf(name[0]) >= 0) ? "an " : "a ") + name;
    }

    private static string Where(PlayerControllerB player)
    {
        // The ship is checked before the building, so a player flagged as in both counts as in the
        // ship.
        var sor = StartOfRound.Instance;
        if (player.isInHangarShipRoom)
        {
            return " in the ship";
        }

        if (player.isInsideFactory)
        {
            return " inside the building";
        }

        // A level without a clock is the Company.
        if (sor != null && sor.currentLevel != null && !sor.currentLevel.planetHasTime)
        {
            return " at the Company";
        }

        return " outside";
    }

    private static string? Clock()
    {
        var sor = StartOfRound.Instance;
        var tod = TimeOfDay.Instance;
        if (sor == null || tod == null || sor.currentLevel == null || !sor.currentLevel.planetHasTime)
        {
            return null;
        }

        // Minutes since midnight; the day starts at 6:00 AM.
        int minutes = (int)(tod.normalizedTimeOfDay * (60 * tod.numberOfHours)) + 360;
        // For example, normalizedTimeOfDay 0.5 with 18 hours gives 540 + 360 = 900 minutes, which
        // is hour 15.
        int hour = minutes / 60;
        // Any time at or past hour 24 is shown as midnight.
        if (hour >= 24)
        {
            return "12:00 AM";
        }

        string period = hour < 12 ? "AM" : "PM";
        // Hour 12 is left alone, so noon reads "12:xx PM", and hour 15 becomes 3.
        if (hour > 12)
        {
            hour %= 12;
        }

        // The invariant culture and the "00" format give a result such as "3:05 PM".
        return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00} {2}", hour, minutes % 60, period);
    }
}
