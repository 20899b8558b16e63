/*
 * Tests the Return by Death overlay and the Witch's hand loader. The overlay tests drive fades
 * with Engine.Advance and read alpha, listener volume and the HUD low-pass cutoff at halfway and
 * full points. The loader test writes a minimal hand file built by HandFile into a temporary
 * plug-in folder. Each bad variant must yield exactly one log line naming the reason.
 */
using System;
using System.IO;
using LethalZero.UI;
using UnityEngine;
using Xunit;

namespace LethalZero.Tests
{
    public class UiTests
    {
        // The black screen fades in over SecondsToBlack taking the sound down, and fades out giving back the player's volume.
        [Fact]
        public void OverlayFadesToBlackAndBack()
        {
            using var game = new Game();
            // Set below 1 so the fade-out can be seen to restore this volume, not a fixed full
            // volume.
            AudioListener.volume = 0.8f;
            var overlay = ReturnByDeathOverlay.Get();
            overlay.BeginRewind(false);
            Engine.Advance(ReturnByDeathOverlay.SecondsToBlack / 2f);
            // Half of SecondsToBlack puts alpha near 0.5 and volume near 0.2, while the low-pass
            // cutoff drops below 20000.
            Assert.InRange(overlay.Alpha, 0.45f, 0.55f);
            Assert.InRange(AudioListener.volume, 0.15f, 0.25f);
            Assert.True(game.World.Hud.audioListenerLowPass.cutoffFrequency < 20000f);
            // A full further SecondsToBlack overshoots the fade's end, so alpha must stop at 1 and
            // volume at 0.
            Engine.Advance(ReturnByDeathOverlay.SecondsToBlack);
            Assert.Equal(1f, overlay.Alpha);
            Assert.Equal(0f, AudioListener.volume);
            overlay.EndRewind(false);
            Engine.Advance(ReturnByDeathOverlay.SecondsToBlack / 2f);
            Assert.InRange(overlay.Alpha, 0.45f, 0.55f);
            Engine.Advance(ReturnByDeathOverlay.SecondsToBlack);
            Assert.Equal(0f, overlay.Alpha);
            Assert.Equal(0.8f, AudioListener.volume);
            Assert.Equal(20000f, game.World.Hud.audioListenerLowPass.cutoffFrequency);
        }

        // SnapToBlack is black at once; HideImmediate clears at once and gives the sound back.
        [Fact]
        public void OverlaySnapsAndHidesAtOnce()
        {
            using var game = new Game();
            var overlay = ReturnByDeathOverlay.Get();
            overlay.SnapToBlack();
            Assert.Equal(1f, overlay.Alpha);
            Assert.Equal(0f, AudioListener.volume);
            ReturnByDeathOverlay.HideImmediate();
            Assert.Equal(0f, overlay.Alpha);
            Assert.Equal(1f, AudioListener.volume);
            // A further second of game time must not start a fade again after HideImmediate.
            Engine.Advance(1f);
            Assert.Equal(0f, overlay.Alpha);
        }

        /// <summary>A one-bone, three-vertex, one-triangle hand file in WitchHand.Read's layout.</summary>
        private static byte[] HandFile(string magic = "ZHND", int version = 2, int parent = -1, int corner = 2)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            foreach (char c in magic) w.Write((byte)c);
            w.Write((ushort)version);
            w.Write(30f);
            // Counts after a float of 30: one bone, three vertices and one triangle, matching what
            // the summary describes.
            w.Write((ushort)1); w.Write((byte)1); w.Write((ushort)3); w.Write((ushort)1);
            w.Write((byte)1); w.Write((byte)1); w.Write(new byte[] { 255, 255, 255, 255 });
            w.Write(0.2f); w.Write(0.5f); w.Write(0.8f);
            // -1 gives the single bone no parent. Passing 0 makes it its own parent, which the
            // reader refuses as bones out of order.
            w.Write((sbyte)parent);
            // Twelve floats with ones at positions 0, 5 and 10 and zeros elsewhere.
            for (int i = 0; i < 12; i++) w.Write(i % 5 == 0 ? 1f : 0f);
            for (int v = 0; v < 3; v++) { w.Write((float)v); w.Write(0f); w.Write(0f); w.Write(new byte[] { 0, 0, 255 }); }
            // The triangle's third corner defaults to vertex 2, the last of three; corner 3 points
            // past them, which the reader refuses as a triangle on a missing vertex.
            w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)corner); w.Write((byte)0);
            foreach (float f in new[] { 0f, 0f, 0f, 0f, 0f, 0f, 1f, 1f }) w.Write(f);
            return stream.ToArray();
        }

        // A hand file that is not one, of another version, with bones out of order or a triangle on a missing vertex is refused.
        [Theory]
        [InlineData("magic", "not a hand file")]
        [InlineData("version", "version 3 is not understood (this build reads version 2)")]
        [InlineData("bone", "bones out of order")]
        [InlineData("vertex", "triangle on a missing vertex")]
        public void WitchHandRefusesABrokenFile(string fault, string reason)
        {
            using var game = new Game();
            string dir = Path.Combine(Path.GetTempPath(), "lethalzero-hand-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // Each case spoils exactly one thing: the magic, the version, the bone's parent or
                // a corner index.
                File.WriteAllBytes(Path.Combine(dir, "witch_hand.zmesh"), fault switch
                {
                    "magic" => HandFile(magic: "ZHNX"),
                    "version" => HandFile(version: 3),
                    "bone" => HandFile(parent: 0),
                    _ => HandFile(corner: 3),
                });
                Plugin.PluginDir = dir;
                // The log is cleared just before loading, so Assert.Single sees only the loader's
                // refusal line.
                game.Log.Clear();
                WitchHand.Load();
                Assert.Equal($"Could not read 'witch_hand.zmesh' ({reason}); the Witch's hand will not be shown.", Assert.Single(game.Log));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
