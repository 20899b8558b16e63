/*
 * Carries the loop's own messages over Netcode's named messages. Callers register handlers by name
 * with On, and EnsureRegistered attaches them all to the listening manager's
 * CustomMessagingManager. Dispatch turns each incoming byte array into a BinaryReader for its
 * handler. Outgoing payloads are built by Build, and SendToClients or SendToServer picks the
 * targets before Send writes them out. A handler added after EnsureRegistered has run is attached
 * only when a different messaging manager appears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LethalZero.Determinism;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalZero.Net;

/// <summary>
/// Plumbing for the loop's own messages, on the game's named-message system.
///
/// The handlers are registered on the CustomMessagingManager once a NetworkManager is
/// listening, and again whenever that manager changes.
///
/// A handler that throws is logged and skipped, and the connection stays up.
/// </summary>
internal static class ZeroNet
{
    internal const int Protocol = 2;
    private const string Prefix = "LethalZero/";
    internal const string Hello = "LethalZero/Hello";
    internal const string Checkpoint = "LethalZero/Checkpoint";
    internal const string RewindBegin = "LethalZero/RewindBegin";
    internal const string ShipLeave = "LethalZero/ShipLeave";
    internal const string ItemSync = "LethalZero/ItemSync";
    internal const string RewindEnd = "LethalZero/RewindEnd";
    internal const string WitchHand = "LethalZero/WitchHand";

    /// <summary>
    /// Keyed by message name; calling On again with the same name replaces the earlier handler.
    /// </summary>
    private static readonly Dictionary<string, Action<ulong, BinaryReader>> Handlers = new();
    /// <summary>
    /// Compared by reference, so handlers are attached once per messaging manager.
    /// </summary>
    private static CustomMessagingManager registeredOn;

    internal static bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

    internal static void On(string name, Action<ulong, BinaryReader> handler)
    {
        Handlers[name] = handler;
    }

    internal static void EnsureRegistered()
    {
        NetworkManager nm = NetworkManager.Singleton;
        // Until the manager is listening this stays null and nothing is registered.
        CustomMessagingManager cmm = nm != null && nm.IsListening ? nm.CustomMessagingManager : null;
        if (cmm == null || cmm == registeredOn)
        {
            return;
        }

        foreach ((string name, Action<ulong, BinaryReader> handler) in Handlers)
        {
            // Each closure captures its own name and handler from this iteration.
            cmm.RegisterNamedMessageHandler(name, (sender, reader) => Dispatch(name, handler, sender, reader));
        }

        registeredOn = cmm;
        Plugin.Log.LogDebug($"Registered {Handlers.Count} network messages.");
    }

    private static void Dispatch(string name, Action<ulong, BinaryReader> handler, ulong sender, FastBufferReader reader)
    {
        try
        {
            // Reads one length-prefixed byte array, the same shape Send writes with
            // WriteValueSafe.
            reader.ReadValueSafe(out byte[] payload);

            using MemoryStream stream = new(payload ?? Array.Empty<byte>());
            using BinaryReader br = new(stream);
            handler(sender, br);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Error handling {name}: {e}");
        }
    }

    internal static byte[] Build(Action<BinaryWriter> write)
    {
        using MemoryStream stream = new();
        using (BinaryWriter bw = new(stream))
        {
            write?.Invoke(bw);
            bw.Flush();
            // Flush runs before ToArray so buffered bytes are included; a null write yields an
            // empty array.
            return stream.ToArray();
        }
    }

    /// <summary>To every connected client; a host's own machine needs no message about its own state.</summary>
    internal static void SendToClients(string name, byte[] payload)
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null)
        {
            return;
        }

        // The host's own client id is dropped; with no remote clients nothing is sent.
        List<ulong> clients = nm.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId).ToList();
        if (clients.Count == 0)
        {
            return;
        }

        Send(nm, name, payload, clients);
    }

    internal static void SendToServer(string name, byte[] payload)
    {
        NetworkManager nm = NetworkManager.Singleton;
        // Only a connected non-server client sends; on the host this does nothing.
        if (nm == null || nm.IsServer || nm.CustomMessagingManager == null)
        {
            return;
        }

        Send(nm, name, payload, new List<ulong> { NetworkManager.ServerClientId });
    }

    private static void Send(NetworkManager nm, string name, byte[] payload, IReadOnlyList<ulong> targets)
    {
        // A null payload goes out as an empty array, so the receiver reads zero bytes.
        payload ??= Array.Empty<byte>();

        // Small payloads go reliable and sequenced; larger ones, such as the checkpoint,
        // go fragmented so the caller need not care about their size.
        NetworkDelivery delivery = payload.Length <= 900 ? NetworkDelivery.ReliableSequenced : NetworkDelivery.ReliableFragmentedSequenced;

        // Starts at the payload plus 16 bytes for the length prefix and may grow to 1024 bytes
        // past the payload. The Temp buffer is disposed in finally even when sending throws.
        FastBufferWriter writer = new(payload.Length + 16, Allocator.Temp, payload.Length + 1024);
        try
        {
            writer.WriteValueSafe(payload);
            nm.CustomMessagingManager.SendNamedMessage(name, targets, writer, delivery);
        }
        finally
        {
            writer.Dispose();
        }
    }
}
