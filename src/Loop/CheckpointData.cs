/*
 * Takes a snapshot of one moment of a run so it can be put back after a death, and stores it as a
 * flat binary record. Capture reads the terminal, clock and quota, per-level weather and mold,
 * unlockables, player suits and slots, ship systems and every restorable item into one instance.
 * ApplyValues writes the plain values back into the live game objects. Write and Read turn the
 * snapshot into a byte stream and back, field for field and in one fixed order. CapturedObjects is
 * the one field kept only in memory, so a snapshot rebuilt by Read has it empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using LethalZero.Determinism;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalZero.Loop;

/// State the loop puts back after a death: terminal, clock and quota, per-level
/// weather and mold, ship furniture, suits, ship systems and the items that
/// exist at capture time.
internal sealed class CheckpointData
{
    /// Slot number recorded for an item held in the player's item-only slot.
    internal const int UtilitySlot = 50;

    /// <summary>
    /// Capture never sets this; it only travels through Write and Read, where it is the first value
    /// in the stream.
    /// </summary>
    internal int Seed;
    internal int LevelId;

    internal int Credits;
    internal bool WarrantyTicket;
    internal List<int> OrderedItems = new();
    /// <summary>
    /// Stays -1 when Capture finds no Terminal; otherwise it is copied straight from the terminal.
    /// </summary>
    internal int OrderedVehicle = -1;
    internal int ItemsInDropship;
    internal bool VehicleInDropship;
    /// <summary>
    /// These values are copied one to one from TimeOfDay, StartOfRound and its game stats, and
    /// ApplyValues writes them back the same way.
    /// </summary>
    internal float GlobalTime;
    internal float TimeUntilDeadline;
    internal int DaysUntilDeadline;
    internal int HoursUntilDeadline;
    internal int ProfitQuota;
    internal int QuotaFulfilled;
    internal int TimesFulfilledQuota;
    internal float LuckValue;
    internal bool ShownAdThisQuota;
    internal List<int> FurnitureAtQuotaStart = new();
    internal float CompanyBuyingRate;
    internal int DaysSurvivedInARow;
    internal int HoursSinceCompanyVisit;
    internal int ScrapCollectedLastRound;
    internal int StatDaysSpent;
    internal int StatDeaths;
    internal int StatValueCollected;
    internal int StatStepsTaken;

    // Per level.
    internal int[] Weather = Array.Empty<int>();
    /// <summary>
    /// Each per-level array is indexed like sor.levels, and Capture sizes all of them to
    /// sor.levels.Length.
    /// </summary>
    internal int[] MoldIterations = Array.Empty<int>();
    internal int[] MoldStart = Array.Empty<int>();
    /// <summary>
    /// One array of destroyed-mold entries per level; a level gets an empty array when the mold
    /// manager or its state for that level is missing.
    /// </summary>
    internal int[][] DestroyedMold = Array.Empty<int[]>();

    /// <summary>
    /// Indexed like sor.unlockablesList.unlockables at capture time.
    /// </summary>
    internal UnlockableRecord[] Unlockables = Array.Empty<UnlockableRecord>();
    /// <summary>
    /// PlayerSuits and PlayerSlots are indexed like sor.allPlayerScripts, and a null player slot is
    /// stored as 0.
    /// </summary>
    internal int[] PlayerSuits = Array.Empty<int>();
    internal int[] PlayerSlots = Array.Empty<int>();
    /// <summary>
    /// Stays -1 when no vehicle is attached to the ship.
    /// </summary>
    internal int VehicleId = -1;
    /// <summary>
    /// One record for each item that passes IsRestorableItem and is neither used up nor
    /// deactivated, in the order Capture found them.
    /// </summary>
    internal List<ItemRecord> Items = new();
    /// <summary>
    /// Matches Items index for index: CapturedObjects[i] is the live object that Items[i] was read
    /// from. It is never written, so it is empty after Read.
    /// </summary>
    internal readonly List<GrabbableObject> CapturedObjects = new();
    /// <summary>
    /// Stays true when the ship has no lights object, so a missing light is treated as on.
    /// </summary>
    internal bool ShipLightsOn = true;

    /// <summary>
    /// Both stay -1 when Capture finds no teleporter of that kind.
    /// </summary>
    internal float TeleporterCooldown = -1f;
    internal float InverseTeleporterCooldown = -1f;
    internal bool TvOn;
    /// <summary>
    /// Stays -1 unless ShipRestorer.CaptureTv sets it.
    /// </summary>
    internal int TvClip = -1;
    internal float TvClipTime;
    /// <summary>
    /// Each entry pairs an unlockable and a trigger with the bool value its toggle had, as
    /// ShipRestorer.ShipToggles reports them.
    /// </summary>
    internal List<(int UnlockableId, int Trigger, bool Value)> Toggles = new();
    /// <summary>
    /// Clipboards that fail IsRestorableItem but are spawned, stored by network object id so
    /// ApplyValues can find the same object again through the spawn manager.
    /// </summary>
    internal List<(ulong NetworkId, int Page)> FixedClipboardPages = new();

    /// <summary>
    /// Stays -1 unless the map screen's target index was inside its radarTargets list.
    /// </summary>
    internal int RadarTarget = -1;
    /// <summary>
    /// Name of the radar target entry at RadarTarget; it can be null even when RadarTarget is set.
    /// </summary>
    internal string? RadarTargetName;

    /// <summary>
    /// An item qualifies only if it is a spawned, non-scene network object, is not a ragdoll, and
    /// its item type is in allItemsList. That last rule is what keeps the IndexOf result in
    /// ItemRecord.ItemId at zero or above. IsSceneObject being null also counts as not a scene
    /// object.
    /// </summary>
    internal static bool IsRestorableItem(StartOfRound sor, GrabbableObject g) =>
        g != null && g.itemProperties != null && g is not RagdollGrabbableObject &&
        g.NetworkObject != null && g.NetworkObject.IsSpawned &&
        g.NetworkObject.IsSceneObject != true &&
        sor.allItemsList.itemsList.Contains(g.itemProperties);

    /// <summary>
    /// The key depends only on the position of the record in Items, combined with a fixed constant
    /// through ZHash.Combine. The first record gets ItemKey(0), the next ItemKey(1), and so on, so
    /// the keys follow the capture order.
    /// </summary>
    internal static ulong ItemKey(int index) => ZHash.Combine(0x5348495049544D00UL, (ulong)index);

    /// Inventory slot a grabbable object is in, -1 when nothing is holding it.
    internal static int SlotOf(PlayerControllerB player, GrabbableObject g)
    {
        // A null player or object counts as not held.
        if (player == null || g == null)
        {
            return -1;
        }

        // The item-only slot is checked first, so an item in it reports UtilitySlot (50) instead
        // of an ItemSlots index.
        if (player.ItemOnlySlot == g)
        {
            return UtilitySlot;
        }

        // Array.IndexOf gives -1 when the object is in none of the slots.
        return player.ItemSlots == null ? -1 : Array.IndexOf(player.ItemSlots, g);
    }

    internal static CheckpointData Capture(StartOfRound sor)
    {
        var data = new CheckpointData { LevelId = sor.currentLevelID };

        // When there is no Terminal, every terminal field keeps its default: Credits 0,
        // OrderedVehicle -1, and an empty OrderedItems list.
        var terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null)
        {
            data.Credits = terminal.groupCredits;
            data.WarrantyTicket = terminal.hasWarrantyTicket;
            // Copying into a new list keeps later purchases from changing the snapshot.
            data.OrderedItems = terminal.orderedItemsFromTerminal != null ? new List<int>(terminal.orderedItemsFromTerminal) : new List<int>();
            data.OrderedVehicle = terminal.orderedVehicleFromTerminal;
            data.ItemsInDropship = terminal.numberOfItemsInDropship;
            data.VehicleInDropship = terminal.vehicleInDropship;
        }

        // TimeOfDay.Instance is used without a null check, so Capture needs it to exist.
        var time = TimeOfDay.Instance;
        data.GlobalTime = time.globalTime;
        data.TimeUntilDeadline = time.timeUntilDeadline;
        data.DaysUntilDeadline = time.daysUntilDeadline;
        data.HoursUntilDeadline = time.hoursUntilDeadline;
        data.ProfitQuota = time.profitQuota;
        data.QuotaFulfilled = time.quotaFulfilled;
        data.TimesFulfilledQuota = time.timesFulfilledQuota;
        data.LuckValue = time.luckValue;
        data.ShownAdThisQuota = time.hasShownAdThisQuota;
        data.FurnitureAtQuotaStart = time.furniturePlacedAtQuotaStart != null ? new List<int>(time.furniturePlacedAtQuotaStart) : new List<int>();

        data.CompanyBuyingRate = sor.companyBuyingRate;
        data.DaysSurvivedInARow = sor.daysPlayersSurvivedInARow;
        data.HoursSinceCompanyVisit = sor.hoursSinceLastCompanyVisit;
        data.ScrapCollectedLastRound = sor.scrapCollectedLastRound;

        data.StatDaysSpent = sor.gameStats.daysSpent;
        data.StatDeaths = sor.gameStats.deaths;
        data.StatValueCollected = sor.gameStats.scrapValueCollected;
        data.StatStepsTaken = sor.gameStats.allStepsTaken;

        // All four per-level arrays get the same length, and ApplyValues relies on that when it
        // indexes them.
        int levels = sor.levels.Length;
        data.Weather = new int[levels];
        data.MoldIterations = new int[levels];
        data.MoldStart = new int[levels];
        data.DestroyedMold = new int[levels][];

        var mold = Object.FindObjectOfType<MoldSpreadManager>();
        for (int i = 0; i < levels; i++)
        {
            data.Weather[i] = (int)sor.levels[i].currentWeather;
            data.MoldIterations[i] = sor.levels[i].moldSpreadIterations;
            data.MoldStart[i] = sor.levels[i].moldStartPosition;
            // ToArray copies the manager's list. Any missing link (no manager, no state array, a
            // level past its end or a null entry) gives an empty array instead.
            data.DestroyedMold[i] = mold != null && mold.planetMoldStates != null && i < mold.planetMoldStates.Length && mold.planetMoldStates[i]?.destroyedMold != null
                ? mold.planetMoldStates[i].destroyedMold!.ToArray()
                : Array.Empty<int>();
        }

        var unlockables = sor.unlockablesList.unlockables;
        data.Unlockables = new UnlockableRecord[unlockables.Count];
        for (int i = 0; i < unlockables.Count; i++)
        {
            var u = unlockables[i];
            data.Unlockables[i] = new UnlockableRecord
            {
                Unlocked = u.hasBeenUnlockedByPlayer,
                InStorage = u.inStorage,
                Moved = u.hasBeenMoved,
                Position = u.placedPosition,
                Rotation = u.placedRotation
            };
        }

        // Select walks allPlayerScripts in order, so entry i belongs to player script i.
        data.PlayerSuits = sor.allPlayerScripts.Select(p => p != null ? p.currentSuitID : 0).ToArray();
        data.PlayerSlots = sor.allPlayerScripts.Select(p => p != null ? p.currentItemSlot : 0).ToArray();
        data.VehicleId = sor.attachedVehicle != null ? sor.attachedVehicle.vehicleID : -1;
        // The inverted null check makes a missing lights object read as on.
        data.ShipLightsOn = sor.shipRoomLights == null || sor.shipRoomLights.areLightsOn;

        // Only one cooldown per kind is kept. If there are two teleporters of the same kind, the
        // one visited last overwrites the first.
        foreach (var teleporter in Object.FindObjectsOfType<ShipTeleporter>())
        {
            float left = ShipRestorer.CooldownLeft(teleporter);
            if (teleporter.isInverseTeleporter) data.InverseTeleporterCooldown = left;
            else data.TeleporterCooldown = left;
        }

        ShipRestorer.CaptureTv(data);

        foreach (var (unlockableId, trigger, toggle) in ShipRestorer.ShipToggles(sor))
        {
            data.Toggles.Add((unlockableId, trigger, toggle.boolValue));
        }

        // The index is stored only when it is inside radarTargets. For example, with 4 targets and
        // an index of 4, both fields keep their defaults.
        var screen = sor.mapScreen;
        if (screen != null && screen.radarTargets != null &&
            screen.targetTransformIndex >= 0 && screen.targetTransformIndex < screen.radarTargets.Count)
        {
            data.RadarTarget = screen.targetTransformIndex;
            data.RadarTargetName = screen.radarTargets[screen.targetTransformIndex]?.name;
        }

        // Inactive objects are excluded, and sorting by instance ID fixes the visiting order,
        // which in turn fixes which ItemKey each record gets.
        foreach (var g in Object.FindObjectsByType<GrabbableObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            if (!IsRestorableItem(sor, g))
            {
                // Non-restorable items are skipped, apart from spawned clipboards, whose current
                // page is recorded separately.
                if (g is ClipboardItem clipboard && g.NetworkObject != null && g.NetworkObject.IsSpawned)
                {
                    data.FixedClipboardPages.Add((clipboard.NetworkObjectId, clipboard.currentPage));
                }

                continue;
            }

            // Used-up and deactivated items are skipped before a record is made, so they take no
            // key index.
            if (g.itemUsedUp || g.deactivated)
            {
                continue;
            }

            // heldBy is the holder's index in allPlayerScripts, or -1 when the item is not held or
            // the holder is not in that array.
            int heldBy = g.isHeld && g.playerHeldBy != null ? Array.IndexOf(sor.allPlayerScripts, g.playerHeldBy) : -1;
            int slot = heldBy >= 0 ? SlotOf(g.playerHeldBy!, g) : -1;
            // A holder who has the item in no slot is treated as no holder. For example, heldBy 2
            // with SlotOf returning -1 leaves both values at -1.
            if (slot < 0) heldBy = -1;

            // Key uses Items.Count before this record is added, which is this record's own index.
            // ScrapValue is -1 for items that are not scrap. InUse is recorded only for
            // flashlights, walkie-talkies and boomboxes.
            var r = new ItemRecord
            {
                ItemId = sor.allItemsList.itemsList.IndexOf(g.itemProperties),
                Position = g.transform.position,
                Rotation = g.transform.eulerAngles,
                InUse = g.isBeingUsed && g is (FlashlightItem or WalkieTalkie or BoomboxItem),
                ScrapValue = g.itemProperties.isScrap ? g.scrapValue : -1,
                HeldByPlayer = heldBy,
                Slot = slot,
                Key = ItemKey(data.Items.Count)
            };

            // If reading the detail fails, a warning is logged and the record is still kept with
            // whatever CaptureItemDetail had set.
            try
            {
                ShipRestorer.CaptureItemDetail(g, r);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not read the state of {g.itemProperties.itemName}: {e.Message}");
            }

            // HasSaveData becomes true only after GetItemDataToSave returns, so a throw leaves it
            // false.
            if (g.itemProperties.saveItemVariable)
            {
                try
                {
                    r.SaveData = g.GetItemDataToSave();
                    r.HasSaveData = true;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Could not read save data of {g.itemProperties.itemName}: {e.Message}");
                }
            }

            // Items without a battery keep the record's default battery values.
            if (g.insertedBattery != null)
            {
                r.BatteryCharge = g.insertedBattery.charge;
                r.BatteryEmpty = g.insertedBattery.empty;
            }

            // Both lists grow together, which keeps the index match between Items and
            // CapturedObjects.
            data.Items.Add(r);
            data.CapturedObjects.Add(g);
        }

        return data;
    }

    /// <summary>
    /// Writes the plain values back into the terminal, clock, round, stats, levels, suits, lights
    /// and clipboards, and refreshes the map screen. Items, unlockables, teleporter cooldowns, the
    /// TV, toggles and the radar target are not applied here.
    /// </summary>
    internal void ApplyValues(StartOfRound sor)
    {
        var terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null)
        {
            terminal.groupCredits = Credits;
            terminal.hasWarrantyTicket = WarrantyTicket;
            // Assigning a copy keeps later terminal changes out of this snapshot.
            terminal.orderedItemsFromTerminal = new List<int>(OrderedItems);
            terminal.orderedVehicleFromTerminal = OrderedVehicle;
            terminal.numberOfItemsInDropship = ItemsInDropship;
            terminal.vehicleInDropship = VehicleInDropship;
        }

        var time = TimeOfDay.Instance;
        time.globalTime = GlobalTime;
        time.timeUntilDeadline = TimeUntilDeadline;
        time.daysUntilDeadline = DaysUntilDeadline;
        time.hoursUntilDeadline = HoursUntilDeadline;
        time.profitQuota = ProfitQuota;
        time.quotaFulfilled = QuotaFulfilled;
        time.timesFulfilledQuota = TimesFulfilledQuota;
        time.luckValue = LuckValue;
        time.hasShownAdThisQuota = ShownAdThisQuota;
        time.furniturePlacedAtQuotaStart = new List<int>(FurnitureAtQuotaStart);
        // Called after every TimeOfDay field above is set, so it works from the restored values.
        time.UpdateProfitQuotaCurrentTime();

        sor.companyBuyingRate = CompanyBuyingRate;
        sor.daysPlayersSurvivedInARow = DaysSurvivedInARow;
        sor.hoursSinceLastCompanyVisit = HoursSinceCompanyVisit;
        sor.scrapCollectedLastRound = ScrapCollectedLastRound;

        sor.gameStats.daysSpent = StatDaysSpent;
        sor.gameStats.deaths = StatDeaths;
        sor.gameStats.scrapValueCollected = StatValueCollected;
        sor.gameStats.allStepsTaken = StatStepsTaken;

        var mold = Object.FindObjectOfType<MoldSpreadManager>();
        // The loop stops at the shorter of the two lengths. It also indexes MoldIterations,
        // MoldStart and DestroyedMold by i, which relies on them being at least as long as
        // Weather, as Capture makes them.
        for (int i = 0; i < sor.levels.Length && i < Weather.Length; i++)
        {
            sor.levels[i].currentWeather = (LevelWeatherType)Weather[i];
            sor.levels[i].moldSpreadIterations = MoldIterations[i];
            sor.levels[i].moldStartPosition = MoldStart[i];
            if (mold != null && mold.planetMoldStates != null && i < mold.planetMoldStates.Length && mold.planetMoldStates[i] != null)
            {
                // Gets a fresh list so the manager does not share storage with the snapshot.
                mold.planetMoldStates[i].destroyedMold = new List<int>(DestroyedMold[i]);
            }
        }

        // A suit is switched only when it differs from the saved one. A failure is logged for that
        // player alone, and the loop moves on to the next player.
        for (int i = 0; i < sor.allPlayerScripts.Length && i < PlayerSuits.Length; i++)
        {
            var p = sor.allPlayerScripts[i];
            if (p != null && p.currentSuitID != PlayerSuits[i])
            {
                try
                {
                    UnlockableSuit.SwitchSuitForPlayer(p, PlayerSuits[i], false);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Suit restore failed for player {i}: {e.Message}");
                }
            }
        }

        if (sor.shipRoomLights != null && sor.shipRoomLights.areLightsOn != ShipLightsOn)
        {
            // Lights are changed only on this client, and only when their state differs from the
            // snapshot.
            sor.shipRoomLights.SetShipLightsOnLocalClientOnly(ShipLightsOn);
        }

        var manager = NetworkManager.Singleton;
        // A clipboard whose network id is no longer spawned, or that has lost its ClipboardItem
        // component, is skipped without a warning.
        foreach (var (networkId, page) in FixedClipboardPages)
        {
            if (manager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(networkId, out var no) &&
                no != null && no.TryGetComponent<ClipboardItem>(out var clipboard))
            {
                ShipRestorer.SetClipboardPage(clipboard, page);
            }
        }

        // Any exception from refreshing the map screen is swallowed, so the values set above stay
        // in place.
        try
        {
            sor.SetMapScreenInfoToCurrentLevel();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes every field except CapturedObjects. There is no version or length header, so this
    /// order and Read's order must stay exactly the same. Each list is written as a count followed
    /// by its values.
    /// </summary>
    internal void Write(BinaryWriter w)
    {
        w.Write(Seed);
        w.Write(LevelId);
        w.Write(Credits);
        w.Write(WarrantyTicket);
        WriteInts(w, OrderedItems);
        w.Write(OrderedVehicle);
        w.Write(ItemsInDropship);
        w.Write(VehicleInDropship);
        w.Write(GlobalTime);
        w.Write(TimeUntilDeadline);
        w.Write(DaysUntilDeadline);
        w.Write(HoursUntilDeadline);
        w.Write(ProfitQuota);
        w.Write(QuotaFulfilled);
        w.Write(TimesFulfilledQuota);
        w.Write(LuckValue);
        w.Write(ShownAdThisQuota);
        WriteInts(w, FurnitureAtQuotaStart);
        w.Write(CompanyBuyingRate);
        w.Write(DaysSurvivedInARow);
        w.Write(HoursSinceCompanyVisit);
        w.Write(ScrapCollectedLastRound);
        w.Write(StatDaysSpent);
        w.Write(StatDeaths);
        w.Write(StatValueCollected);
        w.Write(StatStepsTaken);
        WriteInts(w, Weather);
        WriteInts(w, MoldIterations);
        WriteInts(w, MoldStart);
        // The outer level count comes first, then each level's own count-prefixed array.
        w.Write(DestroyedMold.Length);
        foreach (var level in DestroyedMold)
        {
            WriteInts(w, level);
        }

        // Each unlockable takes three bools and two vectors, in the same order Read uses.
        w.Write(Unlockables.Length);
        foreach (var u in Unlockables)
        {
            w.Write(u.Unlocked);
            w.Write(u.InStorage);
            w.Write(u.Moved);
            WriteVec(w, u.Position);
            WriteVec(w, u.Rotation);
        }

        WriteInts(w, PlayerSuits);
        WriteInts(w, PlayerSlots);
        w.Write(VehicleId);
        w.Write(ShipLightsOn);
        w.Write(TeleporterCooldown);
        w.Write(InverseTeleporterCooldown);
        w.Write(TvOn);
        w.Write(TvClip);
        w.Write(TvClipTime);
        // Each toggle takes an int, an int and a bool.
        w.Write(Toggles.Count);
        foreach (var (unlockableId, trigger, value) in Toggles)
        {
            w.Write(unlockableId); w.Write(trigger); w.Write(value);
        }

        w.Write(FixedClipboardPages.Count);
        foreach (var (networkId, page) in FixedClipboardPages)
        {
            w.Write(networkId);
            w.Write(page);
        }

        // Each item takes fourteen values in a fixed order; Read must consume them in the same
        // order.
        w.Write(Items.Count);
        foreach (var it in Items)
        {
            w.Write(it.ItemId);
            WriteVec(w, it.Position);
            WriteVec(w, it.Rotation);
            w.Write(it.InUse);
            w.Write(it.Detail);
            w.Write(it.DetailTime);
            w.Write(it.ScrapValue);
            w.Write(it.HasSaveData);
            w.Write(it.SaveData);
            w.Write(it.BatteryCharge);
            w.Write(it.BatteryEmpty);
            w.Write(it.HeldByPlayer);
            w.Write(it.Slot);
            w.Write(it.Key);
        }
    }

    /// <summary>
    /// Reads fields in exactly the order Write produced them. The object initializer is evaluated
    /// top to bottom, so its property order is the read order.
    /// </summary>
    internal static CheckpointData Read(BinaryReader r)
    {
        var d = new CheckpointData
        {
            Seed = r.ReadInt32(),
            LevelId = r.ReadInt32(),
            Credits = r.ReadInt32(),
            WarrantyTicket = r.ReadBoolean(),
            OrderedItems = ReadInts(r).ToList(),
            OrderedVehicle = r.ReadInt32(),
            ItemsInDropship = r.ReadInt32(),
            VehicleInDropship = r.ReadBoolean(),
            GlobalTime = r.ReadSingle(),
            TimeUntilDeadline = r.ReadSingle(),
            DaysUntilDeadline = r.ReadInt32(),
            HoursUntilDeadline = r.ReadInt32(),
            ProfitQuota = r.ReadInt32(),
            QuotaFulfilled = r.ReadInt32(),
            TimesFulfilledQuota = r.ReadInt32(),
            LuckValue = r.ReadSingle(),
            ShownAdThisQuota = r.ReadBoolean(),
            FurnitureAtQuotaStart = ReadInts(r).ToList(),
            CompanyBuyingRate = r.ReadSingle(),
            DaysSurvivedInARow = r.ReadInt32(),
            HoursSinceCompanyVisit = r.ReadInt32(),
            ScrapCollectedLastRound = r.ReadInt32(),
            StatDaysSpent = r.ReadInt32(),
            StatDeaths = r.ReadInt32(),
            StatValueCollected = r.ReadInt32(),
            StatStepsTaken = r.ReadInt32(),
            Weather = ReadInts(r),
            MoldIterations = ReadInts(r),
            MoldStart = ReadInts(r)
        };
        // The level count for DestroyedMold is read on its own and does not have to match
        // Weather's length.
        int levels = r.ReadInt32();
        d.DestroyedMold = new int[levels][];
        for (int i = 0; i < levels; i++)
        {
            d.DestroyedMold[i] = ReadInts(r);
        }

        int count = r.ReadInt32();
        d.Unlockables = new UnlockableRecord[count];
        for (int i = 0; i < count; i++)
        {
            d.Unlockables[i] = new UnlockableRecord
            {
                Unlocked = r.ReadBoolean(),
                InStorage = r.ReadBoolean(),
                Moved = r.ReadBoolean(),
                Position = ReadVec(r),
                Rotation = ReadVec(r)
            };
        }

        d.PlayerSuits = ReadInts(r);
        d.PlayerSlots = ReadInts(r);
        d.VehicleId = r.ReadInt32();
        d.ShipLightsOn = r.ReadBoolean();
        d.TeleporterCooldown = r.ReadSingle();
        d.InverseTeleporterCooldown = r.ReadSingle();
        d.TvOn = r.ReadBoolean();
        d.TvClip = r.ReadInt32();
        d.TvClipTime = r.ReadSingle();
        // Toggles and FixedClipboardPages are appended to the lists the constructor created, so
        // they start empty.
        int toggles = r.ReadInt32();
        for (int i = 0; i < toggles; i++)
        {
            d.Toggles.Add((r.ReadInt32(), r.ReadInt32(), r.ReadBoolean()));
        }

        int fixes = r.ReadInt32();
        for (int i = 0; i < fixes; i++)
        {
            d.FixedClipboardPages.Add((r.ReadUInt64(), r.ReadInt32()));
        }

        // CapturedObjects stays empty, since the stream carries no object references.
        int items = r.ReadInt32();
        for (int i = 0; i < items; i++)
        {
            d.Items.Add(new ItemRecord
            {
                ItemId = r.ReadInt32(),
                Position = ReadVec(r),
                Rotation = ReadVec(r),
                InUse = r.ReadBoolean(),
                Detail = r.ReadInt32(),
                DetailTime = r.ReadSingle(),
                ScrapValue = r.ReadInt32(),
                HasSaveData = r.ReadBoolean(),
                SaveData = r.ReadInt32(),
                BatteryCharge = r.ReadSingle(),
                BatteryEmpty = r.ReadBoolean(),
                HeldByPlayer = r.ReadInt32(),
                Slot = r.ReadInt32(),
                Key = r.ReadUInt64()
            });
        }

        return d;
    }

    /// <summary>
    /// Stores the count as an int, then each value, so a list of 3 takes 16 bytes.
    /// </summary>
    private static void WriteInts(BinaryWriter w, IList<int> values)
    {
        w.Write(values.Count);
        for (int i = 0; i < values.Count; i++)
        {
            w.Write(values[i]);
        }
    }

    /// <summary>
    /// The leading count sizes the array, so a count of zero gives an empty array.
    /// </summary>
    private static int[] ReadInts(BinaryReader r)
    {
        int n = r.ReadInt32();
        var v = new int[n];
        for (int i = 0; i < n; i++)
        {
            v[i] = r.ReadInt32();
        }

        return v;
    }

    /// <summary>
    /// Three floats in x, y, z order, 12 bytes in total.
    /// </summary>
    private static void WriteVec(BinaryWriter w, Vector3 v)
    {
        w.Write(v.x);
        w.Write(v.y);
        w.Write(v.z);
    }

    private static Vector3 ReadVec(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}
