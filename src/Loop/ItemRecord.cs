using GameNetcodeStuff;
using LethalZero.Determinism;
using Unity.Netcode;
using UnityEngine;

namespace LethalZero.Loop;

/// <summary>
/// A ship item the server has talked about: what it is, its scrap value, battery, holder
/// and slot, and its position and rotation.
/// </summary>
internal sealed class ItemRecord
{
    internal int ItemId;
    /// <summary>
    /// Detail, ScrapValue, BatteryCharge, HeldByPlayer and Slot start at -1, not 0, so an unset
    /// field is told apart from a real zero such as slot 0 or player 0.
    /// </summary>
    internal int Detail = -1;
    internal int ScrapValue = -1;
    internal float BatteryCharge = -1f;
    internal bool InUse;
    internal ulong Key;
    internal float DetailTime;
    internal int HeldByPlayer = -1;
    internal int Slot = -1;
    internal Vector3 Position;
    internal Vector3 Rotation;
    /// <summary>
    /// SaveData counts only when HasSaveData is set; 0 alone does not mean saved.
    /// </summary>
    internal bool HasSaveData;
    internal int SaveData;
    internal bool BatteryEmpty;
}
