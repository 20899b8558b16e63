/*
 * Prints a read-only snapshot of the game: credits and moon, clock and quota, every item and who
 * holds it, each unlockable's ownership and placement, the ship's fixtures, the local player, the
 * screen and sound, and the loop values found by reflection. Everything is read live from the
 * scene and World, and nothing is changed.
 */
using System;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>Prints the state the plug-in's jobs change.</summary>
    internal static class State
    {
        internal static void Print(World world)
        {
            StartOfRound sor = world.Round;
            TimeOfDay clock = world.Clock;
            PlayerControllerB me = GameNetworkManager.Instance.localPlayerController;
            Console.WriteLine($"credits {world.Terminal.groupCredits}; moon {sor.currentLevel.PlanetName} (seed {sor.randomMapSeed}, weather {clock.currentLevelWeather}/{sor.currentLevel.currentWeather}); " +
                              (sor.inShipPhase ? "in orbit" : sor.shipHasLanded ? "landed" : sor.shipIsLeaving ? "leaving" : "landing"));
            Console.WriteLine($"clock {clock.currentDayTime:0}s of {clock.totalTime:0}s ({clock.dayMode}); {clock.daysUntilDeadline} days to the deadline; quota {clock.quotaFulfilled}/{clock.profitQuota}; days spent {sor.gameStats.daysSpent}, deaths {sor.gameStats.deaths}");
            Console.WriteLine("items:");
            foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                // Held items show their holder and the slot number from CheckpointSlot; other
                // items show their world position.
                string holder = g.playerHeldBy != null ? $"held by {g.playerHeldBy.playerUsername} slot {CheckpointSlot(g)}" : $"at {g.transform.position}";
                Console.WriteLine($"  #{g.NetworkObjectId} {g.itemProperties.itemName}: {holder}, {(g.isInShipRoom ? "in the ship" : "on the moon")}{Detail(g)}");
            }
            Console.WriteLine("furniture and suits:");
            for (int i = 0; i < sor.unlockablesList.unlockables.Count; i++)
            {
                UnlockableItem u = sor.unlockablesList.unlockables[i];
                // "Owned" covers both unlockables owned from the start and ones bought; "in the
                // ship" needs a live spawned object under that index, not just a dictionary entry.
                Console.WriteLine($"  {i} {u.unlockableName}: {(u.alreadyUnlocked || u.hasBeenUnlockedByPlayer ? "owned" : "not bought")}" +
                                  $"{(u.inStorage ? ", stored" : "")}{(u.hasBeenMoved ? $", moved to {u.placedPosition} yaw {u.placedRotation.y:0}" : "")}" +
                                  $"{(sor.SpawnedShipUnlockables.TryGetValue(i, out GameObject go) && go != null ? ", in the ship" : "")}");
            }
            Console.WriteLine($"suits placed {sor.suitsPlaced}; {me.playerUsername} wears suit {me.currentSuitID}; vehicle {(sor.attachedVehicle != null ? "on the magnet" : "none")}");
            // Lists every animated trigger except the magnet lever, inactive ones included, each
            // named by its parent if it has one. The closet doors show their own names, and
            // furniture switches show the furniture name.
            string toggles = string.Join(", ", UnityEngine.Object.FindObjectsOfType<AnimatedObjectTrigger>(true).Where(t => t != sor.magnetLever).Select(t => $"{t.transform.parent?.name ?? t.name} {(t.boolValue ? "on" : "off")}"));
            Console.WriteLine($"lights {(sor.shipRoomLights.areLightsOn ? "on" : "off")}; switches: {toggles}");
            TVScript tv = UnityEngine.Object.FindObjectOfType<TVScript>();
            Console.WriteLine($"TV {(tv.tvOn ? "on" : "off")}, channel {tv.currentClip} at {tv.currentClipTime:0.0}s");
            foreach (ShipTeleporter t in UnityEngine.Object.FindObjectsOfType<ShipTeleporter>())
                Console.WriteLine($"{(t.isInverseTeleporter ? "inverse teleporter" : "teleporter")}: {(t.buttonTrigger.interactable ? "ready" : $"cooling down {t.cooldownTime:0.0}s")}");
            AudioSource speaker = sor.speakerAudioSource;
            Console.WriteLine($"ship speaker {(speaker.isPlaying ? $"playing {speaker.clip.name} at {speaker.time:0.0}s" : "silent")}");
            // The index is used directly on the radar target list; World adds players in slot
            // order, so index 0 is Player #0.
            Console.WriteLine($"radar target {sor.mapScreen.targetTransformIndex} ({sor.mapScreen.radarTargets[sor.mapScreen.targetTransformIndex].name})");
            string place = me.isPlayerDead ? $"dead ({me.causeOfDeath}{(me.deadBody != null ? ", body left" : ", no body")}), view at {me.spectateCameraPivot.position}"
                : me.isInsideFactory ? "inside the building" : me.isInHangarShipRoom ? "in the ship" : "outside";
            Console.WriteLine($"{me.playerUsername}: health {me.health}, {place}, at {me.transform.position}, slot {me.currentItemSlot}");
            // The first screen-space overlay canvas with an Image is treated as the fade, and its
            // alpha is shown as percent black: alpha 0.25 prints 25%.
            Image screen = UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.renderMode == RenderMode.ScreenSpaceOverlay)
                .Select(c => c.GetComponentInChildren<Image>()).FirstOrDefault(i => i != null);
            Console.WriteLine($"screen {(screen != null ? $"black {screen.color.a * 100f:0}%" : "clear")}{(GameObject.Find("LethalZero.WitchHand") != null ? ", the Witch's hand shown" : "")}; sound volume {AudioListener.volume:0.00}{(AudioListener.pause ? " (paused)" : "")}, low-pass {world.Hud.audioListenerLowPass.cutoffFrequency:0} Hz; time scale {Time.timeScale:0.00}");
            // If the loop type or property is absent these values are null and print empty, and
            // IsRewinding then counts as false.
            object checkpoint = Loop("Checkpoint");
            Console.WriteLine($"checkpoint {(checkpoint == null ? "none" : $"seed {checkpoint.GetType().GetField("Seed", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(checkpoint)}")}; loop {Loop("LoopNumber")}{((bool)(Loop("IsRewinding") ?? false) ? " (rewinding)" : "")}; moon scrap: {string.Join("; ", RoundManager.Instance.generatedScrap)}; first enemy at hour {RoundManager.Instance.firstEnemySpawnHour:0.000}");
        }

        /// <summary>
        /// 50 marks the item-only slot; otherwise this is the index in ItemSlots, or -1 if the
        /// holder's slots do not contain the item.
        /// </summary>
        private static int CheckpointSlot(GrabbableObject g) =>
            g.playerHeldBy.ItemOnlySlot == g ? 50 : Array.IndexOf(g.playerHeldBy.ItemSlots, g);

        /// <summary>
        /// Builds a comma-led suffix: the value for scrap, battery charge as a percentage, "on"
        /// while in use, then extra fields for shotguns, clipboards and spray paint, and for a
        /// boombox its track, only while it plays.
        /// </summary>
        private static string Detail(GrabbableObject g)
        {
            string d = g.itemProperties.isScrap ? $", value {g.scrapValue}" : "";
            if (g.insertedBattery != null) d += $", battery {g.insertedBattery.charge * 100f:0}%";
            if (g.isBeingUsed) d += ", on";
            switch (g)
            {
                case ShotgunItem s: d += $", safety {(s.safetyOn ? "on" : "off")}, {s.shellsLoaded} shells"; break;
                case ClipboardItem c: d += $", page {c.currentPage}"; break;
                case SprayPaintItem p: d += $", shaken {p.sprayCanShakeMeter:0.00}"; break;
                case BoomboxItem b when b.isPlayingMusic: d += $", playing {b.boomboxAudio.clip.name} at {b.boomboxAudio.time:0.0}s"; break;
            }
            return d;
        }

        /// <summary>A value of the plug-in's loop, read as the host sees it.</summary>
        private static object Loop(string property)
        {
            // Searches every loaded assembly for the type by full name and reads a non-public
            // static property; a missing type or property gives null rather than an exception.
            Type loop = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("LethalZero.Loop.LoopManager")).FirstOrDefault(t => t != null);
            return loop?.GetProperty(property, BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
        }
    }
}
