using LethalZero.Loop;
using LethalZero.UI;
using UnityEngine;

namespace LethalZero;

/// <summary>
/// The plug-in's one living object: the loop's and the Witch's coroutines run on it, and its
/// Update drives the per-frame work that no game method calls.
/// </summary>
internal sealed class ZeroRunner : MonoBehaviour
{
    internal static ZeroRunner Instance { get; private set; }

    private void Awake() => Instance = this;

    private void Update()
    {
        LoopManager.Tick();
        WorldAudio.Tick();
    }
}
