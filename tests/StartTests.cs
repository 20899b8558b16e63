/*
 * Starts the game once and checks the plug-in's start-up: version banner, seven network messages,
 * hand mesh, a KillPlayer patch and 17 config entries. A lever pull then shows a patched game
 * method actually reaching the plug-in.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace LethalZero.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsBindsPatchesAndRegisters()
        {
            using var game = new Game();
            Assert.True(game.Logged("Lethal:Zero 0.2.2 loaded"));
            Assert.True(game.Logged("Registered 7 network messages."));
            Assert.True(game.Logged("Witch's hand: 1 triangles"));
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "KillPlayer");
            Assert.Equal(17, Chainloader.PluginInfos["LethalZero"].Instance.Config.Entries.Count());
            // A patched game method takes the plug-in's path: the lever from orbit takes the checkpoint.
            game.Run("lever");
            Assert.True(game.Logged("Checkpoint set: 41 Alpha"));
        }
    }
}
