using UnityEngine;

namespace LethalZero.UI
{
    /// <summary>
    /// A dial over the game's sound. Turning it down lowers the listener's volume and muffles
    /// what is heard through the HUD's low-pass filter. Restoring it puts back the volume the
    /// player had and opens the filter again.
    /// </summary>
    internal static class WorldAudio
    {
        private const float OpenCutoff = 20000f;
        private const float MuffledCutoff = 220f;

        private static float master = 1f;
        private static bool held;
        private static float level = 1f;
        /// <summary>
        /// -1 means nothing has been written yet, so there is no outside change to adopt.
        /// </summary>
        private static float written = -1f;

        /// <summary>
        /// The volume the player set, whether or not the dial is holding the listener.
        /// </summary>
        internal static float MasterVolume => held ? master : AudioListener.volume;

        /// <summary>
        /// <paramref name="newLevel"/> is a fraction, 0 to 1. The first call takes the listener's
        /// current volume as the master.
        /// </summary>
        internal static void Set(float newLevel)
        {
            if (!held)
            {
                master = AudioListener.volume;
                written = -1f;
                held = true;
            }
            level = Mathf.Clamp01(newLevel);
            Apply();
        }

        /// <summary>
        /// Puts back the master volume and opens the filter.
        /// </summary>
        internal static void Restore()
        {
            if (!held) return;
            // Adopted before letting go, so a volume the player changed while held is the one put
            // back.
            AdoptOutsideChange();
            held = false;
            AudioListener.volume = master;
            AudioLowPassFilter low = Filter();
            if (low != null) low.cutoffFrequency = OpenCutoff;
        }

        /// <summary>
        /// Re-applied while the dial is held.
        /// </summary>
        internal static void Tick()
        {
            // Re-applying picks up outside volume changes and keeps the filter where the dial puts
            // it.
            if (held) Apply();
        }

        private static void Apply()
        {
            AdoptOutsideChange();
            // Squared, so the volume falls off faster than the dial.
            written = master * level * level;
            AudioListener.volume = written;

            AudioLowPassFilter low = Filter();
            if (low == null) return;
            // At either end the filter is left open; at 0 the listener is silent anyway.
            if (level <= 0f || level >= 1f)
            {
                low.cutoffFrequency = OpenCutoff;
                return;
            }
            low.enabled = true;
            // Geometric between the two cutoffs: a dial of 0.5 gives 20000 × √(220 / 20000) ≈ 2098
            // Hz.
            low.cutoffFrequency = OpenCutoff * Mathf.Pow(MuffledCutoff / OpenCutoff, 1f - level);
        }

        /// <summary>
        /// If something other than this dial has changed the listener's volume since it was last
        /// written, that value is taken as the new master.
        /// </summary>
        private static void AdoptOutsideChange()
        {
            // A change within Mathf.Approximately's tolerance of the written value is not taken as
            // new.
            if (written >= 0f
                && !Mathf.Approximately(AudioListener.volume, written))
                master = AudioListener.volume;
        }

        private static AudioLowPassFilter Filter()
        {
            // The HUD's own low-pass filter on the listener.
            HUDManager hud = HUDManager.Instance;
            return hud != null ? hud.audioListenerLowPass : null;
        }
    }
}
