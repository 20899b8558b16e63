using LethalZero.Config;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace LethalZero.UI;

internal static class TimeStop
{
    private const float HaltScale = 0.01f; // never exactly zero
    private const float VignetteIntensity = 0.45f;
    private const float VignettePulse = 0.3f;

    private static bool active;
    private static bool audioPaused;
    private static int generation;
    private static float savedScale = 1f;
    private static System.Action release;

    private static Volume volume;
    private static Vignette vignette;

    internal static bool Active => active;

    internal static IEnumerator Run(float hold, System.Action onHalt, System.Action<float> onHold = null, System.Action onRelease = null)
    {
        // The generation is taken before Release, so the earlier stop's release callback runs
        // first and that earlier loop then sees a newer generation and exits without restoring
        // anything.
        var gen = ++generation;

        Release();
        release = onRelease;

        // While a stop is already active, savedScale keeps the rate from before the first one. A
        // rate at or below HaltScale is never saved as the rate to return to; 1 is used instead.
        if (!active)
        {
            // Nested stops must not lose the real rate: keep whichever one was saved first.
            savedScale = Time.timeScale > HaltScale ? Time.timeScale : 1f;
            active = true;
        }

        PrepareVolume();
        Time.timeScale = HaltScale;
        if (volume != null) volume.weight = 1f;

        if (ZeroConfig.TimeStopSilence.Value)
        {
            AudioListener.pause = true;
            audioPaused = true;
        }

        try { onHalt?.Invoke(); }
        catch (Exception e) { Plugin.Log.LogError($"Time stop callback failed: {e}"); }

        // Real time, because scaled time barely moves at HaltScale: a 2 s hold would otherwise
        // last about 200 s.
        var started = Time.realtimeSinceStartup;
        while (true)
        {
            // A newer stop or a cancel owns the restore now.
            if (gen != generation) yield break;

            var elapsed = Time.realtimeSinceStartup - started;
            if (elapsed >= hold) break;

            if (onHold != null)
            {
                try { onHold(elapsed); }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Time stop callback failed: {e}");
                    // A failing hold callback is dropped, but the hold still runs its full length.
                    onHold = null;
                }
            }

            yield return null;
        }

        Restore();
    }

    internal static void Pulse(float amount)
    {
        // Intensity ranges from 0.45 at rest to 0.75 at amount 1. Amounts outside 0..1 are
        // clamped.
        if (vignette != null) vignette.intensity.Override(VignetteIntensity + VignettePulse * Mathf.Clamp01(amount));
    }

    internal static void Cancel()
    {
        if (!active) return;
        // Bumping the generation makes the running coroutine exit on its next frame instead of
        // restoring a second time.
        generation++;
        Restore();
    }

    private static void Restore()
    {
        Time.timeScale = savedScale;

        if (audioPaused)
        {
            AudioListener.pause = false;
            audioPaused = false;
        }

        if (volume != null) volume.weight = 0f;
        Pulse(0f);
        active = false;
        // The release callback runs last, so it sees the time scale, audio and volume already
        // restored.
        Release();
    }

    private static void Release()
    {
        var action = release;
        release = null;

        try { action?.Invoke(); }
        catch (Exception e) { Plugin.Log.LogError($"Time stop callback failed: {e}"); }
    }

    private static void PrepareVolume()
    {
        try
        {
            if (volume == null)
            {
                var go = new GameObject("LethalZero.TimeStopVolume");
                Object.DontDestroyOnLoad(go);
                volume = go.AddComponent<Volume>();
                volume.isGlobal = true;
                // The high priority lets it override the game's own global volumes. Its weight
                // stays 0 until a stop sets it to 1.
                volume.priority = 10000f;
                volume.weight = 0f;

                var profile = ScriptableObject.CreateInstance<VolumeProfile>();

                var color = profile.Add<ColorAdjustments>(true);
                color.contrast.Override(25f);

                try
                {
                    var curves = profile.Add<ColorCurves>(true);
                    var end = new Vector2(0f, 1f);
                    // On this curve 0.5 leaves saturation alone and 0 removes it. Only hues from
                    // 0.725 to 0.78 keep full colour, with ramps from 0.69 and to 0.82. All other
                    // hues go grey.
                    curves.hueVsSat.Override(new TextureCurve(new[]
                    {
                        new Keyframe(0.0f, 0f),
                        new Keyframe(0.690f, 0f),
                        new Keyframe(0.725f, 0.5f),
                        new Keyframe(0.780f, 0.5f),
                        new Keyframe(0.820f, 0f),
                        new Keyframe(1.0f, 0f),
                    }, 0f, true, ref end));
                }
                catch (Exception e)
                {
                    // Without the choice of hue, every colour is drained.
                    Plugin.Log.LogWarning($"Time stop: could not keep the hand's violet ({e.Message}); draining every colour.");
                    color.saturation.Override(-100f);
                }

                vignette = profile.Add<Vignette>(true);
                vignette.intensity.Override(VignetteIntensity);
                vignette.color.Override(Color.black);

                volume.sharedProfile = profile;
            }

            var gameVolume = Object.FindObjectsOfType<Volume>().FirstOrDefault(v => v != volume && v.isGlobal);
            // Takes the layer of another global volume, so cameras that filter volumes by layer
            // pick this one up too.
            if (gameVolume != null) volume.gameObject.layer = gameVolume.gameObject.layer;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Time stop colour effect unavailable: {e.Message}");
        }
    }
}
