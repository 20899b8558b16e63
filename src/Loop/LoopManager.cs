/*
 * Runs the host-death rewind as a state machine shared by host and clients. On the host, a
 * checkpoint is captured before a day starts, then activated and broadcast once the level has its
 * seed. Tick polls for the host's death, which sends RewindBegin, blacks out every screen and
 * forces the ship to leave through ShipLeave. When the game ends the round during the rewind,
 * Client_RewindEndOfGame clears the moon and revives the crew, and the host's Server_FinishRewind
 * rebuilds the ship, syncs items and restarts the day on the checkpoint's seed. RewindEnd then
 * arms a pending wake, and OnLevelReady or a timeout completes it by handing back input, HUD and
 * screen.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LethalZero.Determinism;
using LethalZero.Loop;
using LethalZero.Net;
using LethalZero.Taboo;
using LethalZero.UI;
using Unity.Netcode;
using UnityEngine;

namespace LethalZero.Loop {
    /// <summary>
    /// The rewind itself. The host snapshots a checkpoint when a day starts. If the host dies, everyone's
    /// screen goes black while the ship leaves and the moon unloads. The ship's contents are then restored,
    /// and the ship relands with the same random seed.
    /// </summary>
    static class LoopManager {
        /// <summary>
        /// True from RewindBegin until RewindEnd or a timeout; the Harmony prefixes, Tick and the
        /// ship-leave handler all change behaviour on it.
        /// </summary>
        internal static bool IsRewinding { get; private set; }
        /// <summary>
        /// Set only around the host's own StartGame call in Server_FinishRewind, so
        /// Server_BeforeStartGame reuses the checkpoint's seed and Server_AfterStartGame keeps the
        /// existing checkpoint instead of activating a new one.
        /// </summary>
        internal static bool RestartingLoop { get; private set; }
        /// <summary>
        /// The active checkpoint for today. Set to null on a client whose host speaks another
        /// protocol, so nothing is restored for that client.
        /// </summary>
        internal static CheckpointData Checkpoint { get; private set; }
        /// <summary>
        /// Set to 1 when a checkpoint activates and raised by one on each host rewind; clients copy
        /// it from the host's messages. The first death of a day therefore starts loop 2.
        /// </summary>
        internal static int LoopNumber { get; private set; }
        /// <summary>
        /// Compared with MaxLoopsPerDay in Server_CanRewind. It is reset only when a new checkpoint
        /// activates, so relandings within the same day keep counting up.
        /// </summary>
        internal static int LoopsUsedToday { get; private set; }

        /// <summary>
        /// Captured in Server_BeforeStartGame and promoted in Server_AfterStartGame once the
        /// level's seed is known; stays null when the capture threw.
        /// </summary>
        static CheckpointData pendingCheckpoint;
        /// <summary>
        /// The local player's stats and ship pose at checkpoint time. The default value has Valid
        /// false, and the restore methods then leave the player as revived.
        /// </summary>
        static LocalSnapshot localSnapshot;
        /// <summary>
        /// Tick polls isPlayerDead every frame, so this flag limits a death to one rewind attempt
        /// per round, even when that attempt is refused.
        /// </summary>
        static bool hostDeathHandled;
        /// <summary>
        /// Set when the game's own end of round begins, which no rewind can take over any more. It is
        /// cleared when a round generates.
        /// </summary>
        static bool roundEnding;
        /// <summary>
        /// Set by the first ShipHasLeft of a round. While a rewind runs, a second ShipHasLeft is
        /// skipped and the direct restart returns before calling it again.
        /// </summary>
        static bool shipHasLeft;
        /// <summary>
        /// Set when the ship was snapped straight into its idle animation; through FastRewindActive
        /// it shortens the later pauses of the rewind.
        /// </summary>
        static bool fastRewind;
        /// <summary>
        /// Keeps RewindUnload from broadcasting a second ShipLeave after Server_ForceDeparture has
        /// sent one in this rewind.
        /// </summary>
        static bool departureSent;
        /// <summary>
        /// Real time at RewindBegin. It is the base for the stuck-rewind timeout and for the phase
        /// timings logged on wake.
        /// </summary>
        static float rewindStartedAt;
        /// <summary>
        /// True between a relanding RewindEnd and the level reporting ready. During that time the
        /// screen stays black and input stays locked, unless wakeDeadline passes first.
        /// </summary>
        static bool wakePending;
        static float wakeDeadline;
        /// <summary>
        /// Also bounds how long Server_ForceDeparture waits for the ship to land or leave.
        /// </summary>
        const float WakeTimeoutSeconds = 30f;
        /// <summary>
        /// Camera position at the host's death. HoldDeathView moves the spectate pivot here when
        /// the death left no body.
        /// </summary>
        static Vector3 deathEye;
        /// <summary>
        /// Limits the protocol-mismatch warning to once per session.
        /// </summary>
        static bool warnedProtocol;
        /// <summary>
        /// Written first in every checkpoint message and in the client's Hello. A mismatch makes
        /// the receiver ignore the checkpoint's contents.
        /// </summary>
        const int ProtocolVersion = 2;
        const string Version = "0.2.2";
        /// <summary>
        /// Client ids that sent a Hello. CheckHello looks a client up here fifteen seconds after it
        /// connects.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<ulong> HelloReceived = new System.Collections.Generic.HashSet<ulong>();
        /// <summary>
        /// Hash of the ship animator's idle state. If the animator lacks it, the direct restart is
        /// impossible.
        /// </summary>
        static readonly int ShipIdleState = Animator.StringToHash("ShipIdle");

        // While the screen is black, the moon's scene loads at high background priority and its dungeon
        // may spend up to 100 ms a frame generating.
        const float FastUnloadDelay = 0.30f;
        /// <summary>
        /// Assigned to the dungeon generator's MaxAsyncFrameMilliseconds in OnInteriorGenerating.
        /// </summary>
        const float BlackFrameBudgetMs = 100f;
        /// <summary>
        /// Tracks whether the priority is raised now; savedLoadingPriority holds the value that was
        /// in place before it was raised.
        /// </summary>
        static bool fastLoading;
        static ThreadPriority savedLoadingPriority;

        /// <summary>
        /// Each feature is checked through Off before its member is used and through Missing in
        /// exception filters; its text names what the rewind goes without.
        /// </summary>
        static readonly GameFeature BodilessDeathView = new GameFeature(
            "keeping the host's view on a death that leaves no body (the game's spectator view shows instead)");
        static readonly GameFeature TakeOff = new GameFeature(
            "the normal-pace take-off (rewinds always restart directly)");
        static readonly GameFeature PooledObjects = new GameFeature(
            "clearing pooled objects during a rewind");
        static readonly GameFeature ReviveCount = new GameFeature(
            "waiting for every crewmate to confirm a rewind (a fixed pause is used instead)");
        static readonly GameFeature LookPitch = new GameFeature(
            "restoring whether players were looking up or down");

        /// <summary>
        /// Null until the game's network manager exists.
        /// </summary>
        static PlayerControllerB LocalPlayer =>
            GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// Coroutine host for the rewind; Server_ExpectHello checks it for null before use.
        /// </summary>
        static MonoBehaviour Runner => ZeroRunner.Instance;

        /// <summary>
        /// Returns early when the state is unchanged. Several rewind phases switch it on, and
        /// without this check a second call would overwrite the saved priority with High.
        /// </summary>
        static void SetFastLoading(bool on) {
            if (on == fastLoading) return;
            fastLoading = on;
            if (on) { savedLoadingPriority = Application.backgroundLoadingPriority; Application.backgroundLoadingPriority = ThreadPriority.High; }
            else Application.backgroundLoadingPriority = savedLoadingPriority;
        }

        /// <summary>
        /// Every handler except Hello drops messages unless they came from the server to a non-host
        /// machine.
        /// </summary>
        internal static void Init() {
            ZeroNet.On(ZeroNet.Hello, OnHello);
            ZeroNet.On(ZeroNet.Checkpoint, (sender, r) => { if (FromServer(sender)) Client_OnCheckpoint(r); });
            ZeroNet.On(ZeroNet.RewindBegin, (sender, r) => { if (FromServer(sender)) Client_OnRewindBegin(r.ReadInt32()); });
            // A payload without the flag reads as a normal-pace leave.
            ZeroNet.On(ZeroNet.ShipLeave, (sender, r) => { if (!FromServer(sender)) return; Client_OnShipLeave(r.BaseStream.Position < r.BaseStream.Length && r.ReadBoolean()); });
            ZeroNet.On(ZeroNet.ItemSync, (sender, r) => { if (FromServer(sender)) Client_OnItemSync(r); });
            ZeroNet.On(ZeroNet.RewindEnd, (sender, r) => {
                if (!FromServer(sender)) return;
                int loop = r.ReadInt32();
                // A payload without the flag counts as a relanding, so the client waits for the
                // level instead of waking at once.
                bool relanding = r.BaseStream.Position >= r.BaseStream.Length || r.ReadBoolean();
                Client_OnRewindEnd(loop, relanding);
            });
        }

        /// <summary>Messages travel as server 0 -> all. On the server that would reach the host's own handlers too.</summary>
        static bool FromServer(ulong sender) => sender == NetworkManager.ServerClientId && !ZeroNet.IsServer;

        /// <summary>
        /// Clears the loop state carried between sessions and registers the network messages.
        /// </summary>
        internal static void OnSessionStart(StartOfRound sor) {
            IsRewinding = false;
            RestartingLoop = false;
            Checkpoint = null;
            pendingCheckpoint = null;
            LoopNumber = 0;
            LoopsUsedToday = 0;
            hostDeathHandled = false;
            shipHasLeft = false;
            fastRewind = false;
            wakePending = false;
            SetFastLoading(false);
            localSnapshot = default;
            warnedProtocol = false;
            HelloReceived.Clear();
            LoopIdentity.ClearPins();
            ShipSpeaker.Reset();
            ReturnByDeathOverlay.HideImmediate();
            Witch.OnSessionStart();
            ZeroNet.EnsureRegistered();

            // Only clients announce themselves; the host compares their version and protocol in
            // OnHello.
            if (!sor.IsServer) {
                ZeroNet.SendToServer(ZeroNet.Hello, ZeroNet.Build(w => { w.Write(Version); w.Write(ProtocolVersion); }));
            }
        }

        /// <summary>
        /// Called as a new round generates; it rearms death detection and clears the end-of-day and
        /// ship-left marks for that round.
        /// </summary>
        internal static void OnRoundGenerating() {
            hostDeathHandled = false;
            roundEnding = false;
            shipHasLeft = false;
        }

        /// <summary>Prefix on StartOfRound.EndOfGame when no rewind is under way: the day is over.</summary>
        internal static void OnRoundEnding() => roundEnding = true;

        /// <summary>Prefix on StartOfRound.ShipHasLeft. Returns false when the ship has already left during this rewind.</summary>
        internal static bool OnShipHasLeft() {
            // The call is skipped only during a rewind; outside one, every call passes through and
            // just marks the ship as gone.
            if (shipHasLeft && IsRewinding) return false;
            shipHasLeft = true;
            return true;
        }

        /// <summary>Replaces each of the wrapped coroutine's waits with a shorter one while the host is alone.</summary>
        internal static IEnumerator ShortenPauses(IEnumerator vanilla, float aloneSeconds) {
            // Steps the wrapped coroutine by hand so each yielded value can be swapped. Values
            // that are not WaitForSeconds pass unchanged, and the alone check is made again at
            // each step.
            while (vanilla.MoveNext()) {
                var step = vanilla.Current;
                if (step is WaitForSeconds && Alone) step = new WaitForSeconds(aloneSeconds);
                yield return step;
            }
        }

        /// <summary>Server: StartMatchLever parking the ship in orbit instead of taking off.</summary>
        internal static IEnumerator RewindUnload(IEnumerator vanilla) {
            // Only the first yielded value can change: in a fast rewind a leading WaitForSeconds
            // becomes Settle(FastUnloadDelay), which is a single frame when the host is alone.
            if (!vanilla.MoveNext()) yield break;
            var step = vanilla.Current;
            yield return FastRewindActive && step is WaitForSeconds ? Settle(FastUnloadDelay) : step;
            // ShipLeave goes out after that first step, unless Server_ForceDeparture already sent
            // it.
            if (IsRewinding && !departureSent) Server_SendShipLeave(fast: false);
            while (vanilla.MoveNext()) yield return vanilla.Current;
        }

        /// <summary>
        /// Broadcasts and then runs the handler locally, because FromServer rejects the host's own
        /// messages.
        /// </summary>
        static void Server_SendShipLeave(bool fast) {
            departureSent = true;
            ZeroNet.SendToClients(ZeroNet.ShipLeave, ZeroNet.Build(w => w.Write(fast)));
            Client_OnShipLeave(fast);
        }

        /// <summary>
        /// The host counts as alone when the game reports zero connected players.
        /// </summary>
        static bool Alone {
            get { var sor = StartOfRound.Instance; return sor != null && sor.connectedPlayersAmount == 0; }
        }

        /// <summary>
        /// A pause between two phases of the rewind. Keeps the given wait when someone else is connected;
        /// alone, waits 'alone' seconds (none when omitted).
        /// </summary>
        static object Settle(float seconds, float alone = 0f) {
            // Example: Settle(0.1f) with the host alone returns null, which a coroutine treats as
            // one frame; Settle(0.25f, 0.5f) with the host alone waits 0.5 s.
            if (!Alone) return new WaitForSeconds(seconds);
            return alone > 0f ? new WaitForSeconds(alone) : null;
        }

        internal static bool WakePending => wakePending;

        /// <summary>The moon's interior has started generating behind the black screen: give the generator a larger frame budget.</summary>
        internal static void OnInteriorGenerating() {
            // Acts only while a wake is pending. The first call records, relative to the death,
            // when the interior started, for the wake log.
            if (!wakePending) return;
            if (interiorAt <= 0f) interiorAt = Time.realtimeSinceStartup - rewindStartedAt;
            var rm = RoundManager.Instance;
            RuntimeDungeon dungeon = rm != null ? rm.dungeonGenerator : null;
            if (dungeon != null && dungeon.Generator != null) dungeon.Generator.MaxAsyncFrameMilliseconds = BlackFrameBudgetMs;
        }

        /// <summary>
        /// The fast flag only counts while a rewind is under way.
        /// </summary>
        internal static bool FastRewindActive => IsRewinding && fastRewind;

        internal static void Tick() {
            var sor = StartOfRound.Instance;
            // Without a StartOfRound, for example after leaving the game, any rewind, pending wake
            // or time stop is dropped and the overlay is hidden.
            if (sor == null) {
                if (IsRewinding || wakePending || TimeStop.Active) { IsRewinding = false; wakePending = false; SetFastLoading(false); TimeStop.Cancel(); ReturnByDeathOverlay.HideImmediate(); }
                return;
            }

            // When the moon never reports ready, the wake happens anyway, without wake sounds.
            if (wakePending && Time.realtimeSinceStartup > wakeDeadline) {
                Plugin.Log.LogWarning($"The moon did not report that it had loaded within {WakeTimeoutSeconds:0} s of the lever; giving the screen back anyway.");
                Wake(fromBlack: true, withSounds: false);
            }
            // Host-death detection by polling. It runs only on the host, outside orbit, while not
            // rewinding, and once per round.
            if (ZeroNet.IsServer && !IsRewinding && !hostDeathHandled && !sor.inShipPhase) {
                var lp = LocalPlayer;
                if (lp != null && lp.isPlayerDead) Server_OnHostAboutToDie(lp.causeOfDeath);
            }

            // Clients allow 130 s against the host's 120 s, so the host's timeout, which
            // broadcasts RewindEnd, normally fires first.
            float timeout = ZeroNet.IsServer ? RewindTimeoutSeconds : 130f;
            if (IsRewinding && Time.realtimeSinceStartup - rewindStartedAt > timeout) {
                Plugin.Log.LogError($"Rewind did not finish within {timeout:0} s; releasing the screen. The day may be in an inconsistent state.");
                // The host broadcasts the end and then ends locally; a client only ends its own
                // rewind.
                if (ZeroNet.IsServer) Server_SendRewindEnd(relanding: false);
                Client_OnRewindEnd(LoopNumber, relanding: false);
                Hud.Tip("Lethal:Zero", "The rewind got stuck and was cut short. The BepInEx log says where.", true);
            }
        }

        /// <summary>Host: begin tracking a freshly loaded day.</summary>
        internal static void Server_BeforeStartGame(StartOfRound sor) {
            shipHasLeft = false;
            // On the host's own relaunch, the checkpoint's seed is forced so the moon generates
            // the same way, and no new checkpoint is taken.
            if (RestartingLoop && Checkpoint != null) {
                sor.overrideRandomSeed = true;
                sor.overrideSeedNumber = Checkpoint.Seed;
                return;
            }

            Checkpoint = null;
            // A failed capture leaves pendingCheckpoint null, and Server_AfterStartGame then
            // activates nothing for the day.
            try { pendingCheckpoint = CheckpointData.Capture(sor); }
            catch (Exception ex) { pendingCheckpoint = null; Plugin.Log.LogError($"Could not capture the day's checkpoint; loops are disabled for this day. {ex}"); }
        }

        /// <summary>Host: once the level is ready, activate the pending checkpoint and send it to clients.</summary>
        internal static void Server_AfterStartGame(StartOfRound sor) {
            // A relaunch keeps the current checkpoint, and a day without a capture has none.
            if (RestartingLoop || pendingCheckpoint == null) return;

            var cp = pendingCheckpoint;
            pendingCheckpoint = null;
            // The seed is read after StartGame has chosen it; every relaunch feeds it back through
            // overrideSeedNumber.
            cp.Seed = sor.randomMapSeed;
            Checkpoint = cp;
            LoopNumber = 1;
            LoopsUsedToday = 0;
            hostDeathHandled = false;

            Witch.Server_OnNewCheckpoint();

            // Pin the captured item instances before the checkpoint is sent: the clients receive the pins with it.
            ShipRestorer.PinCapturedItems(cp);

            // The host snapshots its own player here, just as clients do when the message arrives.
            CaptureLocalSnapshot();
            // Layout: protocol, checkpoint body, pin count, then one object id and index pair per
            // pin. Client_OnCheckpoint reads the fields in this order.
            byte[] msg = ZeroNet.Build(w => {
                w.Write(ProtocolVersion);
                cp.Write(w);
                // The instance pins: network object id and the index of its captured item.
                w.Write(cp.CapturedObjects.Count);
                for (int i = 0; i < cp.CapturedObjects.Count; i++) {
                    var grab = cp.CapturedObjects[i];
                    // Where the captured item or its network object is gone, ulong.MaxValue is
                    // written, so the pair count still equals CapturedObjects.Count.
                    w.Write(grab != null && grab.NetworkObject != null ? grab.NetworkObject.NetworkObjectId : ulong.MaxValue);
                    // The index is the object's position in CapturedObjects; clients use it as an
                    // index into cp.Items.
                    w.Write(i);
                }
            });
            ZeroNet.SendToClients(ZeroNet.Checkpoint, msg);
            Plugin.Log.LogInfo($"Checkpoint set: {sor.currentLevel.PlanetName}, seed {cp.Seed}, {cp.Items.Count} ship items, {cp.Credits} credits.");
        }

        /// <summary>Client: a host's checkpoint for today.</summary>
        static void Client_OnCheckpoint(BinaryReader r) {
            int hostProtocol = r.ReadInt32();
            // A different protocol means a checkpoint this machine cannot read.
            if (hostProtocol != ProtocolVersion) {
                Checkpoint = null;
                if (!warnedProtocol) {
                    warnedProtocol = true;
                    Plugin.Log.LogWarning($"The host runs a Lethal:Zero version this one can't read (protocol {hostProtocol}, this machine {ProtocolVersion}); ignoring its checkpoints.");
                    Hud.Tip("Lethal:Zero", "The host runs a different Lethal:Zero version. You will follow their loops, but your ship won't be restored.", true);
                }
                return;
            }
            var cp = CheckpointData.Read(r);
            // Same pin table as the host's.
            LoopIdentity.ClearPins();
            int pinned = r.ReadInt32();
            for (int i = 0; i < pinned; i++) {
                ulong id = r.ReadUInt64();
                int index = r.ReadInt32();
                // A pin is skipped when its index lies outside cp.Items or its id is not among
                // this client's spawned objects.
                if (index >= 0 && index < cp.Items.Count && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) && no != null)
                    LoopIdentity.Pin(no.GetComponent<GrabbableObject>(), cp.Items[index].Key);
            }
            Checkpoint = cp;
            LoopNumber = 1;
            LoopsUsedToday = 0;
            // The snapshot is taken when the checkpoint arrives, not when the host captured it.
            CaptureLocalSnapshot();
        }

        /// <summary>Host: the local crewmate just died for real.</summary>
        internal static void Server_OnHostAboutToDie(CauseOfDeath cause) {
            if (IsRewinding || hostDeathHandled) return;
            // Marked before the checks so that a refused rewind is not retried on every Tick.
            hostDeathHandled = true;

            if (!Server_CanRewind(out string reason)) {
                Plugin.Log.LogInfo("Host died; no Return by Death (" + reason + ").");
                return;
            }

            // Counters are raised before the broadcast, so RewindBegin already carries the new
            // loop number.
            LoopsUsedToday++;
            LoopNumber++;
            var lp = LocalPlayer;
            // Without a gameplay camera, the eye is placed 1.5 units above the player's position.
            if (lp != null) deathEye = lp.gameplayCamera != null ? lp.gameplayCamera.transform.position : lp.transform.position + Vector3.up * 1.5f;
            string recap = null;
            // The recap is only logged, so a failure here does not stop the rewind.
            try { recap = DeathRecap.Describe(lp, cause); }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not describe the host's death: " + ex.Message); }
            Plugin.Log.LogInfo($"Return by Death: loop {LoopNumber} begins. {recap}");

            ZeroNet.SendToClients(ZeroNet.RewindBegin, ZeroNet.Build(w => w.Write(LoopNumber)));
            // The host runs its own handler because its broadcast does not reach it.
            Client_OnRewindBegin(LoopNumber);
            Runner.StartCoroutine(Server_ForceDeparture());
        }

        /// <summary>
        /// Phase times in seconds after the death, for the wake log; 0 means that phase was not
        /// reached.
        /// </summary>
        static float blackAt, unloadedAt, interiorAt, leverAt;
        const float RewindTimeoutSeconds = 120f;

        /// <summary>
        /// Harmony prefix on the spectate camera: while the host is rewinding after a death that left no body,
        /// keep the game-over animation running and hold the spectate view at the point of death.
        /// Returns whether the view was held.
        /// </summary>
        internal static bool HoldDeathView(PlayerControllerB player) {
            // Applies only to the host's own player during a rewind; otherwise the game's spectate
            // logic runs.
            if (!IsRewinding || !ZeroNet.IsServer || player == null || player != LocalPlayer) return false;
            player.isInGameOverAnimation = Mathf.Max(player.isInGameOverAnimation, 1f);
            // With a body or an override pivot, the game's own view is kept, but the game-over
            // animation still stays held.
            if (player.deadBody != null || player.overrideGameOverSpectatePivot != null) return false;
            if (BodilessDeathView.Off || player.spectateCameraPivot == null) return false;
            // The pivot is moved to the eye at death. It is restored only when the raycast member
            // is missing, so the game's spectate view can take over.
            Vector3 realPos = player.spectateCameraPivot.position;
            player.spectateCameraPivot.position = deathEye;
            try {
                RaycastSpectateCamera(player);
                return true;
            } catch (Exception ex) when (BodilessDeathView.Missing(ex)) {
                player.spectateCameraPivot.position = realPos;
                return false;
            }
        }

        /// <summary>
        /// Reports the first failing condition in order. A MaxLoopsPerDay of 0 means no limit.
        /// Example: with a limit of 3 and LoopsUsedToday at 3, the reason is "loop limit of 3
        /// reached".
        /// </summary>
        static bool Server_CanRewind(out string reason) {
            var sor = StartOfRound.Instance;
            reason = null;
            if (!ZeroConfig.Enabled.Value) reason = "disabled in config";
            else if (sor == null || !sor.IsServer) reason = "not host";
            else if (sor.inShipPhase) reason = "in orbit";
            else if (roundEnding) reason = "the day is already over";
            else if (Checkpoint == null) reason = "no checkpoint for this day";
            else if (Checkpoint.LevelId != sor.currentLevelID) reason = "checkpoint belongs to another moon";
            else if (sor.isChallengeFile && !ZeroConfig.LoopOnChallengeMoon.Value) reason = "challenge moon";
            else if (!sor.currentLevel.planetHasTime && !ZeroConfig.LoopAtCompany.Value) reason = "at the Company";
            else if (ZeroConfig.MaxLoopsPerDay.Value > 0 && LoopsUsedToday >= ZeroConfig.MaxLoopsPerDay.Value) reason = $"loop limit of {ZeroConfig.MaxLoopsPerDay.Value} reached";
            return reason == null;
        }

        /// <summary>
        /// Host: once the host's screen is black, make sure the ship leaves. Waits until the ship has landed,
        /// is leaving or is in orbit (or the wake timeout passes) first.
        /// </summary>
        static IEnumerator Server_ForceDeparture() {
            var sor = StartOfRound.Instance;
            // Real-time wait, so it is unaffected by time scale, until the host's overlay is
            // black.
            yield return new WaitForSecondsRealtime(ReturnByDeathOverlay.SecondsToBlack);
            float timeout = Time.realtimeSinceStartup + WakeTimeoutSeconds;
            // Waits up to WakeTimeoutSeconds for the ship to land or leave, or for orbit.
            while (sor != null && !sor.shipHasLanded && !sor.shipIsLeaving && !sor.inShipPhase && Time.realtimeSinceStartup < timeout)
                yield return null;
            // Once the ship is in orbit, there is no departure left to force.
            if (sor == null || sor.inShipPhase) yield break;
            bool fast = ZeroConfig.FastRewind.Value;
            // A normal-pace rewind sends only if the ship is not already leaving; a fast rewind
            // always sends, so every machine snaps the ship to idle.
            if (fast || !sor.shipIsLeaving) Server_SendShipLeave(fast);
        }

        /// <summary>Everyone: a rewind has begun; stop the day's effects and start the black screen.</summary>
        static void Client_OnRewindBegin(int loop) {
            IsRewinding = true;
            fastRewind = false;
            departureSent = false;
            wakePending = false;
            LoopNumber = loop;
            rewindStartedAt = Time.realtimeSinceStartup;
            // Clears the phase timings of the previous rewind.
            interiorAt = leverAt = unloadedAt = blackAt = 0f;
            TimeStop.Cancel();
            ReturnByDeathAudio.StopAll();
            WitchHand.Hide();
            WitchFog.Hide();
            RngTrace.EndRound();

            ReturnByDeathOverlay.Get().BeginRewind(ZeroNet.IsServer);
        }

        static void Client_OnShipLeave(bool fast) {
            var sor = StartOfRound.Instance;
            if (sor == null) return;

            // Only during a rewind is the overlay forced to black and scene loading sped up.
            if (IsRewinding) {
                if (blackAt <= 0f) blackAt = Time.realtimeSinceStartup - rewindStartedAt;
                ReturnByDeathOverlay.Get().SnapToBlack();
                SetFastLoading(true);
            }
            var animator = sor.shipAnimator;
            bool haveIdleState = animator != null && animator.HasState(0, ShipIdleState);
            // The direct restart needs the idle state; it is used when a fast rewind is asked for
            // or when the take-off member is off.
            bool direct = haveIdleState && (fast || TakeOff.Off);
            if (fast && !haveIdleState) Plugin.Log.LogWarning("The ship animator has no 'ShipIdle' state; this rewind uses the normal take-off instead of the direct restart.");
            // With neither the idle state nor a usable take-off, a ship that is not already
            // leaving cannot be moved at all.
            if (!haveIdleState && TakeOff.Off && !sor.shipIsLeaving) {
                Plugin.Log.LogError("This game version has neither the ship's take-off method nor its 'ShipIdle' state; the rewind cannot leave the moon.");
                return;
            }

            // When the ship is already leaving, the lever, flags and take-off are left as the
            // departure set them.
            if (!sor.shipIsLeaving) {
                var lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
                if (lever != null) {
                    // Puts the lever back in its pushed-back, non-interactive look so it cannot be
                    // pulled during the rewind.
                    lever.triggerScript.animationString = "SA_PushLeverBack";
                    lever.leverHasBeenPulled = false;
                    lever.triggerScript.interactable = false;
                    lever.leverAnimatorObject.SetBool("pullLever", false);
                }
                sor.shipLeftAutomatically = true;
                if (HUDManager.Instance != null) HUDManager.Instance.shipLeavingEarlyIcon.enabled = false;

                // If the take-off call fails, the rewind falls back to the direct restart when the
                // idle state exists.
                if (!direct && !TryTakeOff(sor)) {
                    if (!haveIdleState) {
                        Plugin.Log.LogError("This game version has neither the ship's take-off method nor its 'ShipIdle' state; the rewind cannot leave the moon.");
                        return;
                    }
                    direct = true;
                }
                // Sets the flags the take-off would have set, because no take-off runs.
                if (direct) {
                    sor.shipHasLanded = false;
                    sor.shipIsLeaving = true;
                    sor.timeWhenShipStartedLeaving = Time.realtimeSinceStartup;
                }
            }

            // The normal take-off carries on from here through the game's own coroutine.
            if (!direct) return;

            fastRewind = true;
            animator.ResetTrigger("ShipLeave");
            animator.ResetTrigger("shipShake");
            // Snaps the animator to the idle state at time 0, which skips the take-off animation.
            animator.Play(ShipIdleState, 0, 0f);
            // ShipHasLeft already ran this round, so snapping the animator is all that is needed.
            if (shipHasLeft) return;

            var rm = RoundManager.Instance;
            if (rm != null) {
                rm.isSpawningEnemies = false;
                // Only the server unloads scene objects early; clients just stop spawning.
                if (sor.IsServer) rm.UnloadSceneObjectsEarly();
            }
            var lp = LocalPlayer;
            // A living local player in the ship is forced aboard; one outside is killed without a
            // body, with Abandoned as the cause.
            if (lp != null && !lp.isPlayerDead) {
                if (lp.isInElevator) sor.ForcePlayerIntoShip();
                else lp.KillPlayer(Vector3.zero, spawnBody: false, CauseOfDeath.Abandoned, 0);
            }
            Plugin.Log.LogInfo("Rewind: ship placed back in orbit without a take-off; unloading the moon.");
            sor.ShipHasLeft();
        }

        /// <summary>
        /// Everyone, once the game has ended the round during a rewind: clear the moon's leftovers, revive the
        /// crew in the ship and restore the local player. The host then waits for every client to confirm
        /// and rebuilds the ship; clients report their revive.
        /// </summary>
        internal static IEnumerator Client_RewindEndOfGame(StartOfRound sor) {
            // Read once at the start, because Server_FinishRewind and later steps may see the flag
            // changed.
            bool fast = FastRewindActive;
            unloadedAt = Time.realtimeSinceStartup - rewindStartedAt;
            ReturnByDeathOverlay.Get().SnapToBlack();
            SetFastLoading(true);
            ShipSpeaker.Silence(sor);
            sor.shipDoorsEnabled = false;

            TimeOfDay tod = TimeOfDay.Instance;
            // The weather's effect is looked up by the enum value as an index, and its permanent
            // object is hidden before all weather is disabled.
            if (sor.currentLevel.currentWeather != LevelWeatherType.None) {
                WeatherEffect effect = tod.effects[(int)sor.currentLevel.currentWeather];
                if (effect != null && effect.effectPermanentObject != null) effect.effectPermanentObject.SetActive(false);
            }
            tod.currentWeatherVariable = 0f;
            tod.currentWeatherVariable2 = 0f;
            tod.DisableAllWeather(true);
            tod.currentLevelWeather = LevelWeatherType.None;
            tod.movingGlobalTimeForward = false;
            tod.currentDayTimeStarted = false;
            tod.currentDayTime = 0f;
            tod.dayMode = DayMode.Dawn;

            HUDManager.Instance.shipLeavingEarlyIcon.enabled = false;
            HUDManager.Instance.HideHUD(true);
            HUDManager.Instance.quotaAnimator.SetBool("visible", false);
            // In a fast rewind, yielding null waits a single frame.
            yield return fast ? null : new WaitForSeconds(0.5f);

            sor.SwitchMapMonitorPurpose(true);
            RoundManager.Instance.DespawnPropsAtEndOfRound(sor.isChallengeFile);
            RoundManager.Instance.bakedNavMesh = false;
            RoundManager.Instance.underwaterBounds = null;
            try { UnityEngine.Object.FindObjectOfType<MoldSpreadManager>()?.RemoveAllMold(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Mold cleanup failed: " + ex.Message); }
            RoundManager.Instance.scrapDroppedInShip.Clear();
            // A failure of the pooled-object reset is logged but does not stop the rewind; a
            // missing member is ignored silently.
            if (!PooledObjects.Off) {
                try { ResetPooledObjects(sor); }
                catch (Exception ex) when (PooledObjects.Missing(ex)) { }
                catch (Exception ex) { Plugin.Log.LogWarning("Pooled object reset failed: " + ex.Message); }
            }
            yield return fast ? Settle(0.1f) : new WaitForSeconds(0.25f);

            // Living players drop what they hold before the revive, so no item is carried into the
            // restored ship.
            foreach (var player in sor.allPlayerScripts) {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                try { player.DropAllHeldItems(false, false, false, false, default, default, default, default, default); }
                catch (Exception ex) { Plugin.Log.LogWarning("Could not empty " + player.playerUsername + "'s hands: " + ex.Message); }
            }
            sor.ReviveDeadPlayers();
            RoundManager.Instance.ResetEnemyVariables();
            var lp = LocalPlayer;
            if (lp != null) {
                // The player is flagged as inside the ship before being teleported there.
                lp.isInElevator = true;
                lp.isInHangarShipRoom = true;
                lp.isInsideFactory = false;
                PlaceLocalPlayer(sor, lp);
                ApplyLocalSnapshot(lp);
                // Input stays locked until Wake.
                lp.disableMoveInput = true;
                lp.disableLookInput = true;
                lp.disableInteract = true;
            }
            if (Checkpoint != null) {
                // Current unlockables are remembered before the checkpoint's values are applied.
                // Clients apply the unlockable flags themselves, while the host restores the
                // objects in Server_FinishRewind.
                ShipRestorer.RememberCurrentUnlockables(sor);
                if (!sor.IsServer) ShipRestorer.Client_ApplyUnlockableFlags(sor, Checkpoint);
                Checkpoint.ApplyValues(sor);
            }
            sor.shipIsLeaving = false;
            yield return fast ? Settle(0.1f) : new WaitForSeconds(FastUnloadDelay);

            // A client confirms through the game's revive RPC and stops here; only the host goes
            // on to rebuild the ship.
            if (!sor.IsServer) {
                sor.PlayerHasRevivedServerRpc();
                yield break;
            }
            // The host counts itself, then waits up to 20 s for the counter to reach
            // connectedPlayers, and resets it to 0 afterwards. Example: with 3 connected, the host
            // adds 1 and waits for two client RPCs.
            if (TryCountOwnRevive(sor)) {
                float deadline = Time.realtimeSinceStartup + 20f;
                while (PlayersRevived(sor) < GameNetworkManager.Instance.connectedPlayers && Time.realtimeSinceStartup < deadline)
                    yield return null;
                if (PlayersRevived(sor) < GameNetworkManager.Instance.connectedPlayers)
                    Plugin.Log.LogWarning("Not every client confirmed the rewind; continuing anyway.");
                PlayersRevived(sor) = 0;
            } else {
                // Without the counter, a fixed 1.5 s pause stands in for the confirmations.
                yield return new WaitForSeconds(1.5f);
            }
            yield return Server_FinishRewind(sor);
        }

        /// <summary>Rebuild the ship and restart the day. Server side.</summary>
        static IEnumerator Server_FinishRewind(StartOfRound sor) {
            var cp = Checkpoint;
            bool fast = FastRewindActive;
            // Without a checkpoint, the crew is released and the rewind ends with no relanding.
            if (cp == null) {
                Plugin.Log.LogError("Lost the checkpoint mid-rewind; ending the loop without re-landing.");
                sor.AllPlayersHaveRevivedClientRpc();
                Server_SendRewindEnd(relanding: false);
                Client_OnRewindEnd(LoopNumber, relanding: false);
                yield break;
            }

            // Unlockables and the vehicle are restored before the items are respawned.
            ShipRestorer.Server_RestoreUnlockables(sor, cp);
            NetworkObject vehicle = ShipRestorer.Server_RestoreVehicle(sor, cp);

            var spawned = ShipRestorer.Server_RespawnItems(sor, cp);
            // Two frames pass between spawning the items and building the sync message.
            yield return null;
            yield return null;

            // The same bytes are sent to clients and applied on the host.
            byte[] itemSync = ShipRestorer.BuildItemSync(spawned, vehicle);
            ZeroNet.SendToClients(ZeroNet.ItemSync, itemSync);
            yield return ShipRestorer.ApplyItemSync(itemSync, cp, isServer: true);
            ShipRestorer.Server_RestoreRadarTarget(sor, cp);

            yield return fast ? Settle(0.15f) : new WaitForSeconds(0.4f);

            // Ends the game's revive phase, then waits up to 10 s for orbit before pulling the
            // lever.
            sor.AllPlayersHaveRevivedClientRpc();
            float inShipDeadline = Time.realtimeSinceStartup + 10f;
            while (!sor.inShipPhase && Time.realtimeSinceStartup < inShipDeadline) yield return null;
            yield return fast ? Settle(0.25f) : new WaitForSeconds(0.6f);

            var lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            bool relanding = false;
            // RestartingLoop is true only during StartGame, so the BeforeStartGame hook reuses the
            // seed. The finally block clears it even when StartGame throws.
            RestartingLoop = true;
            try {
                lever?.PlayLeverPullEffectsServerRpc(true);
                sor.StartGame();
                // Reached only if StartGame returns without throwing; otherwise the rewind ends
                // without a relanding and the lever is left to the players.
                relanding = true;
                Plugin.Log.LogInfo($"Loop {LoopNumber}: re-landing on {sor.currentLevel.PlanetName} with seed {cp.Seed} " +
                                   $"({Time.realtimeSinceStartup - rewindStartedAt:0.0} s after the death).");
            } catch (Exception ex) {
                Plugin.Log.LogError("Could not restart the day automatically; pull the lever to continue. " + ex);
            } finally { RestartingLoop = false; }

            Server_SendRewindEnd(relanding);
            Client_OnRewindEnd(LoopNumber, relanding);
        }

        static void Server_SendRewindEnd(bool relanding) {
            ZeroNet.SendToClients(ZeroNet.RewindEnd, ZeroNet.Build(w => { w.Write(LoopNumber); w.Write(relanding); }));
        }

        static void Client_OnItemSync(System.IO.BinaryReader r) {
            // Takes the rest of the message as one blob. Without a checkpoint, for example after a
            // protocol mismatch, nothing is applied.
            byte[] sync = r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position));
            if (Checkpoint == null) return;
            Runner.StartCoroutine(ShipRestorer.ApplyItemSync(sync, Checkpoint, isServer: false));
        }

        static void Client_OnRewindEnd(int loop, bool relanding) {
            bool wasRewinding = IsRewinding;
            IsRewinding = false;
            LoopNumber = loop;
            fastRewind = false;
            var lp = LocalPlayer;

            if (lp != null) {
                // Ends the game-over animation that HoldDeathView kept running.
                lp.isInGameOverAnimation = 0f;
            }
            if (wasRewinding) ShipSpeaker.Resume(StartOfRound.Instance);

            // After a rewind, a relanding arms the pending wake; a relanding while one is already
            // pending is ignored. Without a relanding, the wake happens now, from black if a
            // rewind was under way.
            if (relanding) {
                if (wakePending) return;
                if (wasRewinding) {
                    wakePending = true;
                    // The timeout measures from RewindEnd, not from the death.
                    wakeDeadline = Time.realtimeSinceStartup + WakeTimeoutSeconds;
                    leverAt = Time.realtimeSinceStartup - rewindStartedAt;
                    return;
                }
            }
            Wake(fromBlack: wasRewinding || wakePending, withSounds: false);
        }

        /// <summary>The moon's fresh level has loaded: give the screen back if a wake is pending.</summary>
        internal static void OnLevelReady() {
            if (!wakePending) return;
            Plugin.Log.LogInfo($"Rewind: awake {Time.realtimeSinceStartup - rewindStartedAt:0.0} s after the death " +
                               $"(black at {blackAt:0.0}, moon unloaded at {unloadedAt:0.0}, lever at {leverAt:0.0}, interior started at {interiorAt:0.0}).");
            // Wake sounds play only on the host.
            Wake(fromBlack: true, withSounds: ZeroNet.IsServer);
        }

        /// <summary>
        /// Gives control and the HUD back to the local player. After a black screen, also settles the loading
        /// screen's animator and ends the overlay.
        /// </summary>
        static void Wake(bool fromBlack, bool withSounds) {
            wakePending = false;
            SetFastLoading(false);

            var lp = LocalPlayer;
            if (lp != null) {
                lp.disableMoveInput = false;
                lp.disableLookInput = false;
                lp.disableInteract = false;
            }

            HUDManager hud = HUDManager.Instance;
            if (hud != null) hud.HideHUD(false);

            // Without a black screen, there is no overlay to end and the loading screen is left
            // alone.
            if (!fromBlack) return;

            try {
                var animator = hud != null ? hud.LoadingScreen : null;
                if (animator != null && animator.isActiveAndEnabled) {
                    // Three forced steps of 1 s each push the loading screen's animator forward,
                    // so it does not linger after the overlay ends.
                    for (int i = 0; i < 3; i++) animator.Update(1f);
                }
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Could not settle the loading screen: " + ex.Message); }

            ReturnByDeathOverlay.Get().EndRewind(withSounds);
        }

        /// <summary>
        /// Runs when a checkpoint activates on the host and when a checkpoint is received on a
        /// client.
        /// </summary>
        static void CaptureLocalSnapshot() {
            var lp = LocalPlayer;
            if (lp == null) return;

            localSnapshot = new LocalSnapshot {
                Valid = true,
                Health = lp.health,
                Sprint = lp.sprintMeter,
                Insanity = lp.insanityLevel,
                Critical = lp.criticallyInjured,
                Bleeding = lp.bleedingHeavily,
                Drunkness = lp.drunkness,
                DrunknessInertia = lp.drunknessInertia,
                DrunknessSpeed = lp.drunknessSpeed
            };

            var sor = StartOfRound.Instance;
            ShipSpeaker.Capture(sor);

            var elevator = sor != null ? sor.elevatorTransform : null;
            // A pose is kept only for a living player in the ship room; otherwise PlaceLocalPlayer
            // uses the spawn position.
            if (elevator != null && lp.isInHangarShipRoom && !lp.isPlayerDead) {
                localSnapshot.HasPose = true;
                // Stored in the elevator's local space and as a yaw relative to it. Example:
                // elevator at 90° and player at 30° gives a ShipYaw of -60°.
                localSnapshot.ShipPosition = elevator.InverseTransformPoint(lp.transform.position);
                localSnapshot.ShipYaw = Mathf.DeltaAngle(elevator.eulerAngles.y, lp.transform.eulerAngles.y);
                localSnapshot.Pitch = TryGetPitch(lp, out float pitch) ? pitch : 0f;
                localSnapshot.Crouching = lp.isCrouching;
            }
        }

        static void PlaceLocalPlayer(StartOfRound sor, PlayerControllerB lp) {
            var elevator = sor.elevatorTransform;
            // Without a valid snapshot with a pose, or without an elevator, the player goes to the
            // ordinary spawn position.
            if (!localSnapshot.Valid || !localSnapshot.HasPose || elevator == null) {
                lp.TeleportPlayer(ShipRestorer.SpawnPositionFor(sor, lp));
                return;
            }

            try {
                lp.TeleportPlayer(elevator.TransformPoint(localSnapshot.ShipPosition));
                // Rebuilds the world yaw: 90 + (-60) gives 30° again.
                lp.transform.rotation = Quaternion.Euler(0f, elevator.eulerAngles.y + localSnapshot.ShipYaw, 0f);
                // The pitch is set on the player's field and also on the camera's local angles, so
                // the view matches at once.
                if (TrySetPitch(lp, localSnapshot.Pitch)) {
                    var cam = lp.gameplayCamera.transform;
                    cam.localEulerAngles = new Vector3(localSnapshot.Pitch, cam.localEulerAngles.y, cam.localEulerAngles.z);
                }
                // Crouch is called only when the state differs.
                if (lp.isCrouching != localSnapshot.Crouching) lp.Crouch(localSnapshot.Crouching);
            }
            catch (Exception ex) {
                Plugin.Log.LogWarning("Could not restore the local player's position: " + ex.Message);
                // Any failure while restoring the pose falls back to the ordinary spawn position.
                lp.TeleportPlayer(ShipRestorer.SpawnPositionFor(sor, lp));
            }
        }

        static void ApplyLocalSnapshot(PlayerControllerB lp) {
            if (!localSnapshot.Valid) return;
            // Health is clamped to 1..100, so a snapshot at 0 revives at 1.
            lp.health = Mathf.Clamp(localSnapshot.Health, 1, 100);
            lp.sprintMeter = localSnapshot.Sprint;
            lp.insanityLevel = localSnapshot.Insanity;
            lp.drunkness = localSnapshot.Drunkness;
            lp.drunknessInertia = localSnapshot.DrunknessInertia;
            lp.drunknessSpeed = localSnapshot.DrunknessSpeed;
            lp.criticallyInjured = localSnapshot.Critical;
            lp.bleedingHeavily = localSnapshot.Bleeding;
            // The limp animation follows the restored critical flag.
            if (lp.playerBodyAnimator != null) lp.playerBodyAnimator.SetBool("Limp", localSnapshot.Critical);
            HUDManager.Instance.UpdateHealthUI(lp.health, false);
        }

        static void OnHello(ulong sender, BinaryReader r) {
            if (!ZeroNet.IsServer) return;
            // Cleaned because it ends up in player-visible tips.
            string clientVersion = CleanVersion(r.ReadString());
            // v1 clients send nothing after the version.
            int protocol = r.BaseStream.Position < r.BaseStream.Length ? r.ReadInt32() : 1;
            // Recorded even on a mismatch, so CheckHello does not also report a missing handshake.
            HelloReceived.Add(sender);
            // A protocol mismatch breaks checkpoints; a version-only mismatch is just a warning.
            if (protocol != ProtocolVersion) {
                Plugin.Log.LogWarning($"Client {sender} runs Lethal:Zero {clientVersion} (protocol {protocol}); the host runs {Version} (protocol {ProtocolVersion}).");
                Hud.Tip("Lethal:Zero", $"A crewmate runs version {clientVersion} (you: {Version}), which can't read your checkpoints. They will rewind with you, but their ship won't be restored.", true);
            } else if (clientVersion != Version) {
                Plugin.Log.LogWarning($"Client {sender} runs Lethal:Zero {clientVersion}, host runs {Version}.");
                Hud.Tip("Lethal:Zero", $"A crewmate runs version {clientVersion} (you: {Version}). Loops may desync.", true);
            }
        }

        /// <summary>Clamped and stripped: this string goes into player-visible chat-tip text.</summary>
        static string CleanVersion(string raw) {
            // Keeps letters, digits, '.', '-' and '+' up to 24 characters and drops the rest; an
            // empty result becomes "?". Example: "1.0 beta!" becomes "1.0beta".
            var b = new System.Text.StringBuilder();
            string s = raw ?? "";
            for (int i = 0; i < s.Length; i++) {
                var c = s[i];
                if (b.Length >= 24) break;
                if (char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '+') b.Append(c);
            }
            return b.Length > 0 ? b.ToString() : "?";
        }

        /// <summary>
        /// Host: call once a client has connected. A client still connected without having sent the Hello
        /// after fifteen seconds does not run Lethal:Zero, and the host is told so.
        /// </summary>
        internal static void Server_ExpectHello(ulong clientId) {
            // The host is never asked to say Hello to itself.
            if (clientId == NetworkManager.ServerClientId || Runner == null) return;
            Runner.StartCoroutine(CheckHello(clientId));
        }

        static IEnumerator CheckHello(ulong clientId) {
            yield return new WaitForSeconds(15f);
            var nm = NetworkManager.Singleton;
            // Nothing is reported once the session has ended, the machine is no longer the server,
            // or a Hello arrived.
            if (nm == null || !nm.IsServer || HelloReceived.Contains(clientId)) yield break;
            // A client that left within the fifteen seconds is not reported.
            if (!System.Linq.Enumerable.Contains(nm.ConnectedClientsIds, clientId)) yield break;
            Plugin.Log.LogWarning($"Client {clientId} never answered the Lethal:Zero handshake.");
            Hud.Tip("Lethal:Zero", "A crewmate joined without Lethal:Zero. Loops will desync for them.", true);
        }

        // Game members that may be missing on other game versions; each is reached through its own method so a
        // missing one fails only where it is called.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RaycastSpectateCamera(PlayerControllerB player) => player.RaycastSpectateCameraAroundPivot();
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ShipLeave(StartOfRound sor) => sor.ShipLeave();
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ResetPooledObjects(StartOfRound sor) => sor.ResetPooledObjects(false);
        /// <summary>
        /// Returns a reference so callers can read, increment and reset the game's counter in
        /// place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static ref int PlayersRevived(StartOfRound sor) => ref sor.playersRevived;
        /// <summary>
        /// Returns a reference so the pitch can be both read and written.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static ref float CameraUp(PlayerControllerB player) => ref player.cameraUp;

        /// <summary>Returns whether the take-off coroutine is running (otherwise the caller forces the flags).</summary>
        static bool TryTakeOff(StartOfRound sor) {
            if (TakeOff.Off) return false;
            // Only a missing-member exception is swallowed; any other exception reaches
            // Client_OnShipLeave.
            try { ShipLeave(sor); return true; } catch (Exception ex) when (TakeOff.Missing(ex)) { return false; }
        }

        /// <summary>Returns whether this client confirmed itself (otherwise the revive wait is a timed pause).</summary>
        static bool TryCountOwnRevive(StartOfRound sor) {
            if (ReviveCount.Off) return false;
            // Adds the host's own revive to the game's counter.
            try { PlayersRevived(sor)++; return true; } catch (Exception ex) when (ReviveCount.Missing(ex)) { return false; }
        }

        static bool TryGetPitch(PlayerControllerB player, out float pitch) {
            pitch = 0f;
            if (LookPitch.Off) return false;
            // Reports false, with pitch 0, when the field is off or missing.
            try { pitch = CameraUp(player); return true; } catch (Exception ex) when (LookPitch.Missing(ex)) { return false; }
        }

        static bool TrySetPitch(PlayerControllerB player, float pitch) {
            if (LookPitch.Off) return false;
            // Reports whether the field was written; PlaceLocalPlayer sets the camera angles only
            // when it was.
            try { CameraUp(player) = pitch; return true; } catch (Exception ex) when (LookPitch.Missing(ex)) { return false; }
        }

        /// <summary>
        /// Valid is false until CaptureLocalSnapshot runs, and the pose fields are meaningful only
        /// when HasPose is true.
        /// </summary>
        struct LocalSnapshot {
            internal bool Valid;
            internal int Health;
            internal float Sprint;
            internal float Insanity;
            internal bool Critical;
            internal bool Bleeding;
            internal float Drunkness;
            internal float DrunknessInertia;
            internal float DrunknessSpeed;
            internal bool HasPose;
            internal Vector3 ShipPosition;
            /// <summary>
            /// Degrees relative to the elevator's yaw, within -180..180.
            /// </summary>
            internal float ShipYaw;
            /// <summary>
            /// The camera's up/down angle, or 0 when it could not be read.
            /// </summary>
            internal float Pitch;
            internal bool Crouching;
        }
    }
}
