/*
 * Decides whether chat text contains a configured taboo phrase or matches a configured regex.
 * Refresh rebuilds both lists from ZeroConfig only when the setting text changes. Messages and
 * phrases go through the same Clean normalization, so spaced-out, accented or digit-disguised
 * spellings still match. IsTabooInContext reads a short history of one- or two-word messages to
 * catch a phrase split across messages, but only Remember adds to that history, and the caller
 * calls it separately.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LethalZero.Taboo
{
    internal static class TabooMatcher
    {
        /// <summary>
        /// Replaced wholesale by Refresh; phraseSource and patternSource hold the config text each
        /// list was built from.
        /// </summary>
        private static List<Phrase> phrases = new List<Phrase>();
        private static List<Regex> patterns = new List<Regex>();
        private static string phraseSource;
        private static string patternSource;

        /// <summary>
        /// Spaced has a leading space only, so it matches wherever a word begins, including as the
        /// prefix of a longer word; Compact is set only for multi-word phrases.
        /// </summary>
        private sealed class Phrase
        {
            internal string Spaced;
            internal string Compact;
        }

        private static readonly List<KeyValuePair<string, float>> history =
            new List<KeyValuePair<string, float>>();
        private const int FragmentWords = 2;
        private const int HistoryMessages = 16;
        private const float HistorySeconds = 30f;

        /// <summary>
        /// A fragment is also tested after the fragments from the last 30 seconds, e.g. earlier
        /// "good" then "grief" is tested as "good grief".
        /// </summary>
        internal static bool IsTabooInContext(string text, float now)
        {
            if (IsTaboo(text)) return true;
            if (!IsFragment(text)) return false;

            history.RemoveAll(h => now - h.Value > HistorySeconds);
            if (history.Count == 0) return false;

            return IsTaboo(string.Join(" ", history.Select(h => h.Key)) + " " + text);
        }

        internal static void Remember(string text, float now)
        {
            // Any longer message clears the history, so a split phrase must arrive as consecutive
            // short messages; only the 16 newest are kept.
            if (!IsFragment(text)) { history.Clear(); return; }
            history.Add(new KeyValuePair<string, float>(text, now));
            while (history.Count > HistoryMessages) history.RemoveAt(0);
        }
        /// <summary>
        /// Counted on cleaned text, so "x y z" collapses to the single word "xyz" and still counts
        /// as a fragment.
        /// </summary>
        private static bool IsFragment(string text)
        {
            string cleaned = Clean(text);
            return cleaned.Length > 0 &&
                   cleaned.Split(' ').Length <= FragmentWords;
        }

        internal static void Forget() => history.Clear();

        internal static bool IsTaboo(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            Refresh();

            string plain = Clean(text);
            if (plain.Length > 0)
            {
                // The padding lets a phrase match at the first word too.
                string spaced = " " + plain + " ";
                // Joins the words with no separator and records where each word starts, e.g. "say
                // hello world" gives "sayhelloworld" with starts 0, 3 and 8.
                var sb = new StringBuilder(plain.Length);
                var wordStarts = new HashSet<int>();
                foreach (string w in plain.Split(' '))
                {
                    wordStarts.Add(sb.Length);
                    sb.Append(w);
                }
                string compact = sb.ToString();

                foreach (Phrase phrase in phrases)
                {
                    if (spaced.Contains(phrase.Spaced)) return true;
                    // Catches multi-word phrases typed with missing or shifted spaces, from a word
                    // start only: "hello world" matches "helloworld" and "hel loworld", but not
                    // "sayhelloworld", whose hit at 3 is no word start.
                    if (phrase.Compact != null &&
                        ContainsAtWordStart(compact, wordStarts, phrase.Compact)) return true;
                }
            }

            if (patterns.Count > 0)
            {
                // Regexes see the lightly normalized text, which keeps punctuation, and then the
                // fully cleaned text.
                string lit = Light(text);
                foreach (Regex pattern in patterns)
                {
                    // A pattern that runs past its 50 ms timeout counts as no match.
                    try
                    {
                        if (pattern.IsMatch(lit) || (plain.Length > 0 && pattern.IsMatch(plain)))
                            return true;
                    }
                    catch (RegexMatchTimeoutException) { }
                }
            }

            return false;
        }

        private static bool ContainsAtWordStart(
            string compact, HashSet<int> wordStarts, string needle)
        {
            for (int hit = compact.IndexOf(needle, StringComparison.Ordinal);
                 hit >= 0;
                 hit = compact.IndexOf(needle, hit + 1, StringComparison.Ordinal))
                if (wordStarts.Contains(hit)) return true;
            return false;
        }

        private static void Refresh()
        {
            // Compared by value with the previous text, so lists are rebuilt only after the
            // setting changes.
            string phraseText = ZeroConfig.TabooWords.Value ?? "";
            if (phraseText != phraseSource)
            {
                phraseSource = phraseText;
                phrases = phraseText
                    .Split(',')
                    .Select(Clean)
                    .Where(w => w.Length > 0)
                    .Distinct()
                    .Select(w => new Phrase
                    {
                        Spaced = " " + w,
                        Compact = w.Contains(' ') ? w.Replace(" ", "") : null
                    })
                    .ToList();
            }

            string patternText = ZeroConfig.TabooPatterns.Value ?? "";
            if (patternText != patternSource)
            {
                patternSource = patternText;
                patterns = new List<Regex>();
                foreach (string raw in patternText.Split(';'))
                {
                    // Entries are split on semicolons, and a backspace character is turned into
                    // the regex word-boundary escape; an invalid entry is logged and skipped.
                    string pattern = raw.Replace("\b", "\\b").Trim();
                    if (pattern.Length == 0) continue;
                    try
                    {
                        patterns.Add(new Regex(pattern, RegexOptions.CultureInvariant,
                            TimeSpan.FromMilliseconds(50)));
                    }
                    catch (ArgumentException ex)
                    {
                        Plugin.Log.LogWarning(
                            "Ignoring invalid TabooPatterns entry \"" + pattern + "\": " + ex.Message);
                    }
                }
            }
        }

        internal static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";

            // FormD splits accented letters into a base letter plus combining marks, which the
            // loop drops, so "é" becomes "e".
            string lower = text.ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(lower.Length);
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                if (Char.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                if (IsApostrophe(c)) continue;

                // A symbol is mapped only between two letters or digits, e.g. "sh!p" becomes
                // "ship", while a trailing "!" becomes a space; digits are always mapped.
                bool midWord = i > 0 && i + 1 < lower.Length
                    && Char.IsLetterOrDigit(lower[i - 1]) && Char.IsLetterOrDigit(lower[i + 1]);
                char k = (Char.IsLetterOrDigit(c) || midWord) ? Leet(c) : c;
                // Anything left that is not a letter becomes a space, e.g. "h3ll0" becomes
                // "hello".
                sb.Append(Char.IsLetter(k) ? k : ' ');
            }

            var words = new List<string>();
            var run = new StringBuilder();
            foreach (string w in sb.ToString().Split(new[] { ' ' },
                         StringSplitOptions.RemoveEmptyEntries))
            {
                // Runs of single letters merge into one word, e.g. "a b c def" becomes "abc def".
                if (w.Length == 1) { run.Append(w); continue; }
                if (run.Length > 0) { words.Add(run.ToString()); run.Clear(); }
                words.Add(w);
            }
            if (run.Length > 0) words.Add(run.ToString());

            return string.Join(" ", words);
        }

        /// <summary>
        /// Lowercases, turns every apostrophe variant into a plain apostrophe and collapses
        /// whitespace into single spaces, with none at either end.
        /// </summary>
        private static string Light(string text)
        {
            var sb = new StringBuilder(text.Length);
            bool space = false;
            string lower = text.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                char k = IsApostrophe(c) ? '\'' : c;
                if (char.IsWhiteSpace(k)) { if (!space && sb.Length > 0) sb.Append(' '); space = true; continue; }
                space = false;
                sb.Append(k);
            }
            return sb.ToString().TrimEnd();
        }

        private static bool IsApostrophe(char c) =>
            c == '\'' || c == '’' || c == '‘' || c == '`' || c == '´' || c == 'ʼ';

        private static char Leet(char c)
        {
            switch (c)
            {
                case '0': return 'o';
                case '1': case '!': case '|': return 'i';
                case '3': return 'e';
                case '4': case '@': return 'a';
                case '5': case '$': return 's';
                case '7': case '+': return 't';
                case '8': return 'b';
                default: return c;
            }
        }
    }
}
