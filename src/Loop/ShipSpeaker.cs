/*
 * Follows which clip the ship speaker is playing and when it began, using the audio DSP clock, so
 * playback can be saved and restarted at the same point. Track runs a vanilla coroutine and then
 * marks the announcement clip as started. Capture saves the clip and elapsed offset only while it
 * is still audibly playing, and Resume replays that saved clip from the offset. Silence and
 * OnDisabled forget the live clip, and Reset also drops the checkpoint.
 */
using System;
using System.Collections;
using UnityEngine;

namespace LethalZero.Loop
{
    // Remembers the clip on the ship speaker so it can be captured and resumed at the same offset.
    internal static class ShipSpeaker
    {
        private static AudioClip playing;
        private static double startedAt;
        private static AudioClip checkpointClip;
        private static float checkpointOffset;

        internal static void Reset()
        {
            playing = null;
            checkpointClip = null;
        }

        // Run the vanilla tick and remember which clip was on the speaker.
        internal static IEnumerator Track(IEnumerator vanilla, Func<AudioClip> announcement)
        {
            while (vanilla.MoveNext()) yield return vanilla.Current;
            // The clip is read only after the vanilla coroutine ends, and offset 0 marks it as
            // starting now.
            Mark(announcement(), 0f);
        }

        internal static void OnDisabled() => playing = null;

        private static void Mark(AudioClip clip, float offset)
        {
            playing = clip;
            // The start is backdated by offset, so the elapsed time is always dspTime minus
            // startedAt.
            startedAt = AudioSettings.dspTime - offset;
        }

        internal static void Capture(StartOfRound sor)
        {
            // Cleared first so a failed capture leaves no stale checkpoint.
            checkpointClip = null;
            var source = sor != null ? sor.speakerAudioSource : null;
            if (source == null || playing == null || !source.isPlaying) return;
            var offset = (float)(AudioSettings.dspTime - startedAt);
            // Clips within 0.25 s of their end are not saved; with a 10 s clip, an offset of 9.8 s
            // is dropped.
            if (offset < 0f || offset >= playing.length - 0.25f) return;
            checkpointClip = playing;
            checkpointOffset = offset;
        }

        internal static void Silence(StartOfRound sor)
        {
            playing = null;
            var source = sor != null ? sor.speakerAudioSource : null;
            if (source != null) source.Stop();
        }

        internal static void Resume(StartOfRound sor)
        {
            var source = sor != null ? sor.speakerAudioSource : null;
            if (source == null || checkpointClip == null) return;
            try
            {
                source.Stop();
                source.clip = checkpointClip;
                source.loop = false;
                // Kept at least 0.1 s short of the end; Max covers clips shorter than that.
                source.time = Mathf.Clamp(checkpointOffset, 0f, Mathf.Max(0f, checkpointClip.length - 0.1f));
                source.Play();
                // Re-marking lets a later Capture measure from the resumed position.
                Mark(checkpointClip, checkpointOffset);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not resume the ship speaker: {e.Message}");
            }
        }
    }
}
