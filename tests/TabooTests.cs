using System.Linq;
using LethalZero.Loop;
using LethalZero.Taboo;
using UnityEngine;
using Xunit;

namespace LethalZero.Tests
{
    public class TabooTests
    {
        // Speaking the taboo in chat or on the signal translator stops the message, stops time and brings the hand.
        [Theory]
        [InlineData("chat return by death", "Chat")]
        [InlineData("transmit I returned from death", "SignalTranslator")]
        public void TabooIsNotSentAndSummonsTheHand(string line, string channel)
        {
            using var game = new Game();
            game.Land();
            game.Run(line);
            Assert.True(game.Logged($"Taboo broken via {channel} (strike 1): the hand takes the host, 10 damage."));
            Assert.Empty(game.World.Hud.ChatMessageHistory);
            Assert.Equal("", game.World.Hud.signalTranslatorText);
            Assert.True(Time.timeScale < 0.1f);
            game.Run("wait 20");
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(90, Game.Me.health);
        }

        // A harmless or empty message goes through as the game sends it, and no hand comes.
        [Theory]
        [InlineData("chat hello there", "Player #0: hello there", "")]
        [InlineData("transmit hello there", null, "hello there")]
        [InlineData("chat", null, "")]
        public void HarmlessMessageGoesThrough(string line, string chat, string signal)
        {
            using var game = new Game();
            game.Land();
            game.Run(line, "wait 20");
            Assert.Equal(chat == null ? new string[0] : new[] { chat }, game.World.Hud.ChatMessageHistory);
            Assert.Equal(signal, game.World.Hud.signalTranslatorText);
            Assert.False(game.Logged("Taboo broken"));
            Assert.Equal(100, Game.Me.health);
        }

        // The matcher: phrases and patterns, accents, leet, spaced letters, and phrases held to word starts.
        [Theory]
        [InlineData(null, "so I did a Return by Death", true)]
        [InlineData(null, "she returns by death", true)]
        [InlineData(null, "I've died here before", true)]
        [InlineData(null, "Rétürn by Déath", true)]
        [InlineData(null, "r3turn by d34th", true)]
        [InlineData(null, "r e t u r n by death", true)]
        [InlineData(null, "returnbydeath", true)]
        [InlineData(null, "I returned the book by dinner", false)]
        [InlineData("cat", "cats are nice", true)]
        [InlineData("cat", "a bobcat", false)]
        public void MatcherFindsTheTaboo(string words, string text, bool taboo)
        {
            using var game = new Game();
            if (words != null) game.Config("TabooWords", words);
            Assert.Equal(taboo, TabooMatcher.IsTaboo(text));
        }

        // A phrase split over short messages counts while they come within the window.
        [Theory]
        [InlineData("return by", "death", 5f, true)]
        [InlineData("return", "by death", 29f, true)]
        [InlineData("return by", "death", 31f, false)]
        [InlineData("I will tell you all about how I", "death", 1f, false)]
        public void SplitPhraseCountsWithinTheWindow(string first, string second, float after, bool taboo)
        {
            using var game = new Game();
            TabooMatcher.Forget();
            Assert.False(TabooMatcher.IsTabooInContext(first, 100f));
            TabooMatcher.Remember(first, 100f);
            Assert.Equal(taboo, TabooMatcher.IsTabooInContext(second, 100f + after));
        }

        // Each strike of the day doubles the damage with escalation on, and not without it.
        [Theory]
        [InlineData(true, new[] { 90, 70, 30 })]
        [InlineData(false, new[] { 90, 80, 70 })]
        public void StrikesEscalate(bool escalation, int[] health)
        {
            using var game = new Game();
            game.Config("TabooEscalation", escalation.ToString());
            game.Land();
            var seen = Enumerable.Range(0, 3).Select(_ => { game.Run("chat return by death", "wait 20"); return Game.Me.health; });
            Assert.Equal(health, seen.ToArray());
        }

        // The lethal strike kills, and a death by the hand is a Return by Death crushed by the Witch's hand.
        [Fact]
        public void LethalStrikeIsAReturnByDeath()
        {
            using var game = new Game();
            game.Config("TabooLethalStrike", "2");
            game.Land();
            game.Run("chat return by death", "wait 20", "chat return by death");
            Assert.True(game.Logged("(strike 2): the hand takes the host, lethal."));
            game.Run("wait 20");
            Assert.Contains(game.Log, l => l.StartsWith("Return by Death: loop 2 begins. Crushed by the Witch's hand in the ship at "));
            Assert.Equal(2, LoopManager.LoopNumber);
        }

        // With CanKill off even the lethal strike leaves 1 health.
        [Fact]
        public void CanKillOffLeavesOneHealth()
        {
            using var game = new Game();
            game.Config("TabooLethalStrike", "1");
            game.Config("TabooCanKill", "false");
            game.Land();
            game.Run("chat return by death", "wait 20");
            Assert.Equal(1, Game.Me.health);
            Assert.False(Game.Me.isPlayerDead);
        }

        // An offence while the hand is out or cooling down adds no strike.
        [Fact]
        public void OffenceInsideTheCooldownAddsNoStrike()
        {
            using var game = new Game();
            game.Land();
            game.Run("chat return by death", "chat returned from death", "wait 20");
            Assert.Equal(1, game.Count("Taboo broken"));
            Assert.Equal(90, Game.Me.health);
        }

        // A new day's checkpoint starts the strikes again.
        [Fact]
        public void NewCheckpointResetsTheStrikes()
        {
            using var game = new Game();
            game.Land();
            game.Run("chat return by death", "wait 20", "lever", "wait 12");
            Assert.True(StartOfRound.Instance.inShipPhase);
            game.Land();
            game.Run("chat return by death", "wait 20");
            Assert.Equal(2, game.Count("(strike 1): the hand takes the host, 10 damage."));
            Assert.Equal(90, Game.Me.health);
        }

        // With the time stop off, time runs on and the hand shows while its sound plays.
        [Fact]
        public void WithoutTimeStopTheHandShowsWhileItsClipPlays()
        {
            using var game = new Game();
            game.Config("TimeStop", "false");
            game.Land();
            game.Run("chat return by death");
            Assert.Equal(1f, Time.timeScale);
            Assert.NotNull(GameObject.Find("LethalZero.WitchHand"));
            game.Run("wait 20");
            Assert.Null(GameObject.Find("LethalZero.WitchHand"));
            Assert.Equal(90, Game.Me.health);
        }

        // With WitchTaboo off nothing is checked: the message goes out and no hand comes.
        [Fact]
        public void WitchTabooOffChecksNothing()
        {
            using var game = new Game();
            game.Config("WitchTaboo", "false");
            game.Land();
            game.Run("chat return by death", "wait 20");
            Assert.Equal(new[] { "Player #0: return by death" }, game.World.Hud.ChatMessageHistory);
            Assert.False(game.Logged("Taboo broken"));
            Assert.Equal(100, Game.Me.health);
        }
    }
}
