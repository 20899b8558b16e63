using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalZero.Determinism;
using LethalZero.Net;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace LethalZero.Loop;

/// <summary>
/// Puts the ship back how it was at the checkpoint: items lying around and, when someone is holding
/// it, the item in their slot, along with purchases, furniture, the vehicle and the ship's switches.
/// </summary>
internal static class ShipRestorer
{
    /// <summary>The slot index the game uses for the item-only slot.</summary>
    const int ItemOnlySlotIndex = 50;

    static UnlockableRecord[] beforeRestore;

    /// <summary>
    /// Call before the client applies the checkpoint over its own state, so the previous round's
    /// furniture can be told apart from the checkpoint's.
    /// </summary>
    internal static void RememberCurrentUnlockables(StartOfRound sor)
    {
        List<UnlockableItem> list = sor.unlockablesList.unlockables;
        // Must run before Client_ApplyUnlockableFlags, which overwrites exactly these fields.
        // Consumed and cleared by ApplyFurniturePlacement.
        beforeRestore = new UnlockableRecord[list.Count];

        for (int i = 0; i < list.Count; i++)
            beforeRestore[i] = new UnlockableRecord
            {
                Unlocked = list[i].hasBeenUnlockedByPlayer,
                InStorage = list[i].inStorage,
                Moved = list[i].hasBeenMoved,
                Position = list[i].placedPosition,
                Rotation = list[i].placedRotation,
            };
    }

    /// <summary>
    /// Called on the client before the state of each object is applied, so objects and
    /// unlockables see the restored flags from the start.
    /// </summary>
    internal static void Client_ApplyUnlockableFlags(StartOfRound sor, CheckpointData cp)
    {
        List<UnlockableItem> list = sor.unlockablesList.unlockables;

        // Stops at the shorter of the two lists. Extra unlockables on either side are left as they
        // are.
        for (int i = 0; i < list.Count && i < cp.Unlockables.Length; i++)
        {
            UnlockableRecord u = cp.Unlockables[i];
            list[i].hasBeenUnlockedByPlayer = u.Unlocked;
            list[i].inStorage = u.InStorage;
            list[i].hasBeenMoved = u.Moved;
            list[i].placedPosition = u.Position;
            list[i].placedRotation = u.Rotation;
        }
    }

    /// <summary>
    /// Server: despawn every restorable item and respawn the checkpoint's stock in its place.
    ///
    /// Returns what was spawned, which record it came from and whether it goes into a hand.
    /// </summary>
    internal static List<(NetworkObject net, int record, bool inHand)> Server_RespawnItems(
        StartOfRound sor, CheckpointData cp)
    {
        int removed = 0;

        // Snapshot the scene first, because despawning changes the list we are walking.
        GrabbableObject[] scene = UnityEngine.Object.FindObjectsByType<GrabbableObject>(
            FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        foreach (GrabbableObject item in scene)
        {
            if (!CheckpointData.IsRestorableItem(sor, item))
                continue;

            try
            {
                // A failed despawn is logged and skipped, so that old item stays alongside the
                // respawned ones.
                item.NetworkObject.Despawn(destroy: true);
                removed++;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not despawn {item.itemProperties.itemName}: {e.Message}");
            }
        }

        List<(NetworkObject, int, bool)> spawned = [];
        int handed = 0;

        // The index i goes out with each spawned object and picks the record again on clients. The
        // client's cp.Items must therefore be in the same order as the server's.
        for (int i = 0; i < cp.Items.Count; i++)
        {
            ItemRecord rec = cp.Items[i];

            // Records with an unknown item id are not spawned or sent, so no client waits for
            // them.
            if (rec.ItemId < 0 || rec.ItemId >= sor.allItemsList.itemsList.Count)
                continue;

            Item item = sor.allItemsList.itemsList[rec.ItemId];

            if (item.spawnPrefab == null)
                continue;

            try
            {
                // Items going back into a hand spawn at their holder, the rest where they lay;
                // all of them under the ship room.
                PlayerControllerB holder = Server_HolderFor(sor, rec);
                // A carried item spawns one unit above its holder and is pocketed later by
                // GiveCarriedItems.
                Vector3 position = holder != null
                    ? holder.transform.position + Vector3.up
                    : rec.Position;
                Quaternion rotation = holder != null
                    ? Quaternion.identity
                    : FloorRotation(item, rec);
                GameObject go = UnityEngine.Object.Instantiate(item.spawnPrefab, position, rotation, sor.elevatorTransform);

                GrabbableObject grabbable = go.GetComponent<GrabbableObject>();
                grabbable.fallTime = 0f;
                grabbable.floorYRot = -1;
                grabbable.scrapPersistedThroughRounds = true;
                grabbable.isInElevator = true;
                grabbable.isInShipRoom = true;

                if (grabbable.radarIcon != null)
                    UnityEngine.Object.Destroy(grabbable.radarIcon.gameObject);

                if (rec.ScrapValue >= 0 && item.isScrap)
                    grabbable.SetScrapValue(rec.ScrapValue);

                if (rec.HasSaveData && item.saveItemVariable)
                    grabbable.LoadItemSaveData(rec.SaveData);

                if (holder != null)
                {
                    grabbable.heldByPlayerOnServer = true;
                    // The holder owns the item unless the holder is the host, whose plain Spawn
                    // already leaves ownership with the server.
                    if (holder.actualClientId != NetworkManager.ServerClientId)
                        grabbable.NetworkObject.SpawnWithOwnership(holder.actualClientId);
                    else
                        grabbable.NetworkObject.Spawn();
                    handed++;
                }
                else
                    grabbable.NetworkObject.Spawn();

                LoopIdentity.Pin(grabbable, rec.Key);

                // inHand is true exactly when a holder was found; a record whose holder is gone
                // comes back on the floor.
                spawned.Add((grabbable.NetworkObject, i, holder != null));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not restore {item.itemName}: {e}");
            }
        }

        Plugin.Log.LogInfo(
            $"Ship restored: removed {removed} items, respawned {spawned.Count}/{cp.Items.Count} from the checkpoint " +
            $"({handed} back into players' inventories).");

        return spawned;
    }

    /// <summary>
    /// Who the respawned item should be handed back to, or null when it should simply be set down.
    ///
    /// The record has to name a living, controlled, still-connected player and a slot that player
    /// has. Otherwise the item goes on the floor.
    /// </summary>
    static PlayerControllerB Server_HolderFor(StartOfRound sor, ItemRecord rec)
    {
        PlayerControllerB p = PlayerAt(sor, rec.HeldByPlayer);

        // A negative HeldByPlayer gives a null player here, which means the item lay on the floor.
        if (p == null || !p.isPlayerControlled || p.isPlayerDead)
            return null;

        if (!IsValidSlot(p, rec.Slot))
            return null;

        // The host's own id is not checked against ConnectedClients.
        if (p.actualClientId != NetworkManager.ServerClientId &&
            !NetworkManager.Singleton.ConnectedClients.ContainsKey(p.actualClientId))
            return null;

        return p;
    }

    /// <summary>
    /// The rotation an item should come back to when it is not being carried: the recorded one for
    /// an item that lay on the floor, otherwise the item's resting rotation turned by the recorded Y.
    /// </summary>
    static Quaternion FloorRotation(Item item, ItemRecord rec)
    {
        // An item that lay on the floor gets its full recorded rotation. A carried item whose
        // holder is gone keeps only the recorded yaw on the resting rotation. Example:
        // restingRotation (0,0,90) and recorded (30,120,0) give Euler(0,120,90).
        if (rec.HeldByPlayer < 0)
            return Quaternion.Euler(rec.Rotation);

        return Quaternion.Euler(
            item.restingRotation.x,
            rec.Rotation.y,
            item.restingRotation.z
        );
    }

    static PlayerControllerB PlayerAt(StartOfRound sor, int index)
    {
        if (index < 0 || index >= sor.allPlayerScripts.Length) return null;

        return sor.allPlayerScripts[index];
    }

    /// <summary>
    /// The item-only slot is accepted for any player, whatever the length of ItemSlots.
    /// </summary>
    static bool IsValidSlot(PlayerControllerB p, int slot)
        => slot == ItemOnlySlotIndex || (slot >= 0 && p.ItemSlots != null && slot < p.ItemSlots.Length);

    /// <summary>
    /// Server only: put purchases and storage back to what they were at the checkpoint.
    /// Anything bought during the failed loop is removed, and furniture is sent to or taken
    /// out of storage to match.
    /// </summary>
    internal static void Server_RestoreUnlockables(StartOfRound sor, CheckpointData cp)
    {
        List<UnlockableItem> list = sor.unlockablesList.unlockables;

        bool suitLost = false;
        List<int> takeOut = [];

        for (int i = 0; i < list.Count && i < cp.Unlockables.Length; i++)
        {
            UnlockableItem u = list[i];
            UnlockableRecord r = cp.Unlockables[i];

            // A refund only applies to something bought since the checkpoint. Unlockables that
            // start unlocked (alreadyUnlocked) are never refunded.
            bool refund = !r.Unlocked && u.hasBeenUnlockedByPlayer && !u.alreadyUnlocked;

            // A refund already despawns the piece, so it is not also counted as sent back.
            bool sentBack = r.InStorage && !u.inStorage && !refund;

            // Only pieces with their own prefab are despawned here. Prefabless furniture is hidden
            // through disableObject in ApplyFurniturePlacement instead.
            if (refund || (sentBack && u.spawnPrefab))
            {
                if (sor.SpawnedShipUnlockables.TryGetValue(i, out GameObject spawned) && spawned != null)
                {
                    NetworkObject net = spawned.GetComponent<NetworkObject>();
                    if (net != null && net.IsSpawned) net.Despawn(destroy: true);

                    // Suits are counted as they are placed, so removing one has to uncount it.
                    if (u.unlockableType == 0)
                    {
                        // Clamped so that removing more suits than were counted cannot push the
                        // count below 0.
                        sor.suitsPlaced = Mathf.Max(0, sor.suitsPlaced - 1);
                        suitLost = true;
                    }
                }

                // Removed even when no spawned object was recorded, so the entry never points at a
                // despawned piece.
                sor.SpawnedShipUnlockables.Remove(i);
                Plugin.Log.LogInfo(refund
                    ? $"Refunding {u.unlockableName} bought during the failed loop."
                    : $"Returning {u.unlockableName} to storage.");
            }

            // Taken out only if the checkpoint had it placed and either bought or unlocked from
            // the start.
            bool carryOut = !r.InStorage && u.inStorage && (r.Unlocked || u.alreadyUnlocked);

            // Move flag and position first, so taking an item out of storage places it where the
            // checkpoint had it.
            u.hasBeenUnlockedByPlayer = r.Unlocked;
            u.hasBeenMoved = r.Moved;
            u.placedPosition = r.Position;
            u.placedRotation = r.Rotation;

            // A piece to be taken out keeps its current inStorage here. The RPC below after the
            // loop does the taking out, once every flag and position is already written.
            if (carryOut)
                takeOut.Add(i);
            else
                u.inStorage = r.InStorage;
        }

        foreach (int i in takeOut)
        {
            try { sor.ReturnUnlockableFromStorageServerRpc(i); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not take unlockable {i} out of storage: {e.Message}");
            }
        }

        // One resync covers any number of removed suits.
        if (suitLost)
        {
            try { sor.SyncSuitsServerRpc(); }
            catch (Exception e) { Plugin.Log.LogWarning($"Suit resync failed: {e.Message}"); }
        }
    }

    /// <summary>
    /// Server only: the Cruiser as it was at the checkpoint. One bought during the failed loop is
    /// removed; one the checkpoint had but the ship lost is spawned again at the magnet.
    /// Returns the restored Cruiser, or null when none was spawned.
    /// </summary>
    internal static NetworkObject Server_RestoreVehicle(StartOfRound sor, CheckpointData cp)
    {
        try
        {
            if (cp.VehicleId < 0)
            {
                // There was no Cruiser at the checkpoint, so one attached now was bought during the
                // failed loop.
                if (sor.attachedVehicle != null)
                {
                    NetworkObject cruiser = sor.attachedVehicle.NetworkObject;
                    if (cruiser != null && cruiser.IsSpawned)
                        cruiser.Despawn(destroy: true);

                    sor.attachedVehicle = null;
                    sor.isObjectAttachedToMagnet = false;
                    Plugin.Log.LogInfo("Removed the Cruiser bought during the failed loop.");
                }

                return null;
            }

            // Only a missing Cruiser is restored.
            if (sor.attachedVehicle != null || cp.VehicleId >= sor.VehiclesList.Length)
                return null;

            GameObject cruiserGo = UnityEngine.Object.Instantiate(sor.VehiclesList[cp.VehicleId],
                sor.magnetPoint.position + sor.magnetPoint.forward * 5f, Quaternion.identity,
                RoundManager.Instance.VehiclesContainer);

            sor.attachedVehicle = cruiserGo.GetComponent<VehicleController>();
            sor.isObjectAttachedToMagnet = true;
            sor.attachedVehicle.NetworkObject.Spawn();

            // The Cruiser hangs on the magnet, so the magnet goes on with it.
            sor.magnetOn = true;
            sor.magnetLever.initialBoolState = true;
            sor.magnetLever.setInitialState = true;
            sor.magnetLever.SetInitialState();

            Plugin.Log.LogInfo("Restored the Cruiser lost during the failed loop.");

            return sor.attachedVehicle.NetworkObject;
        }
        catch (Exception e)
        {
            // Any failure returns null, which is sent to clients as ulong.MaxValue.
            Plugin.Log.LogWarning($"Vehicle restore skipped: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Server -> each client: the NetworkObjectIds of the items the restore just spawned, with the
    /// record each came from and whether it goes into a hand, followed by the restored Cruiser's id.
    /// </summary>
    internal static byte[] BuildItemSync(
        List<(NetworkObject net, int record, bool inHand)> spawned,
        NetworkObject vehicle)
        => ZeroNet.Build(w =>
        {
            // Layout is an int count, then per item a ulong id, an int record index and a bool,
            // then the Cruiser's ulong id. ApplyItemSync reads them back in exactly this order and
            // with these types, so both must change together.
            w.Write(spawned.Count);
            foreach ((NetworkObject net, int record, bool inHand) in spawned)
            {
                // ulong.MaxValue means nothing.
                w.Write(net != null ? net.NetworkObjectId : ulong.MaxValue);
                w.Write(record);
                w.Write(inHand);
            }
            w.Write(vehicle != null ? vehicle.NetworkObjectId : ulong.MaxValue);
        });

    /// <summary>
    /// Everything applied once the host has spawned the items: loop identity, battery charge,
    /// item state, carried inventories, the Cruiser, furniture, teleporters, switches and the TV.
    /// </summary>
    internal static IEnumerator ApplyItemSync(byte[] payload, CheckpointData cp, bool isServer)
    {
        List<(ulong net, int record, bool inHand)> pending = [];
        ulong vehicleId;

        using (BinaryReader r = new(new MemoryStream(payload)))
        {
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
                pending.Add((r.ReadUInt64(), r.ReadInt32(), r.ReadBoolean()));
            vehicleId = r.ReadUInt64();
        }

        // Clients wait one frame before the first lookup. The server spawned everything itself.
        if (!isServer)
            yield return null;

        List<(GrabbableObject item, ItemRecord rec)> carried = [];
        // Real time, so pausing or scaling game time does not stretch the 5 second wait.
        float deadline = Time.realtimeSinceStartup + 5f;

        while (pending.Count > 0 && Time.realtimeSinceStartup < deadline)
        {
            // Walking backwards keeps RemoveAt from skipping the entry after a removed one.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                if (TryApplyItem(pending[i].net, pending[i].record, pending[i].inHand, cp,
                        isServer, carried))
                    pending.RemoveAt(i);
            }

            // On the server every item is already spawned, so the loop ends without yielding.
            if (pending.Count > 0)
                yield return null;
        }

        // Items that never arrived get no state and are never handed to anyone.
        if (pending.Count > 0)
            Plugin.Log.LogWarning($"{pending.Count} restored items never arrived on this client.");

        if (carried.Count > 0)
        {
            // One more frame of settling before anything is handed over.
            yield return null;
            GiveCarriedItems(StartOfRound.Instance, cp, carried);
        }

        // The server set the Cruiser in Server_RestoreVehicle. A client applies it only if the
        // Cruiser has already spawned there, with no wait.
        if (!isServer && vehicleId != ulong.MaxValue &&
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(vehicleId, out NetworkObject cruiser))
        {
            StartOfRound.Instance.attachedVehicle = cruiser.GetComponent<VehicleController>();
            StartOfRound.Instance.isObjectAttachedToMagnet = true;
            StartOfRound.Instance.magnetOn = true;
        }

        // Furniture is placed before the toggles, which skip any switch not active in the
        // hierarchy.
        ApplyFurniturePlacement(StartOfRound.Instance, cp);
        ApplyTeleporterCooldowns(cp);
        ApplyToggles(StartOfRound.Instance, cp);
        ApplyTv(cp);
    }

    /// <summary>
    /// The ship's own switchable objects, in the one stable order both sides can name without
    /// referencing a Unity object: which piece of furniture (unlockable id), and which of its
    /// triggers within it.
    /// </summary>
    internal static List<(int unlockableId, int trigger, AnimatedObjectTrigger)> ShipToggles(StartOfRound sor)
    {
        List<(int, int, AnimatedObjectTrigger)> list = [];
        HashSet<AnimatedObjectTrigger> seen = [];

        // Ordered by unlockable id, which is what identifies a piece of furniture.
        PlaceableShipObject[] pieces = UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>(true);
        // FindObjectsOfType gives no order, so the sort makes the list the same on every side.
        Array.Sort(pieces, (a, b) => a.unlockableID.CompareTo(b.unlockableID));

        foreach (PlaceableShipObject piece in pieces)
        {
            Transform scope = piece.parentObject != null
                ? piece.parentObject.transform
                : piece.transform;

            AnimatedObjectTrigger[] triggers = scope.GetComponentsInChildren<AnimatedObjectTrigger>(true);
            // The trigger index counts every AnimatedObjectTrigger under the piece, including the
            // skipped non-bool ones and the magnet lever. Skipping one must not renumber the rest,
            // or ids would stop matching checkpoints.
            for (int i = 0; i < triggers.Length; i++)
            {
                // A trigger reachable from two pieces is listed once, under the lowest unlockable
                // id, because pieces are visited in sorted order.
                if (!triggers[i].isBool || triggers[i] == sor.magnetLever || !seen.Add(triggers[i]))
                    continue;

                list.Add((piece.unlockableID, i, triggers[i]));
            }
        }

        // The closet doors belong to no piece, so they use id -1, with trigger 0 for the left and
        // 1 for the right.
        if (sor.closetLeftDoor != null && seen.Add(sor.closetLeftDoor))
            list.Add((-1, 0, sor.closetLeftDoor));

        if (sor.closetRightDoor != null && seen.Add(sor.closetRightDoor))
            list.Add((-1, 1, sor.closetRightDoor));

        return list;
    }

    /// <summary>
    /// Put doors and switches back where they were. Ids the checkpoint does not name are skipped.
    /// </summary>
    static void ApplyToggles(StartOfRound sor, CheckpointData cp)
    {
        if (cp.Toggles.Count == 0) return;

        try
        {
            // When an id appears twice, the later value wins.
            Dictionary<(int, int), bool> wanted = new();
            foreach ((int unlockableId, int trigger, bool value) in cp.Toggles)
                wanted[(unlockableId, trigger)] = value;

            foreach ((int unlockableId, int trigger, AnimatedObjectTrigger toggle) in ShipToggles(sor))
            {
                if (!wanted.TryGetValue((unlockableId, trigger), out bool value))
                    continue;

                // Local only: every side runs this itself.
                if (toggle.boolValue != value && toggle.gameObject.activeInHierarchy)
                    toggle.SetBoolOnClientOnly(value);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Ship door/switch restore failed: {e.Message}");
        }
    }

    /// <summary>
    /// The television's channel, playback position and power are local state, so they are
    /// captured with the checkpoint and written back from it.
    /// </summary>
    static readonly GameFeature Tv = new("restoring the television");

    /// <summary>
    /// Field reads and writes that may not exist in every game build sit in their own non-inlined
    /// methods. A missing field then throws when that small method is compiled on its first call,
    /// inside the caller's try, where the GameFeature's Missing filter can catch it. If inlined,
    /// the throw would come when the caller itself is compiled, outside its try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void ReadTvClip(TVScript tv, out int clip, out float time)
    {
        clip = tv.currentClip;
        time = tv.currentClipTime;
    }

    internal static void CaptureTv(CheckpointData cp)
    {
        if (Tv.Off) return;

        TVScript tv = UnityEngine.Object.FindObjectOfType<TVScript>();
        if (tv == null) return;

        try
        {
            ReadTvClip(tv, out int clip, out float time);
            cp.TvOn = tv.tvOn;
            cp.TvClip = clip;
            cp.TvClipTime = time;
        }
        catch (Exception e) when (Tv.Missing(e))
        {
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void WriteTvClip(TVScript tv, int clip, float time)
    {
        // A TV that was showing is switched off and its video stopped before the clip changes.
        if (tv.wasTvOnLastFrame)
        {
            tv.wasTvOnLastFrame = false;
            tv.SetTVScreenMaterial(false);
            if (tv.video != null) tv.video.Stop();
        }

        tv.currentClip = clip;
        tv.currentClipTime = time;
    }

    static void ApplyTv(CheckpointData cp)
    {
        // A negative clip leaves the television as it is.
        if (cp.TvClip < 0 || Tv.Off) return;

        try
        {
            TVScript tv = UnityEngine.Object.FindObjectOfType<TVScript>();
            if (tv == null || tv.tvClips == null || tv.tvClips.Length == 0) return;

            // Example: a recorded clip 7 with 5 clips present plays clip 4.
            int clip = Mathf.Clamp(cp.TvClip, 0, tv.tvClips.Length - 1);
            WriteTvClip(tv, clip, Mathf.Max(0f, cp.TvClipTime));
            tv.tvOn = cp.TvOn;

            AudioSource tvSFX = tv.tvSFX;
            if (tvSFX == null) return;

            if (!cp.TvOn)
            {
                tvSFX.Stop();
                return;
            }

            AudioClip music = tv.tvAudioClips != null && clip < tv.tvAudioClips.Length
                ? tv.tvAudioClips[clip]
                : null;

            if (music == null) return;

            tvSFX.clip = music;
            // Kept 0.1 s short of the end. Example: a 30 s track and a recorded 42 s start at 29.9
            // s.
            tvSFX.time = Mathf.Clamp(cp.TvClipTime, 0f, Mathf.Max(0f, music.length - 0.1f));
            tvSFX.Play();
        }
        catch (Exception e) when (Tv.Missing(e))
        {
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Television restore failed: {e.Message}");
        }
    }

    static readonly GameFeature TeleporterCooldown = new("restoring teleporter cooldowns");

    [MethodImpl(MethodImplOptions.NoInlining)]
    static ref float CooldownTime(ShipTeleporter teleporter) => ref teleporter.cooldownTime;

    /// <summary>
    /// Seconds left on a ship teleporter's cooldown, 0 when it is usable, or -1 when unknown.
    /// </summary>
    internal static float CooldownLeft(ShipTeleporter teleporter)
    {
        // Usable.
        if (teleporter.buttonTrigger != null && teleporter.buttonTrigger.interactable)
            return 0f;

        if (TeleporterCooldown.Off) return -1f;

        try
        {
            return Mathf.Max(0f, CooldownTime(teleporter));
        }
        catch (Exception e) when (TeleporterCooldown.Missing(e))
        {
            return -1f;
        }
    }

    static void ApplyTeleporterCooldowns(CheckpointData cp)
    {
        try
        {
            foreach (ShipTeleporter teleporter in UnityEngine.Object.FindObjectsOfType<ShipTeleporter>())
            {
                // Every teleporter of a kind, regular or inverse, gets the same recorded value.
                float left = teleporter.isInverseTeleporter ? cp.InverseTeleporterCooldown : cp.TeleporterCooldown;

                // Unknown at the checkpoint: leave the teleporter as it is.
                if (left < 0f)
                    continue;

                if (!TeleporterCooldown.Off)
                {
                    try { CooldownTime(teleporter) = left; }
                    catch (Exception e) when (TeleporterCooldown.Missing(e))
                    {
                    }
                }

                // While the cooldown is running the button stays locked.
                if (teleporter.buttonTrigger != null)
                    teleporter.buttonTrigger.interactable = left <= 0f;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Teleporter cooldown restore failed: {e.Message}");
        }
    }

    /// <summary>
    /// Server only: put the monitor back on the target it was showing, by index, or by name when
    /// the index no longer names the same target.
    /// </summary>
    internal static void Server_RestoreRadarTarget(StartOfRound sor, CheckpointData cp)
    {
        try
        {
            ManualCameraRenderer mapScreen = sor.mapScreen;
            if (mapScreen == null || mapScreen.radarTargets == null || cp.RadarTarget < 0)
                return;

            // An index past the current list counts as missing, so only the name can place it.
            int index = cp.RadarTarget < mapScreen.radarTargets.Count ? cp.RadarTarget : -1;

            // The name decides only when it was recorded and the index is missing or shows another
            // name. Example: index 2 recorded as "X" with "X" now at 3 gives 3. If the name is not
            // found, the index stands.
            if (!string.IsNullOrEmpty(cp.RadarTargetName) &&
                (index < 0 || mapScreen.radarTargets[index]?.name != cp.RadarTargetName))
            {
                int named = mapScreen.radarTargets.FindIndex(t => t != null && t.name == cp.RadarTargetName);
                if (named >= 0) index = named;
            }

            // Already showing that target means no sync is sent.
            if (index < 0 || index == mapScreen.targetTransformIndex)
                return;

            mapScreen.SwitchRadarTargetAndSync(index);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Radar target restore failed: {e.Message}");
        }
    }

    /// <returns>True once the item either arrived and carries its checkpoint state, or there was
    /// never an item to wait for; false when it is not on this client yet.</returns>
    static bool TryApplyItem(ulong id, int recordIndex, bool inHand, CheckpointData cp, bool isServer,
        List<(GrabbableObject item, ItemRecord rec)> carried)
    {
        // Unusable entries count as done, so the wait loop never stalls on them.
        if (id == ulong.MaxValue || recordIndex < 0 || recordIndex >= cp.Items.Count)
            return true;

        if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject net)
            || net == null)
        {
            return false;
        }

        GrabbableObject g = net.GetComponent<GrabbableObject>();

        if (g == null)
            return true;

        ItemRecord rec = cp.Items[recordIndex];

        // The server already set these when it spawned the item.
        if (!isServer)
        {
            if (rec.ScrapValue >= 0 && g.itemProperties.isScrap)
                g.SetScrapValue(rec.ScrapValue);

            if (rec.HasSaveData && g.itemProperties.saveItemVariable)
                g.LoadItemSaveData(rec.SaveData);

            g.isInElevator = true;
            g.isInShipRoom = true;
            g.scrapPersistedThroughRounds = true;
        }

        // Server and client alike.
        if (rec.BatteryCharge >= 0f && g.insertedBattery != null)
        {
            g.insertedBattery.charge = rec.BatteryCharge;
            g.insertedBattery.empty = rec.BatteryEmpty;
        }

        LoopIdentity.Pin(g, rec.Key);

        try
        {
            ApplyItemDetail(g, rec);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not restore the state of {g.itemProperties.itemName}: {e.Message}");
        }

        // Carried items skip the floor rotation and switch-on here. GiveCarriedItems handles both
        // once every item is in place.
        if (inHand)
        {
            // Handed over later, once every item has arrived.
            carried.Add((g, rec));
            return true;
        }

        if (!isServer)
        {
            g.floorYRot = -1;
            g.transform.rotation = FloorRotation(g.itemProperties, rec);
        }

        if (rec.InUse)
        {
            try
            {
                SwitchOnFloorItem(g, rec);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not switch {g.itemProperties.itemName} back on: {e.Message}");
            }
        }

        return true;
    }

    /// <summary>
    /// The state that lives outside the scrap value and the battery:
    ///
    ///  - boombox: which track it was playing and how far in.
    ///  - shotgun: the safety.
    ///  - clipboard: the page it was open at.
    ///  - spray can: how well it was shaken.
    /// </summary>
    internal static void CaptureItemDetail(GrabbableObject g, ItemRecord rec)
    {
        switch (g)
        {
            // A track is recorded only while playing. IndexOf gives -1 when the clip is not in
            // musicAudios, and ResumeBoombox then plays track 0.
            case BoomboxItem boombox when rec.InUse && boombox.boomboxAudio != null && boombox.musicAudios != null:
                rec.Detail = Array.IndexOf(boombox.musicAudios, boombox.boomboxAudio.clip);
                rec.DetailTime = boombox.boomboxAudio.time;
                break;

            // A boombox that was not playing records nothing.
            case BoomboxItem:
                break;

            case ShotgunItem shotgun:
                rec.Detail = shotgun.safetyOn ? 1 : 0;
                break;

            case ClipboardItem clipboard:
                rec.Detail = clipboard.currentPage;
                break;

            case SprayPaintItem sprayCanItem when !SprayCanShake.Off:
                try { rec.DetailTime = ShakeMeter(sprayCanItem); }
                catch (Exception e) when (SprayCanShake.Missing(e))
                {
                }
                break;
        }
    }

    static void ApplyItemDetail(GrabbableObject g, ItemRecord rec)
    {
        switch (g)
        {
            // A negative Detail means nothing was recorded.
            case ShotgunItem shotgun when rec.Detail >= 0:
                shotgun.safetyOn = rec.Detail != 0;
                break;

            case ClipboardItem clipboard when rec.Detail >= 0:
                SetClipboardPage(clipboard, rec.Detail);
                break;

            // Written unconditionally, so a record that captured no shake writes its default
            // DetailTime.
            case SprayPaintItem sprayCanItem when !SprayCanShake.Off:
                try { ShakeMeter(sprayCanItem) = rec.DetailTime; }
                catch (Exception e) when (SprayCanShake.Missing(e))
                {
                }
                break;
        }
    }

    /// <summary>
    /// Turns the clipboard to a page, through its animator as well; pages start at 1.
    /// </summary>
    internal static void SetClipboardPage(ClipboardItem clipboard, int page)
    {
        // Pages below 1 are ignored, and the current page is not sent to the animator again.
        if (page < 1 || clipboard.currentPage == page) return;

        clipboard.currentPage = page;
        if (clipboard.clipboardAnimator != null)
            clipboard.clipboardAnimator.SetInteger("page", page);
    }

    /// <summary>
    /// Restarts a boombox on the recorded track at the recorded time.
    /// </summary>
    static void ResumeBoombox(BoomboxItem boombox, ItemRecord rec)
    {
        AudioSource audio = boombox.boomboxAudio;
        if (audio == null || boombox.musicAudios == null || boombox.musicAudios.Length == 0) return;

        AudioClip clip = boombox.musicAudios[Mathf.Clamp(rec.Detail, 0, boombox.musicAudios.Length - 1)];
        if (clip == null) return;

        audio.clip = clip;
        audio.pitch = 1f;
        audio.time = Mathf.Clamp(rec.DetailTime, 0f, Mathf.Max(0f, clip.length - 0.1f));
        audio.Play();
        boombox.isBeingUsed = true;
        boombox.isPlayingMusic = true;
    }

    /// <summary>
    /// An item without a battery counts as charged.
    /// </summary>
    static bool HasCharge(GrabbableObject g)
        => g.insertedBattery == null || (!g.insertedBattery.empty && g.insertedBattery.charge > 0f);

    /// <summary>
    /// Switches an item lying on the floor back on: boombox, flashlight or walkie-talkie.
    /// </summary>
    static void SwitchOnFloorItem(GrabbableObject g, ItemRecord rec)
    {
        if (!HasCharge(g)) return;

        switch (g)
        {
            case BoomboxItem boombox:
                ResumeBoombox(boombox, rec);
                break;

            case FlashlightItem flashlight:
                flashlight.SwitchFlashlight(true);
                flashlight.flashlightBulb.enabled = true;
                flashlight.flashlightBulbGlow.enabled = true;
                break;

            case WalkieTalkie walkie:
                SetWalkiePowered(walkie);
                walkie.walkieTalkieLight.enabled = true;
                break;
        }
    }

    /// <param name="inSelectedSlot">The player had this very slot selected: a boombox then plays
    /// again, and a flashlight stays in the hand rather than lighting the helmet.</param>
    static void SwitchOnCarriedItem(PlayerControllerB p, GrabbableObject g, ItemRecord rec, bool inSelectedSlot)
    {
        if (!HasCharge(g)) return;

        switch (g)
        {
            case BoomboxItem boombox:
                if (inSelectedSlot)
                    ResumeBoombox(boombox, rec);
                break;

            case FlashlightItem flashlight:
                flashlight.isBeingUsed = true;
                // In the selected slot the flashlight only needs isBeingUsed; the bulb is lit
                // where it is held.
                if (inSelectedSlot) break;

                // A pocketed flashlight lights the helmet.
                if (!HelmetLight.Off)
                {
                    try { SetPreviousHolder(flashlight, p); }
                    catch (Exception e) when (HelmetLight.Missing(e))
                    {
                    }
                }
                flashlight.usingPlayerHelmetLight = true;
                flashlight.flashlightBulb.enabled = false;
                flashlight.flashlightBulbGlow.enabled = false;
                p.ChangeHelmetLight(flashlight.flashlightTypeID, true);
                p.pocketedFlashlight = flashlight;
                break;

            case WalkieTalkie walkie:
                SetWalkiePowered(walkie);
                walkie.walkieTalkieLight.enabled = false;
                walkie.EnableWalkieTalkieListening(true);
                break;
        }
    }

    static void SetWalkiePowered(WalkieTalkie walkie)
    {
        walkie.isBeingUsed = true;

        // Show the switched-on material as well.
        if (walkie.mainObjectRenderer != null && walkie.onMaterial != null)
            walkie.mainObjectRenderer.sharedMaterial = walkie.onMaterial;
    }

    /// <param name="held">Each piece that was in a hand at the checkpoint, with its record.</param>
    static void GiveCarriedItems(StartOfRound sor, CheckpointData cp,
        List<(GrabbableObject item, ItemRecord rec)> held)
    {
        List<int> carriers = [];
        int handed = 0;

        foreach ((GrabbableObject item, ItemRecord rec) in held)
        {
            if (item == null) continue;

            try
            {
                PlayerControllerB p = PlayerAt(sor, rec.HeldByPlayer);

                if (p == null || !PutInSlot(p, item, rec.Slot))
                {
                    Plugin.Log.LogWarning(
                        $"Could not put {item.itemProperties.itemName} back into player {rec.HeldByPlayer}'s slot {rec.Slot}.");
                    continue;
                }

                handed++;

                // Each player is listed once, however many items they get back.
                if (!carriers.Contains(rec.HeldByPlayer))
                    carriers.Add(rec.HeldByPlayer);

                if (rec.InUse)
                {
                    // Compared with the slot selected at the checkpoint, not the one selected now.
                    bool inSelectedSlot = rec.Slot == SelectedSlot(cp, rec.HeldByPlayer, p);
                    SwitchOnCarriedItem(p, item, rec, inSelectedSlot);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not put {item.itemProperties.itemName} back into an inventory: {e}");
            }
        }

        foreach (int i in carriers)
        {
            // Only indices PlayerAt accepted reach this list, so the index is in range.
            PlayerControllerB p = sor.allPlayerScripts[i];

            try
            {
                int slot = SelectedSlot(cp, i, p);

                if (!SlotSwitch.Off)
                {
                    try { SwitchToItemSlot(p, slot); }
                    catch (Exception e) when (SlotSwitch.Missing(e))
                    {
                    }
                }

                // Only the owner sends the weight change.
                if (p.IsOwner)
                    sor.SendChangedWeightEvent();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not re-select {p.playerUsername}'s inventory slot: {e}");
            }
        }

        Plugin.Log.LogInfo(
            $"Inventories restored: {handed}/{held.Count} carried items back with {carriers.Count} player(s).");
    }

    static int SelectedSlot(CheckpointData cp, int playerIndex, PlayerControllerB p)
    {
        // With no checkpoint entry for the player, the current slot is used. An invalid slot falls
        // back to 0.
        int slot = playerIndex >= 0 && playerIndex < cp.PlayerSlots.Length
            ? cp.PlayerSlots[playerIndex]
            : p.currentItemSlot;

        return IsValidSlot(p, slot) ? slot : 0;
    }

    /// <summary>
    /// Puts a spawned item into a player's slot as a pocketed item, adds its weight to the
    /// player's carry weight and, for the local player, shows its icon in the slot.
    /// Fails when the slot is invalid or already holds another item.
    /// </summary>
    static bool PutInSlot(PlayerControllerB p, GrabbableObject item, int slot)
    {
        if (!IsValidSlot(p, slot)) return false;

        bool itemOnlySlot = slot == ItemOnlySlotIndex;
        GrabbableObject occupant = itemOnlySlot ? p.ItemOnlySlot : p.ItemSlots[slot];

        // The same item already in the slot counts as success.
        if (occupant != null && occupant != item) return false;

        if (itemOnlySlot) p.ItemOnlySlot = item;
        else p.ItemSlots[slot] = item;

        item.playerHeldBy = p;
        item.isHeld = true;
        item.hasHitGround = false;
        item.hasBeenHeld = true;
        item.isInFactory = false;
        item.isInElevator = true;
        item.isInShipRoom = true;

        // The owner holds items on the local holder, everyone else on the server holder.
        item.parentObject = p.IsOwner ? p.localItemHolder : p.serverItemHolder;

        item.EnablePhysics(false);
        item.isPocketed = true;
        item.EnableItemMeshes(false);

        if (ZeroNet.IsServer)
            item.heldByPlayerOnServer = true;

        // Weights count above 1. Example: carryWeight 1.2 with an item weight 1.15 gives 1.35,
        // kept within 1 to 10.
        p.carryWeight = Mathf.Clamp(p.carryWeight + (item.itemProperties.weight - 1f), 1f, 10f);

        if (p.IsOwner && HUDManager.Instance != null)
        {
            HUDManager hud = HUDManager.Instance;
            Image icon = itemOnlySlot ? hud.itemOnlySlotIcon : hud.itemSlotIcons[slot];
            icon.sprite = item.itemProperties.itemIcon;
            icon.enabled = true;
        }

        return true;
    }

    /// <summary>
    /// Puts furniture where the checkpoint had it. Furniture without a prefab of its own is shown
    /// or hidden with its storage state; placed furniture is only moved when its record differs
    /// from what this side had before the restore.
    /// </summary>
    internal static void ApplyFurniturePlacement(StartOfRound sor, CheckpointData cp)
    {
        if (ShipBuildModeManager.Instance == null) return;

        List<UnlockableItem> list = sor.unlockablesList.unlockables;

        foreach (PlaceableShipObject piece in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>(true))
        {
            int id = piece.unlockableID;
            if (id < 0 || id >= cp.Unlockables.Length || id >= list.Count)
                continue;

            UnlockableRecord wanted = cp.Unlockables[id];
            // Without a snapshot, "before" equals "wanted", so no placed furniture is moved. Only
            // the storage state and the disableObject flag are applied.
            UnlockableRecord before = beforeRestore != null && id < beforeRestore.Length ? beforeRestore[id] : wanted;

            try
            {
                // Set before the storage check, so a stored piece without a prefab is hidden and a
                // placed one is shown.
                if (!list[id].spawnPrefab && piece.parentObject != null)
                    piece.parentObject.disableObject = wanted.InStorage;

                if (wanted.InStorage)
                    continue;

                // An unchanged record leaves the piece where this side already has it.
                if (before.Moved == wanted.Moved && before.Position == wanted.Position && before.Rotation == wanted.Rotation)
                    continue;

                if (wanted.Moved)
                    ShipBuildModeManager.Instance.PlaceShipObject(wanted.Position, wanted.Rotation, piece, false);
                else
                    ShipBuildModeManager.Instance.ResetShipObjectToDefaultPosition(piece);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Furniture {id} placement restore failed: {e.Message}");
            }
        }

        // Cleared so a later call with no fresh snapshot moves nothing.
        beforeRestore = null;
    }

    /// <summary>
    /// Pins each captured object to the loop identity of the item record captured with it.
    /// </summary>
    internal static void PinCapturedItems(CheckpointData cp)
    {
        LoopIdentity.ClearPins();

        // Objects and records are paired by index. Entries beyond the shorter list are ignored.
        for (int i = 0; i < cp.CapturedObjects.Count && i < cp.Items.Count; i++)
            LoopIdentity.Pin(cp.CapturedObjects[i], cp.Items[i].Key);
    }

    /// <summary>
    /// The ship spawn position belonging to a player, or the first one when the player has none.
    /// </summary>
    internal static Vector3 SpawnPositionFor(StartOfRound sor, PlayerControllerB player)
    {
        int index = Array.IndexOf(sor.allPlayerScripts, player);

        // A player not found in allPlayerScripts, or without a spawn position of their own, uses
        // the first one.
        if (index >= 0 && index < sor.playerSpawnPositions.Length)
            return sor.playerSpawnPositions[index].position;

        return sor.playerSpawnPositions[0].position;
    }

    static readonly GameFeature SprayCanShake = new("restoring how well a spray can was shaken");

    static readonly GameFeature HelmetLight = new("lighting a pocketed flashlight through the helmet");

    static readonly GameFeature SlotSwitch = new("re-selecting players' inventory slots");

    [MethodImpl(MethodImplOptions.NoInlining)]
    static ref float ShakeMeter(SprayPaintItem sprayCan) => ref sprayCan.sprayCanShakeMeter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void SetPreviousHolder(FlashlightItem flashlight, PlayerControllerB player)
        => flashlight.previousPlayerHeldBy = player;

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void SwitchToItemSlot(PlayerControllerB player, int slot)
        => player.SwitchToItemSlot(slot, null);
}
