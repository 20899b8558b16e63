/*
 * Declares the plug-in's settings as BepInEx config entries in four groups (rewinding the day,
 * reseeding randomness, the taboo punishment and the time stop) and binds each one to a key in the
 * plug-in's config file, with a default and a description. Bind must run once before any entry is
 * read, because every field stays null until then. A value already saved in the file takes the
 * place of the default. Only the two float settings carry acceptable ranges, so only they are
 * clamped; the other numbers are stored as given.
 */
using BepInEx.Configuration;

namespace LethalZero.Config
{
    /// <summary>
    /// The plug-in's settings, in BepInEx's config file. Read where they are used, each time, so
    /// a change made while the game runs takes effect at the next use.
    /// </summary>
    internal static class ZeroConfig
    {
        // Loop
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> FastRewind;
        internal static ConfigEntry<int> MaxLoopsPerDay;
        internal static ConfigEntry<bool> LoopAtCompany;
        internal static ConfigEntry<bool> LoopOnChallengeMoon;

        // Determinism
        internal static ConfigEntry<bool> DeterministicRng;

        // Taboo
        internal static ConfigEntry<bool> WitchTaboo;
        internal static ConfigEntry<string> TabooWords;
        internal static ConfigEntry<string> TabooPatterns;
        internal static ConfigEntry<int> TabooDamage;
        internal static ConfigEntry<bool> TabooEscalation;
        internal static ConfigEntry<int> TabooLethalStrike;
        internal static ConfigEntry<bool> TabooCanKill;
        internal static ConfigEntry<float> TabooListenerChance;

        // Time stop
        internal static ConfigEntry<bool> TimeStop;
        internal static ConfigEntry<float> TimeStopSeconds;
        internal static ConfigEntry<bool> TimeStopSilence;

        /// <summary>
        /// Must run before any other code reads these fields. Each setting is found by its section
        /// and key together, so renaming either one leaves a user's saved value behind, and the
        /// setting falls back to its default.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // Section names are held in constants so that every key of a section lands under the
            // same [header] in the file.
            const string loop = "Loop";
            Enabled = config.Bind(loop, "Enabled", true,
                "Whether the host's death rewinds the day to its start (Return by Death).");
            FastRewind = config.Bind(loop, "FastRewind", true,
                "Put the ship straight back in orbit behind the black screen instead of waiting for the normal take-off.");
            // No acceptable range is attached here, so a negative number is stored as given; the
            // description gives a meaning only to 0.
            MaxLoopsPerDay = config.Bind(loop, "MaxLoopsPerDay", 0,
                "How many times one day can be rewound; 0 means no limit.");
            LoopAtCompany = config.Bind(loop, "LoopAtCompany", false,
                "Whether a death at the Company rewinds the day as well.");
            LoopOnChallengeMoon = config.Bind(loop, "LoopOnChallengeMoon", false,
                "Whether a death on a challenge moon rewinds the day as well.");

            DeterministicRng = config.Bind("Determinism", "DeterministicRng", true,
                "Reseed the game's random generators from the day's seed, so a rewound day plays out as it did.");

            const string taboo = "Taboo";
            WitchTaboo = config.Bind(taboo, "WitchTaboo", true,
                "Whether the host speaking of Return by Death, in chat or on the signal translator, brings the Witch's hand.");
            // Cleaned like the messages themselves (case, accents, leet, spacing), so each phrase
            // need only be written once in plain lower case.
            TabooWords = config.Bind(taboo, "TabooWords",
                "return by death, returned from death, came back from the dead, i died and came back",
                "Comma-separated phrases that count as speaking of Return by Death.");
            // Messages are lower-cased before they are matched, so patterns must be lower case.
            TabooPatterns = config.Bind(taboo, "TabooPatterns",
                @"\b(returns?|returned|returning) by death\b;\bi('?ve| have)? died (here )?before\b",
                "Semicolon-separated regular expressions, in lower case, that also count as speaking of it.");
            // TabooDamage and TabooLethalStrike take any int, because neither one has an
            // acceptable range attached.
            TabooDamage = config.Bind(taboo, "TabooDamage", 10,
                "Damage the hand deals on the day's first strike.");
            TabooEscalation = config.Bind(taboo, "TabooEscalation", true,
                "Double the damage with each further strike of the day (at most 1000).");
            TabooLethalStrike = config.Bind(taboo, "TabooLethalStrike", 0,
                "From this strike of the day on, the hand kills; 0 means never.");
            TabooCanKill = config.Bind(taboo, "TabooCanKill", true,
                "Whether the hand's damage can kill; when off it always leaves 1 health.");
            // The range clamps a value outside 0 to 1 when it is set. For example, 1.5 read from
            // the file becomes 1.
            TabooListenerChance = config.Bind(taboo, "TabooListenerChance", 0.25f,
                new ConfigDescription(
                    "Chance, from the day's second strike on, that the hand takes the nearest crewmate who heard instead of the host.",
                    new AcceptableValueRange<float>(0f, 1f)));

            const string timeStop = "Time stop";
            TimeStop = config.Bind(timeStop, "TimeStop", true,
                "Whether time stands still while the Witch's hand is out.");
            // The range clamps this value the same way to between 0.25 and 10 seconds, so 0
            // becomes 0.25 and 30 becomes 10.
            TimeStopSeconds = config.Bind(timeStop, "TimeStopSeconds", 2f,
                new ConfigDescription(
                    "How long the hand holds time still when there is no hand sound to time it by.",
                    new AcceptableValueRange<float>(0.25f, 10f)));
            TimeStopSilence = config.Bind(timeStop, "TimeStopSilence", true,
                "Whether the world's sound pauses while time stands still.");
        }
    }
}
