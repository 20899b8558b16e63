/*
 * Runs this process's game as a crewmate or as a host, with a second machine on the loopback link.
 * That machine is either the example program started as a Peer, or a RawPeer that writes frames by
 * hand. Each test builds the link first, then waits with Peer.Until while the local game steps in
 * real time. It drives the other side with text lines or named messages and checks what reached
 * the local world, the loop state or the log.
 */
using System.Linq;
using LethalZero.Determinism;
using LethalZero.Loop;
using LethalZero.UI;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LethalZero.Tests
{
    /// <summary>Crewmates: this process joins, or hosts, another machine over the loopback link.</summary>
    public class CrewmateTests
    {
        /// <summary>
        /// True once the local player exists with client id 1, the id the first joining machine
        /// gets, so it marks that this process has finished joining.
        /// </summary>
        private static bool Joined() => Game.Me != null && Game.Me.playerClientId == 1;

        /// <summary>The example hosting in another process, ready for this one to join.</summary>
        private static Peer HostElsewhere(out int port)
        {
            port = Peer.FreePort();
            var host = new Peer("--host", port.ToString());
            // Waiting for the host's own "Hosting" line keeps the Game built next from trying to
            // join before the other process listens.
            Assert.True(Peer.Until(() => host.Saw("Hosting")));
            return host;
        }

        [Fact]
        public void CrewmateReceivesAndPinsTheCheckpoint()
        {
            using var host = HostElsewhere(out int port);
            using var game = new Game(join: port);
            Assert.True(Peer.Until(Joined));
            host.Send("lever");
            Assert.True(Peer.Until(() => LoopManager.Checkpoint != null));
            CheckpointData cp = LoopManager.Checkpoint;
            Assert.Equal(6, cp.Items.Count);
            // Every captured record's key must match some grabbable object in this process's world
            // through LoopIdentity.KeyOf, so each record can be tied to a live item here.
            Assert.All(cp.Items, r => Assert.Contains(Object.FindObjectsOfType<GrabbableObject>(), g => LoopIdentity.KeyOf(g) == r.Key));
        }

        [Fact]
        public void CrewmateFollowsTheHostsReturnByDeath()
        {
            using var host = HostElsewhere(out int port);
            using var game = new Game(join: port);
            Assert.True(Peer.Until(Joined));
            game.Run("grab flashlight");
            Peer.Until(() => false, 1f); // time for the grab to reach the host
            host.Send("lever");
            Assert.True(Peer.Until(() => game.World.Round.shipHasLanded));
            // These changes come after the host's checkpoint, so the rewind has to undo each one:
            // the 300 credits spent, the lights, unlockable 6 put into storage and the dropped
            // flashlight.
            game.Run("spend 300", "lights", "store 6", "drop");
            host.Send("die blast");
            Assert.True(Peer.Until(() => LoopManager.IsRewinding));
            // Two waits: the screen must reach full black within 10 seconds, then within 30 more
            // the rewind must end with the ship landed and the screen clear.
            Assert.True(Peer.Until(() => ReturnByDeathOverlay.Get().Alpha >= 1f, 10f));
            Assert.True(Peer.Until(() => !LoopManager.IsRewinding && game.World.Round.shipHasLanded && ReturnByDeathOverlay.Get().Alpha <= 0f, 30f));
            Assert.Equal(2, LoopManager.LoopNumber);
            Assert.Equal(900, game.World.Terminal.groupCredits);
            Assert.True(game.World.Round.shipRoomLights.areLightsOn);
            Assert.False(game.World.Round.unlockablesList.unlockables[6].inStorage);
            Assert.Contains(Game.ShipItems(), g => g.itemProperties.itemName == "Gold bar" && g.scrapValue == 80);
            Assert.Equal(1f, AudioListener.volume);
            Assert.IsType<FlashlightItem>(Game.Me.ItemSlots[0]);
            // The host, not this crewmate, reports handing the flashlight back, counting one item
            // returned to a player.
            Assert.True(host.Saw("(1 back into players' inventories)"));
        }

        [Fact]
        public void WitchsHandPassesToACrewmateListeningNearby()
        {
            using var host = HostElsewhere(out int port);
            using var game = new Game(join: port);
            Assert.True(Peer.Until(Joined));
            // With TabooListenerChance at 1, the phrase is said twice with waits between; the
            // checks then expect the hand object in this world and the local player's health at
            // 80.
            host.Send("lever", "wait 8", "config TabooListenerChance 1", "chat return by death", "wait 6", "chat return by death");
            Assert.True(Peer.Until(() => GameObject.Find("LethalZero.WitchHand") != null, 30f));
            Assert.True(Peer.Until(() => Game.Me.health == 80, 10f));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HandshakeReportsOnlyACrewmateWithoutThePlugin(bool withPlugin)
        {
            int port = Peer.FreePort();
            using var game = new Game(host: port);
            using var crewmate = withPlugin ? new Peer("--join", port.ToString()) : new Peer("--join", port.ToString(), "--no-plugin");
            // ConnectedClientsIds counts the host's own id too, so 2 means the peer process has
            // connected.
            Assert.True(Peer.Until(() => NetworkManager.Singleton.ConnectedClientsIds.Count == 2));
            Peer.Until(() => false, 2f); // time for a hello to arrive
            // Engine.Advance moves game time without real waiting. After 12 seconds nobody is
            // reported yet; 2 more cross the handshake deadline, so only a peer started with
            // --no-plugin is logged and given a HUD tip.
            Engine.Advance(12f);
            Assert.False(game.Logged("never answered"));
            Engine.Advance(2f);
            Assert.Equal(!withPlugin, game.Logged("Client 1 never answered the Lethal:Zero handshake."));
            Assert.Equal(!withPlugin, game.World.Hud.displayedTips.Exists(t => t.Contains("joined without Lethal:Zero")));
        }

        [Fact]
        public void CrewmateWithAnotherVersionGetsTheHostsTip()
        {
            int port = Peer.FreePort();
            using var game = new Game(host: port);
            using var crewmate = RawPeer.Connect(port);
            // The hello's first field is a version string carrying a "<b>" tag, and its second is
            // the integer 1; log and tip must show the version with the tag removed.
            crewmate.Named("LethalZero/Hello", w => { w.Write("0.1.0<b>"); w.Write(1); });
            Assert.True(Peer.Until(() => game.Logged("Client 1 runs Lethal:Zero 0.1.0b (protocol 1)")));
            Assert.Contains(game.World.Hud.displayedTips, t => t.Contains("version 0.1.0b (you: 0.2.2)"));
        }

        [Fact]
        public async System.Threading.Tasks.Task HostWithAnotherProtocolIsFollowedWithoutRestoring()
        {
            int port = Peer.FreePort();
            // RawPeer.Host starts listening before the Game joins, so the join finds the port
            // open; awaiting the task yields the peer only after it has accepted and sent its
            // welcome frame.
            var accepting = RawPeer.Host(port);
            using var game = new Game(join: port);
            using RawPeer host = await accepting;
            // Each payload is only the integer 1. The crewmate must ignore both checkpoints, still
            // follow RewindBegin's loop number 2, and log its warning once for the two.
            for (int i = 0; i < 2; i++) host.Named("LethalZero/Checkpoint", w => w.Write(1));
            host.Named("LethalZero/RewindBegin", w => w.Write(2));
            Assert.True(Peer.Until(() => LoopManager.IsRewinding));
            Assert.Null(LoopManager.Checkpoint);
            Assert.Equal(2, LoopManager.LoopNumber);
            Assert.Equal(1, game.Count("The host runs a Lethal:Zero version this one can't read (protocol 1"));
        }
    }
}
