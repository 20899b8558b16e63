/*
 * Checks the loop on a single machine hosting, driven by text commands through Game.Run. The lever
 * takes a checkpoint of the ship, and the host's death either rewinds the day to it or is refused
 * with a logged reason. Most tests land once, change the ship's state, die, wait out the rewind,
 * and assert that each changed value returned to the checkpoint. Rewind, checkpoint and loop
 * number are read from LoopManager's static state, which each new Game starts afresh. Further
 * tests cover the death recap, a Harmony-injected fault during a rewind, and a checkpoint written
 * to and read back from a byte stream.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using LethalZero.Loop;
using LethalZero.UI;
using UnityEngine;
using Xunit;

namespace LethalZero.Tests
{
    public class LoopTests
    {
        // The lever pulled in orbit takes the day's checkpoint: the ship's items and credits.
        [Fact]
        public void LeverFromOrbitTakesTheCheckpoint()
        {
            using var game = new Game();
            game.Run("spend 250", "lever");
            // The day starts with 900 credits, so spending 250 before the lever leaves 650 in the
            // checkpoint; the log line also names the round's seed.
            Assert.True(game.Logged($"Checkpoint set: 41 Alpha, seed {game.World.Round.randomMapSeed}, 6 ship items, 650 credits."));
            Assert.Equal(650, LoopManager.Checkpoint.Credits);
            Assert.Equal(1, LoopManager.LoopNumber);
        }

        // The host's death rewinds the day: black screen, the ship leaves, the crew is revived, the ship is put back, the day relands.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HostDeathRewindsTheDay(bool fast)
        {
            using var game = new Game();
            var sor = game.World.Round;
            // FastRewind is set before anything else happens, so both runs share the same steps
            // and differ only in how the ship gets back to orbit.
            game.Config("FastRewind", fast.ToString());
            // Before landing, the flashlight is switched on and the walkie-talkie picked up, then
            // slot 0 is chosen; Land takes the checkpoint with that inventory.
            game.Run("grab flashlight", "use", "grab walkie-talkie", "slot 0");
            game.Land();
            int seed = sor.randomMapSeed;
            // The cupboard is found by unlockableID 6, including inactive objects, and its
            // position is read now so the rewind can be shown to put it back exactly.
            var cupboard = UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>(true).First(p => p.unlockableID == 6).parentObject.transform;
            Vector3 cupboardAt = cupboard.position;

            // Each command changes something the checkpoint holds: items dropped, purchases,
            // credits, the cupboard's place, lights, doors, the TV, the teleporter, the radar and
            // the player's position.
            game.Run("drop", "slot 1", "drop", "buy flashlight", "buy suit", "spend 100", "move 6 -3 0 -15 90",
                "lights", "door left", "switch 6", "tv on", "teleport", "radar", "go outside");
            game.Run("die mauling by owl", "wait 0.5");
            var overlay = ReturnByDeathOverlay.Get();
            // Half a second into a rewind the overlay is partly faded, neither clear nor black,
            // and the sound has already been turned down.
            Assert.InRange(overlay.Alpha, 0.1f, 0.9f);
            Assert.True(AudioListener.volume < 1f);
            Assert.True(LoopManager.IsRewinding);

            // Sixteen seconds cover fade, departure, revival and relanding. The "without a
            // take-off" line appears only in the fast mode.
            game.Run("wait 16");
            Assert.Equal(fast, game.Logged("ship placed back in orbit without a take-off"));
            Assert.True(game.Logged($"Loop 2: re-landing on 41 Alpha with seed {seed}"));
            Assert.Equal(seed, sor.randomMapSeed);
            Assert.True(sor.shipHasLanded);
            Assert.Equal(2, LoopManager.LoopNumber);
            Assert.False(LoopManager.IsRewinding);
            Assert.Equal(0f, overlay.Alpha);
            Assert.Equal(1f, AudioListener.volume);
            Assert.False(Game.Me.isPlayerDead);
            Assert.Equal(100, Game.Me.health);

            // Back to the landing checkpoint: 900 credits, since the 100 spent afterwards is
            // undone; no suit unlocked; and the cupboard unmoved, in its old spot and closed.
            Assert.Equal(900, game.World.Terminal.groupCredits);
            Assert.False(sor.unlockablesList.unlockables[1].hasBeenUnlockedByPlayer);
            Assert.False(sor.unlockablesList.unlockables[6].hasBeenMoved);
            Assert.Equal(cupboardAt, cupboard.position);
            Assert.True(sor.shipRoomLights.areLightsOn);
            Assert.False(sor.closetLeftDoor.boolValue);
            Assert.False(cupboard.GetComponentInChildren<AnimatedObjectTrigger>().boolValue);
            Assert.False(UnityEngine.Object.FindObjectOfType<TVScript>().tvOn);
            Assert.All(UnityEngine.Object.FindObjectsOfType<ShipTeleporter>(), t => Assert.True(t.buttonTrigger.interactable));
            Assert.Equal(0, sor.mapScreen.targetTransformIndex);

            // The ship's items: six again, the flashlight lit in slot 0 and the walkie-talkie in slot 1.
            var items = Game.ShipItems();
            Assert.Equal(0, Game.Me.currentItemSlot);
            Assert.IsType<FlashlightItem>(Game.Me.ItemSlots[0]);
            Assert.True(Game.Me.ItemSlots[0].isBeingUsed);
            Assert.IsType<WalkieTalkie>(Game.Me.ItemSlots[1]);
            Assert.Equal(2, items.Count(g => g.isHeld && g.playerHeldBy == Game.Me));
            Assert.Equal(6, items.Length);
            // Six items both times shows that bought items are gone and dropped ones are not
            // duplicated; exactly one suit is placed.
            Assert.Equal(1, sor.suitsPlaced);
        }

        // A death during the lever's take-off: the rewind stops the take-off, and the relanded day stays.
        [Fact]
        public void DeathDuringTakeOffRelandsTheDay()
        {
            using var game = new Game();
            var sor = game.World.Round;
            game.Land();
            int seed = sor.randomMapSeed;
            // The lever from the landed ship starts the take-off, and the death comes 1 second
            // into it. The day is relanded, so daysSpent stays 0 and the credits go back to 900.
            game.Run("spend 100", "lever", "wait 1", "die mauling", "wait 10");
            Assert.True(sor.shipHasLanded);
            Assert.Equal(seed, sor.randomMapSeed);
            Assert.Equal(0, sor.gameStats.daysSpent);
            Assert.Equal(900, game.World.Terminal.groupCredits);
            Assert.Equal(6, Game.ShipItems().Length);
        }

        // A death that is refused a rewind says why, and the day goes on without one.
        [Theory]
        [InlineData("config Enabled false;lever;wait 6", false, "disabled in config")]
        [InlineData("lever;route 1;wait 6", false, "checkpoint belongs to another moon")]
        [InlineData("lever;wait 6", true, "challenge moon")]
        [InlineData("route 2;lever;wait 6", false, "at the Company")]
        [InlineData("config MaxLoopsPerDay 1;lever;wait 6;die gravity;wait 16", false, "loop limit of 1 reached")]
        [InlineData("lever;wait 6;lever;wait 7", false, "the day is already over")]
        public void RefusedRewindSaysWhy(string setup, bool challenge, string reason)
        {
            using var game = new Game();
            // Set before the setup runs, so the checkpoint taken by the lever already sees a
            // challenge moon.
            game.World.Round.isChallengeFile = challenge;
            // Each case's commands are joined with ';' in the attribute and split here. In the
            // MaxLoopsPerDay case the first death does rewind, to loop 2, and only the second is
            // refused.
            game.Run(setup.Split(';'));
            int loop = LoopManager.LoopNumber;
            game.Run("die gravity", "wait 1");
            Assert.True(game.Logged($"Host died; no Return by Death ({reason})."));
            // Exactly one refusal line, and the loop number read before the death is unchanged.
            Assert.Equal(1, game.Count("Host died; no Return by Death"));
            Assert.False(LoopManager.IsRewinding);
            Assert.Equal(loop, LoopManager.LoopNumber);
        }

        // A death in orbit is no death: the game refuses it, so the loop hears nothing.
        [Fact]
        public void DeathInOrbitIsNoDeath()
        {
            using var game = new Game();
            // No lever has been pulled, so the ship is still in orbit when the death command runs.
            game.Run("die gravity", "wait 2");
            Assert.False(Game.Me.isPlayerDead);
            Assert.False(game.Logged("Return by Death"));
            Assert.False(LoopManager.IsRewinding);
        }

        // The death recap names how, by what, where and when.
        [Theory]
        [InlineData("", "", "die mauling by owl at outside", "Mauled by an Owl outside at 6:01 AM.")]
        [InlineData("", "", "die unknown by giant at inside", "Killed by a Giant inside the building at 6:01 AM.")]
        [InlineData("", "", "die unknown at ship", "Died in the ship at 6:01 AM.")]
        [InlineData("", "", "die gravity at inside", "Fell inside the building at 6:01 AM.")]
        [InlineData("", "wait 420", "die stabbing at outside", "Stabbed outside at 1:01 PM.")]
        [InlineData("config LoopAtCompany true;route 2", "", "die crushing by bee at outside", "Crushed by a Bee at the Company.")]
        public void DeathRecapDescribesTheDeath(string inOrbit, string landed, string death, string recap)
        {
            using var game = new Game();
            game.Run(inOrbit.Split(';'));
            game.Land();
            // The "wait 420" case moves the clock from 6:01 AM to 1:01 PM; the Company case routes
            // there in orbit with LoopAtCompany on, and its recap names the place in place of a
            // time.
            game.Run(landed, death);
            Assert.Contains("Return by Death: loop 2 begins. " + recap, game.Log);
        }

        // The ship's speech playing at the lever plays on from the same place when the day comes back.
        [Fact]
        public void ShipSpeakerResumesWhereTheCheckpointHeardIt()
        {
            using var game = new Game();
            // Ten seconds in orbit leave the intro speech part-way through when the lever records
            // its position.
            game.Run("wait 10", "lever");
            AudioSource speaker = game.World.Round.speakerAudioSource;
            float atLever = speaker.time;
            game.Run("wait 6", "die blast", "wait 2.2");
            Assert.True(speaker.isPlaying);
            Assert.Equal(game.World.Round.shipIntroSpeechSFX, speaker.clip);
            // After the rewind the same clip plays again from the recorded time, allowing half a
            // second of drift.
            Assert.InRange(speaker.time, atLever, atLever + 0.5f);
        }

        // A death that leaves no body holds the host's view at the point of death through the rewind.
        [Fact]
        public void BodilessDeathHoldsTheDeathView()
        {
            using var game = new Game();
            game.Land();
            game.Run("go outside");
            Vector3 eye = Game.Me.gameplayCamera.transform.position;
            // The "nobody" death leaves no dead body. The host's spectate pivot must then sit
            // where the gameplay camera was when the player died.
            game.Run("die gravity nobody", "wait 1");
            Assert.Null(Game.Me.deadBody);
            Assert.True(LoopManager.IsRewinding);
            Assert.Equal(eye, Game.Me.spectateCameraPivot.position);
            Assert.True(Game.Me.isInGameOverAnimation > 0f);
        }

        /// <summary>
        /// Static because the Harmony prefix below is a static method, and each step of the test
        /// swaps in the exception it should throw.
        /// </summary>
        private static System.Exception poolFault;

        /// <summary>
        /// Used as a Harmony prefix on ResetPooledObjects, so every call throws the current
        /// poolFault and never returns.
        /// </summary>
        private static bool ThrowPoolFault() => throw poolFault;

        // A game member this build lacks switches only its own feature off, said once, and the rewind goes on;
        // any other fault is the caller's to report.
        [Fact]
        public void MissingGameMemberSwitchesOnlyItsFeatureOff()
        {
            using var game = new Game();
            var harmony = new HarmonyLib.Harmony("LethalZero.Tests");
            harmony.Patch(typeof(StartOfRound).GetMethod(nameof(StartOfRound.ResetPooledObjects)),
                prefix: new HarmonyLib.HarmonyMethod(typeof(LoopTests), nameof(ThrowPoolFault)));
            try
            {
                game.Land();
                // A general exception is reported as a failed reset while the rewind still goes
                // on.
                poolFault = new InvalidOperationException("pool jammed");
                game.Run("die gravity", "wait 16");
                Assert.True(game.Logged("Pooled object reset failed: pool jammed"));
                poolFault = new MissingMethodException("StartOfRound.ResetPooledObjects");
                // A MissingMethodException over two more rewinds is reported only once and
                // switches the reset off. Three deaths in all bring the loop to 4 with the ship's
                // six items intact.
                game.Run("die gravity", "wait 16", "die gravity", "wait 16");
                Assert.Equal(1, game.Count("lacks StartOfRound.ResetPooledObjects; clearing pooled objects during a rewind is switched off."));
                Assert.True(game.Logged("Loop 4: re-landing on 41 Alpha"));
                Assert.Equal(6, Game.ShipItems().Length);
            }
            finally { harmony.UnpatchAll("LethalZero.Tests"); }
        }

        // The checkpoint sent to crewmates reads back with every field it was captured with.
        [Fact]
        public void CheckpointWriteReadKeepsEveryField()
        {
            using var game = new Game();
            // Each command moves a captured field away from its default, so a field that is
            // written but not read back shows up as a mismatch.
            game.Run("grab flashlight", "use", "grab shotgun", "safety", "lights", "door right", "tv on", "wait 2",
                "teleport", "radar", "move 6 -3 0 -15 90", "unstore 6", "buy suit", "wear 1", "clipboard");
            // Added by hand so the checkpoint's record of furniture placed at quota start is not
            // empty.
            game.World.Clock.furniturePlacedAtQuotaStart.Add(6);
            game.Run("lever");
            CheckpointData cp = LoopManager.Checkpoint;
            var stream = new MemoryStream();
            cp.Write(new BinaryWriter(stream));
            stream.Position = 0;
            CheckpointData copy = CheckpointData.Read(new BinaryReader(stream));
            // The read must use up exactly the bytes the write produced.
            Assert.Equal(stream.Length, stream.Position);
            foreach (FieldInfo f in typeof(CheckpointData).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                // These three fields are left out of the comparison; every other private instance
                // field must read back equal.
                if (f.Name is nameof(CheckpointData.CapturedObjects) or nameof(CheckpointData.RadarTarget) or nameof(CheckpointData.RadarTargetName)) continue;
                AssertSame(f.Name, f.GetValue(cp), f.GetValue(copy));
            }
            // Confirms the captured values differ from defaults, so the equality checks above
            // cannot pass on two empty checkpoints.
            Assert.True(cp.TvOn && !cp.ShipLightsOn && cp.TeleporterCooldown > 0f && cp.Items.Any(i => i.InUse && i.Slot == 0));
        }

        /// <summary>
        /// Compares two values recursively and names the failing place with a path such as
        /// name[2].field. Collections are compared by length, then element by element; strings are
        /// excluded although they are enumerable. ItemRecord and UnlockableRecord are compared by
        /// their private fields, and everything else with Equals.
        /// </summary>
        private static void AssertSame(string path, object a, object b)
        {
            if (a is IEnumerable la && a is not string)
            {
                object[] xs = la.Cast<object>().ToArray(), ys = ((IEnumerable)b).Cast<object>().ToArray();
                Assert.True(xs.Length == ys.Length, path + " length");
                for (int i = 0; i < xs.Length; i++) AssertSame($"{path}[{i}]", xs[i], ys[i]);
            }
            else if (a is ItemRecord or UnlockableRecord)
            {
                foreach (FieldInfo f in a.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                    AssertSame(path + "." + f.Name, f.GetValue(a), f.GetValue(b));
            }
            else Assert.True(Equals(a, b), $"{path}: {a} != {b}");
        }
    }
}
