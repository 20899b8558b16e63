using GameNetcodeStuff;
using System;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace LethalZero.UI;

// The Witch's fog: one ball of it, pinned to the victim's heart and carried where they go. It begins
// thin and nearly dispelled, then thickens and closes in as the hand closes.
internal static class WitchFog
{
    private const float Reach = 12f;
    private const float Thickest = 0.05f; // metres of clear air wherever it stands thickest
    private const float PocketAtFirst = 11f; // where it begins, nearly dispelled
    private const float ClosesBy = 1.8f; // seconds for the pocket to close in
    private const float GathersBy = 1.2f; // ...and for the fog itself to thicken behind it
    private const float PocketPerBeat = 0.2f; // what each beat of the heart lets through

    private const float WispRepeats = 4f;

    /// <summary>
    /// About 2.937 m. Over 0.1–1.8 s the pocket shrinks from 11 m to this. A full heartbeat takes
    /// 0.2 m more, never below 0.5 m.
    /// </summary>
    private static readonly float PocketClosed = WitchHand.PortalDistance * Mathf.Cos(WitchHand.ArmPitch * Mathf.Deg2Rad) + 0.1f;
    private static readonly Vector3 WispDrift = new Vector3(0.03f, 0.012f, -0.02f);

    private static GameObject root;
    private static LocalVolumetricFog fog;
    private static PlayerControllerB victim;
    private static Texture3D wisps;

    internal static void Show(PlayerControllerB taken)
    {
        // Only one fog exists at a time. A null victim just clears the old one.
        Hide();
        if (taken == null) return;

        try
        {
            victim = taken;
            root = new GameObject("LethalZero.WitchFog");

            // Built switched off and switched on once it is fully set up.
            root.SetActive(false);
            root.transform.rotation = Quaternion.Euler(0f, taken.transform.eulerAngles.y + WitchHand.ArmYaw, 0f);

            fog = root.AddComponent<LocalVolumetricFog>();

            fog.parameters.albedo = Color.black;
            fog.parameters.anisotropy = 0f;

            fog.parameters.blendingMode = LocalVolumetricFogBlendingMode.Additive;
            fog.parameters.invertFade = true;
            fog.parameters.falloffMode = LocalVolumetricFogFalloffMode.Linear;
            fog.parameters.maskMode = LocalVolumetricFogMaskMode.Texture;
            fog.parameters.volumeMask = Wisps();
            fog.parameters.textureTiling = Vector3.one * WispRepeats;
            // This compensates for the time scale at the moment of Show. At HaltScale the drift is
            // 100 times faster, so it keeps its on-screen pace. It is not updated later.
            fog.parameters.textureScrollingSpeed = WispDrift / Mathf.Max(Time.timeScale, 0.001f);

            // What it is a moment before anyone is touched.
            Animate(0f, 0f);
            root.SetActive(true);
        }
        catch (Exception e)
        {
            // Cosmetic: the grab itself must still land.
            Plugin.Log.LogWarning("The Witch's fog could not be shown: " + e.Message);
            Hide();
        }
    }

    internal static void Animate(float clipSeconds, float heartPulse)
    {
        if (root == null) return;
        // A destroyed player also compares equal to null here.
        if (victim == null)
        {
            // Nothing is tied to it any more, so the fog goes too.
            Hide();
            return;
        }

        root.transform.position = WitchHand.Heart(victim);

        var size = WitchHand.Size(victim);

        // The clear pocket closes in over time and opens a little with each beat.
        var pocket = Mathf.Lerp(PocketAtFirst, PocketClosed, Smooth(0.1f, ClosesBy, clipSeconds));
        pocket = Mathf.Max(0.5f, pocket - PocketPerBeat * Mathf.Clamp01(heartPulse));

        // The fade is the share of the box taken by the pocket edge: about 0.042 at 11 m and about
        // 0.378 when closed.
        var pocketFade = Mathf.Clamp((Reach - pocket) / (2f * Reach), 0.01f, 0.5f);
        fog.parameters.size = Vector3.one * (2f * Reach * size);
        fog.parameters.positiveFade = Vector3.one * pocketFade;
        fog.parameters.negativeFade = Vector3.one * pocketFade;

        // Within that pocket the fog thickens: thin at first, opaque by the time it closes in.
        var thickness = Smooth(0f, GathersBy, clipSeconds);
        // At t = 0 the clear path is 100 × size metres, so the fog is almost invisible. From 1.2 s
        // it is 0.05 × size.
        fog.parameters.meanFreePath = Thickest * size / Mathf.Max(thickness, 0.0005f);
    }

    internal static void Hide()
    {
        if (root != null) Object.Destroy(root);
        root = null;
        fog = null;
        victim = null;
    }

    private static float Smooth(float from, float to, float x)
    {
        x = Mathf.Clamp01((x - from) / (to - from));
        return x * x * (3f - 2f * x);
    }

    // Soft value noise that tiles.
    private static Texture3D Wisps()
    {
        if (wisps != null) return wisps;

        const int cells = 32;
        var rng = new System.Random(1107); // fixed seed: the same smoke every game

        // Two octaves of noise.
        var low = Lattice(rng, 4);
        // Both lattices come from one seeded generator, so this draw order is part of the fixed
        // pattern.
        var high = Lattice(rng, 8);

        var pixels = new Color32[cells * cells * cells];
        for (var z = 0; z < cells; z++)
        {
            for (var y = 0; y < cells; y++)
            {
                for (var x = 0; x < cells; x++)
                {
                    var u = (x + 0.5f) / cells;
                    var v = (y + 0.5f) / cells;
                    var w = (z + 0.5f) / cells;

                    var density = 0.68f * Sample(low, 4, u, v, w) + 0.32f * Sample(high, 8, u, v, w);
                    // Remaps 0.28–0.72 to 0–1. Alpha then runs from 0.12 to 1, bytes 31 to 255.
                    density = Mathf.Clamp01((density - 0.28f) / 0.44f);

                    // Floor of 0.12: the fog is still thinly there in the gaps between the wisps.
                    var a = 0.12f + 0.88f * Smooth01(density);
                    pixels[(z * cells + y) * cells + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
        }

        // Repeat, so it tiles and scrolls past its edge.
        wisps = new Texture3D(cells, cells, cells, TextureFormat.RGBA32, false)
        {
            name = "LethalZero.WitchFogWisps",
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.HideAndDontSave,
        };

        wisps.SetPixels32(pixels);
        wisps.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return wisps;
    }

    private static float[] Lattice(System.Random rng, int cells)
    {
        var lattice = new float[cells * cells * cells];
        for (var i = 0; i < lattice.Length; i++) lattice[i] = (float)rng.NextDouble();
        return lattice;
    }

    private static float Sample(float[] lattice, int cells, float u, float v, float w)
    {
        float At(int ix, int iy, int iz) =>
            lattice[((((iz % cells) + cells) % cells) * cells + (((iy % cells) + cells) % cells)) * cells + (((ix % cells) + cells) % cells)];

        var fx = u * cells;
        var fy = v * cells;
        var fz = w * cells;

        int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy), z0 = Mathf.FloorToInt(fz);
        var tx = Ease(fx - x0);
        var ty = Ease(fy - y0);
        var tz = Ease(fz - z0);

        var atZ0 = Mathf.Lerp(Mathf.Lerp(At(x0, y0, z0), At(x0 + 1, y0, z0), tx), Mathf.Lerp(At(x0, y0 + 1, z0), At(x0 + 1, y0 + 1, z0), tx), ty);
        var atZ1 = Mathf.Lerp(Mathf.Lerp(At(x0, y0, z0 + 1), At(x0 + 1, y0, z0 + 1), tx), Mathf.Lerp(At(x0, y0 + 1, z0 + 1), At(x0 + 1, y0 + 1, z0 + 1), tx), ty);
        return Mathf.Lerp(atZ0, atZ1, tz);
    }

    private static float Ease(float k) => k * k * (3f - 2f * k);

    private static float Smooth01(float t) => t * t * (3f - 2f * t);
}
