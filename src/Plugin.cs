using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LethalZero.Loop;
using LethalZero.Patches;
using LethalZero.Taboo;
using LethalZero.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LethalZero;

/// <summary>
/// The BepInEx plug-in: binds the config, patches the game and starts the loop, the Witch and
/// the runner that drives them every frame.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "LethalZero";
    internal const string Name = "Lethal:Zero";
    /// <summary>Must match LoopManager's, which crewmates compare in the handshake.</summary>
    internal const string Version = "0.2.2";

    internal static ManualLogSource Log;
    /// <summary>The folder of LethalZero.dll, where its art and sounds are.</summary>
    internal static string PluginDir;

    private void Awake()
    {
        Log = Logger;
        PluginDir = Path.GetDirectoryName(Info.Location);
        ZeroConfig.Bind(Config);

        Harmony harmony = new Harmony(Guid);
        harmony.PatchAll(Assembly.GetExecutingAssembly());
        LoopPatches.PatchLoadPauses(harmony);

        LoopManager.Init();
        Witch.Init();
        WitchHand.Load();
        ReturnByDeathAudio.Load();

        // An object of its own rather than this one, which BepInEx may let the game destroy.
        GameObject runner = new GameObject("LethalZero.Runner");
        DontDestroyOnLoad(runner);
        runner.AddComponent<ZeroRunner>();

        SceneManager.sceneLoaded += LoopPatches.OnSceneLoaded;

        Log.LogInfo($"{Name} {Version} loaded; {harmony.GetPatchedMethods().Count()} game methods patched.");
    }
}
