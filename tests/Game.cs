using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Example;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LethalZero.Tests
{
    /// <summary>
    /// One game as the example starts it: the world, the plug-in loaded through BepInEx's loader, a host session.
    /// Each test gets a fresh one; the engine, the patches and the config are reset first.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        internal readonly World World;
        internal readonly Commands Commands;
        internal readonly List<string> Log = new List<string>();
        private readonly string configDir = Path.Combine(Path.GetTempPath(), "lethalzero-tests-" + Guid.NewGuid().ToString("N"));

        /// <param name="host">A port crewmates can join on.</param>
        /// <param name="join">The port of a host to join as a crewmate.</param>
        internal Game(bool spawnContents = true, int host = 0, int join = 0)
        {
            Engine.Reset();
            new Harmony("LethalZero").UnpatchAll("LethalZero");
            Paths.ConfigPath = configDir;
            Logger.ConsoleLevel = LogLevel.None;
            Logger.LogWritten += OnLog;
            World = new World();
            Chainloader.LoadPlugins(typeof(Plugin).Assembly.Location);
            if (join > 0) Assert.True(NetworkManager.Singleton.StartClient(join));
            else NetworkManager.Singleton.StartHost(host);
            if (spawnContents && join == 0) World.SpawnShipContents();
            Commands = new Commands(World, seconds => Engine.Advance(seconds));
            Engine.Step();
        }

        private void OnLog(LogLevel level, string source, string text) => Log.Add(text);

        internal static PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;

        internal void Run(params string[] lines)
        {
            foreach (string line in lines) Commands.Run(line);
        }

        internal bool Logged(string part) => Log.Any(l => l.Contains(part));

        internal int Count(string part) => Log.Count(l => l.Contains(part));

        /// <summary>What the example prints to the console while it runs these lines.</summary>
        internal string Output(params string[] lines)
        {
            TextWriter was = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            try { Run(lines); }
            finally { Console.SetOut(was); }
            return text.ToString();
        }

        /// <summary>The items in the ship room, as a player sees them.</summary>
        internal static GrabbableObject[] ShipItems() =>
            UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => g.isInShipRoom && g is not ClipboardItem).ToArray();

        internal void Config(string key, string value) => Run($"config {key} {value}");

        /// <summary>Lands on the current moon and waits until the doors are open.</summary>
        internal void Land() => Run("lever", "wait 6");

        public void Dispose()
        {
            Logger.LogWritten -= OnLog;
            Engine.Reset();
            if (Directory.Exists(configDir)) Directory.Delete(configDir, true);
        }
    }
}
