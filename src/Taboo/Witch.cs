/*
 * Punishes a broken taboo on the host and replays the same punishment on clients. Server_Offend
 * counts a strike, builds a Hand with duration, victim and damage, sends it through ZeroNet and
 * runs it locally, while clients get it through the Init handler. Routine may freeze time, and it
 * shows and animates the hand and fog in step with the witch-hand audio for the host and the
 * victim. Damage is applied on the victim's own machine. Strikes and the busyUntil cooldown are
 * host-side state, and OnSessionStart resets them.
 */
using System;
using System.Collections;
using System.IO;
using LethalZero.UI;
using UnityEngine;

namespace LethalZero.Taboo
{
    internal static class Witch
    {
        private const float ChatRange = 24.4f;
        private const float Cooldown = 3f;
        private const float SecondThumpAfter = 0.24f;
        /// <summary>
        /// Real time before which new offences are ignored; starting at -100 means the first
        /// offence is never blocked.
        /// </summary>
        private static float busyUntil = -100f;
        private static readonly System.Random Whim = new System.Random();

        internal static int Strikes { get; private set; }
        /// <summary>
        /// True only while Squeeze's DamagePlayer call runs, so code reached from that call can see
        /// that the damage comes from the hand.
        /// </summary>
        internal static bool HandIsClosing { get; private set; }
        private static GameNetcodeStuff.PlayerControllerB LocalPlayer =>
            GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;

        private sealed class Hand
        {
            internal int Strike;
            internal bool TimeStop;
            internal float Seconds;
            internal ulong Victim;
            internal int Damage;
            internal bool Lethal;
            internal bool CanKill;

            /// <summary>
            /// Write and Read must keep the same field order and types, since the bytes carry no
            /// field names.
            /// </summary>
            internal void Write(BinaryWriter w)
            {
                w.Write(Strike); w.Write(TimeStop); w.Write(Seconds);
                w.Write(Victim); w.Write(Damage); w.Write(Lethal); w.Write(CanKill);
            }
            internal static Hand Read(BinaryReader r) => new Hand
            {
                Strike = r.ReadInt32(), TimeStop = r.ReadBoolean(), Seconds = r.ReadSingle(),
                Victim = r.ReadUInt64(), Damage = r.ReadInt32(),
                Lethal = r.ReadBoolean(), CanKill = r.ReadBoolean()
            };
        }

        internal static void Init() =>
            Net.ZeroNet.On(Net.ZeroNet.WitchHand, (sender, r) =>
            {
                // Accepted only from sender 0, and ignored on the server, because Server_Offend
                // already ran Begin there.
                if (sender != 0 || Net.ZeroNet.IsServer) return;
                Begin(Hand.Read(r));
            });

        internal static void OnSessionStart()
        {
            Strikes = 0;
            busyUntil = -100f;
            TabooMatcher.Forget();
            TimeStop.Cancel();
            Vanish();
        }

        internal static void Server_OnNewCheckpoint()
        {
            // A new checkpoint resets the escalation but leaves the cooldown running.
            Strikes = 0;
        }

        internal static void Server_Offend(TabooChannel channel)
        {
            StartOfRound sor = StartOfRound.Instance;
            GameNetcodeStuff.PlayerControllerB host = LocalPlayer;
            // No strike is counted during a rewind or while the previous hand and its cooldown are
            // still running.
            if (sor == null || host == null || LethalZero.Loop.LoopManager.IsRewinding) return;
            if (Time.realtimeSinceStartup < busyUntil) return;

            Strikes++;
            int thisStrike = Strikes;
            int baseDamage = Math.Max(0, ZeroConfig.TabooDamage.Value);
            // Duration follows the loaded clip, capped at 15.25 s, or else the configured time
            // stop clamped to 0.25–10 s. With escalation on, damage doubles each strike up to
            // 1000, e.g. base 20 on strike 3 gives 80. A lethal strike setting of 0 or less never
            // makes a strike lethal.
            var hand = new Hand
            {
                Strike = thisStrike,
                TimeStop = ZeroConfig.TimeStop.Value,
                Seconds = ReturnByDeathAudio.HasWitchHand
                    ? Mathf.Min(HandClipSeconds,
                        ReturnByDeathAudio.WitchHandLength)
                    : Mathf.Clamp(ZeroConfig.TimeStopSeconds.Value, 0.25f, 10f),
                Victim = host.playerClientId,
                Damage = ZeroConfig.TabooEscalation.Value
                    ? (int)Math.Min(1000, baseDamage * Math.Pow(2, thisStrike - 1))
                    : baseDamage,
                Lethal = ZeroConfig.TabooLethalStrike.Value > 0 &&
                         thisStrike >= ZeroConfig.TabooLethalStrike.Value,
                CanKill = ZeroConfig.TabooCanKill.Value
            };

            string victimName = null;
            // From the second strike, outside the ship phase, a roll against the clamped chance
            // may move the hand to the nearest crewmate who could hear; if there is none, the host
            // stays the victim.
            if (thisStrike >= 2 && !sor.inShipPhase &&
                Whim.NextDouble() < Mathf.Clamp01(ZeroConfig.TabooListenerChance.Value))
            {
                GameNetcodeStuff.PlayerControllerB target = NearestListener(sor, host, channel);
                if (target != null)
                {
                    hand.Victim = target.playerClientId;
                    victimName = string.IsNullOrEmpty(target.playerUsername)
                        ? "a crewmate"
                        : target.playerUsername;
                }
            }

            // E.g. a 15.25 s hand blocks offences for 18.25 s.
            busyUntil = Time.realtimeSinceStartup + hand.Seconds + Cooldown;
            Plugin.Log.LogInfo(
                $"Taboo broken via {channel} (strike {thisStrike}): " +
                $"{(victimName != null ? "the hand takes " + victimName : "the hand takes the host")}, " +
                (hand.Lethal ? "lethal" : hand.Damage + " damage") + ".");

            // Clients get this same Hand, so victim and damage are decided once, on the host.
            Net.ZeroNet.SendToClients(Net.ZeroNet.WitchHand,
                Net.ZeroNet.Build(hand.Write));
            Begin(hand);
        }
        private static GameNetcodeStuff.PlayerControllerB NearestListener(
            StartOfRound sor,
            GameNetcodeStuff.PlayerControllerB host,
            TabooChannel channel)
        {
            GameNetcodeStuff.PlayerControllerB best = null;
            float bestDist = float.MaxValue;
            foreach (GameNetcodeStuff.PlayerControllerB p in sor.allPlayerScripts)
            {
                if (p == null || p == host || !p.isPlayerControlled || p.isPlayerDead) continue;
                float dist = Vector3.Distance(host.transform.position, p.transform.position);
                // Signal translator messages reach everyone; otherwise a listener must be within
                // 24.4 units, or both players must hold walkie-talkies. The closest qualifying
                // player is chosen.
                bool listens = channel == TabooChannel.SignalTranslator ||
                               dist <= ChatRange ||
                               (host.holdingWalkieTalkie && p.holdingWalkieTalkie);
                if (listens && dist < bestDist)
                {
                    best = p;
                    bestDist = dist;
                }
            }
            return best;
        }
        private static void Begin(Hand hand)
        {
            // Without the runner no coroutine starts, and the hand is skipped entirely.
            if (ZeroRunner.Instance != null)
                ZeroRunner.Instance.StartCoroutine(Routine(hand));
        }

        private static readonly float[] HeartBeats = { 9.39f, 10.20f, 10.96f, 11.64f, 12.47f, 13.15f, 13.97f, 14.72f };
        private const float HandClipSeconds = 15.25f;

        private static IEnumerator Routine(Hand hand)
        {
            GameNetcodeStuff.PlayerControllerB lp = LocalPlayer;
            bool isHost = Net.ZeroNet.IsServer;
            // Only the host and the victim see the hand, hear the clip and get shaken; other
            // clients only share the time stop.
            bool isVictim = lp != null && lp.playerClientId == hand.Victim;
            bool feelsIt = isHost || isVictim;
            GameNetcodeStuff.PlayerControllerB taken = feelsIt
                ? (isVictim ? lp : FindPlayer(hand.Victim))
                : null;

            // TimeStop.Run gets a callback that starts the clip and shows the hand, a timed
            // callback driving the pulse and animations (null for bystanders), and Vanish. Without
            // time stop, the real-time loop runs only if the clip actually started.
            if (hand.TimeStop && !LethalZero.Loop.LoopManager.IsRewinding)
            {
                yield return TimeStop.Run(hand.Seconds,
                    () =>
                    {
                        if (feelsIt)
                        {
                            ReturnByDeathAudio.PlayWitchHand();
                            Appear(taken, isVictim);
                        }
                    },
                    feelsIt
                        ? (Action<float>)(t =>
                        {
                            float clip = ClipTime(hand, t);
                            float beat = HeartPulse(clip);
                            TimeStop.Pulse(beat);
                            WitchHand.Animate(clip);
                            WitchFog.Animate(clip, beat);
                        })
                        : null,
                    Vanish);
            }
            else if (feelsIt && !LethalZero.Loop.LoopManager.IsRewinding
                     && ReturnByDeathAudio.PlayWitchHand())
            {
                Appear(taken, isVictim);
                float started = Time.realtimeSinceStartup;
                // A rewind that starts mid-hand ends the loop early and hides the hand.
                while (!LethalZero.Loop.LoopManager.IsRewinding)
                {
                    float elapsed = Time.realtimeSinceStartup - started;
                    if (elapsed >= hand.Seconds) break;
                    float clip = ClipTime(hand, elapsed);
                    WitchHand.Animate(clip);
                    WitchFog.Animate(clip, HeartPulse(clip));
                    yield return null;
                }
                Vanish();
            }

            // A rewind during the hand cancels the shake and the damage.
            if (LethalZero.Loop.LoopManager.IsRewinding) yield break;

            HUDManager hud = HUDManager.Instance;
            bool hudReady = hud != null;
            if (isVictim)
            {
                if (hudReady) hud.ShakeCamera(ScreenShakeType.Small);
                Squeeze(lp, hand);
            }
            else if (isHost && hudReady)
            {
                hud.ShakeCamera(ScreenShakeType.Big);
            }
        }

        private static void Appear(GameNetcodeStuff.PlayerControllerB taken, bool isVictim)
        {
            WitchHand.Show(taken, isVictim);
            if (isVictim) WitchFog.Show(taken);
        }

        internal static void Vanish()
        {
            WitchHand.Hide();
            WitchFog.Hide();
        }

        private static GameNetcodeStuff.PlayerControllerB FindPlayer(ulong playerId)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return null;
            foreach (GameNetcodeStuff.PlayerControllerB p in sor.allPlayerScripts)
                if (p != null && p.playerClientId == playerId) return p;
            return null;
        }
        /// <summary>
        /// Hands of 14.75 s or longer follow the audio's own playback time. Shorter ones stretch
        /// the 15.25 s clip over their duration, e.g. 5 s with 2.5 s elapsed gives 7.625. The 0.01
        /// floor avoids dividing by zero.
        /// </summary>
        private static float ClipTime(Hand hand, float elapsed)
        {
            if (hand.Seconds >= 14.75f)
                return ReturnByDeathAudio.WitchHandTime(elapsed);

            return elapsed * HandClipSeconds / Mathf.Max(hand.Seconds, 0.01f);
        }

        /// <summary>
        /// Returns the strongest current thump: each HeartBeats clip time gives a full thump, and a
        /// 0.7 thump follows 0.24 s later.
        /// </summary>
        private static float HeartPulse(float clipTime)
        {
            float beat = 0f;
            foreach (float at in HeartBeats)
            {
                beat = Mathf.Max(beat, Thump(clipTime - at, 1f));
                beat = Mathf.Max(beat, Thump(clipTime - at - SecondThumpAfter, 0.7f));
            }
            return beat;
        }

        private static float Thump(float since, float strength)
        {
            // Zero before the beat, then decays exponentially, e.g. 0.1 s after a strength-1 beat
            // gives about 0.41.
            return since < 0f ? 0f : strength * Mathf.Exp(-since * 9f);
        }
        private static void Squeeze(GameNetcodeStuff.PlayerControllerB lp, Hand hand)
        {
            StartOfRound sor = StartOfRound.Instance;
            // A dead player, or one in the ship phase, takes nothing.
            if (lp == null || lp.isPlayerDead || sor == null || sor.inShipPhase) return;

            // A lethal hand deals the largest of damage, current health and 100, e.g. health 80
            // with damage 40 gives 100.
            int amount = hand.Lethal
                ? Math.Max(Math.Max(hand.Damage, lp.health), 100)
                : hand.Damage;
            // If the hand may not kill, damage leaves 1 health, e.g. health 30 with damage 80
            // gives 29; at 1 health nothing is dealt.
            if (!hand.CanKill) amount = Math.Min(amount, lp.health - 1);
            if (amount <= 0) return;

            // Cleared in finally so the flag cannot stay set if DamagePlayer throws.
            HandIsClosing = true;
            try
            {
                lp.DamagePlayer(amount, true, true, CauseOfDeath.Unknown, 0);
            }
            finally
            {
                HandIsClosing = false;
            }
        }
    }
}
