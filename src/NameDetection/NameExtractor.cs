/*
 * Turns raw spoken or typed text into a title-cased name of one to four words, or an empty string
 * when nothing usable remains. Extract first rejects text that reads like the kiosk's own prompt.
 * It then strips non-letters, cuts a lead-in such as "my name is", and drops filler and prompt
 * words. IsUsable and LooksLikeKioskPrompt share the same word lists, so editing a list changes
 * extraction, validation and prompt detection together.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SalonCheckin.NameDetection;

/// <summary>
/// Cleans spoken/typed input into a clean title-cased first name.
/// </summary>
public static class NameExtractor
{
    public static string Extract(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

        // Checked on the raw text first, so a captured kiosk prompt returns empty rather than a
        // fragment of it.
        if (LooksLikeKioskPrompt(raw))
            return string.Empty;

        var s = raw.Trim();
        // Keeps letters, whitespace, hyphens and apostrophes; everything else becomes a space. For
        // example, "Ana, 42!" ends as "Ana" after the next line collapses the spaces.
        s = Regex.Replace(s, @"[^\p{L}\s\-']", " ");
        s = Regex.Replace(s, @"\s+", " ").Trim();
        if (s.Length == 0) return string.Empty;

        var lower = s.ToLowerInvariant();
        bool stripped = false;
        // Longest prefixes go first so "my name is" wins over "name is" or "name". LastIndexOf
        // keeps only the text after the last occurrence: "um my name is ana" becomes "ana". The
        // prefix must start a word, so "tsoy" in a name is no "soy".
        foreach (var prefix in Prefixes.OrderByDescending(p => p.Length))
        {
            var padded = prefix + " ";
            var idx = (" " + lower).LastIndexOf(" " + padded, StringComparison.Ordinal);
            if (idx >= 0)
            {
                lower = lower[(idx + padded.Length)..].Trim();
                stripped = true;
                break;
            }

            // Covers input that is only the prefix, such as "my name", which has no trailing space
            // for the search above to find.
            if (lower.Equals(prefix, StringComparison.Ordinal))
            {
                lower = string.Empty;
                stripped = true;
                break;
            }
        }

        if (!stripped)
        {
            var dirty = true;
            while (dirty)
            {
                dirty = false;
                foreach (var prefix in Prefixes.OrderByDescending(p => p.Length))
                {
                    if (lower.Equals(prefix, StringComparison.Ordinal))
                    {
                        lower = string.Empty;
                        dirty = true;
                        break;
                    }

                    if (lower.StartsWith(prefix + " ", StringComparison.Ordinal))
                    {
                        lower = lower[prefix.Length..].TrimStart();
                        dirty = true;
                        break;
                    }
                }
            }
        }

        // Drops every noise or prompt word, case-insensitively, so "um ana please" becomes
        // ["ana"].
        var words = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(t => !NoiseWords.Contains(t) && !PromptWords.Contains(t))
            .ToList();

        // Removes leftover lead-in words one at a time; "i ana" becomes ["ana"] because "i" alone
        // is not a prefix.
        while (words.Count > 0 &&
               words[0].ToLowerInvariant() is "my" or "is" or "am" or "me" or "name" or "this" or "call" or "i'm" or "it's" or "i")
            words.RemoveAt(0);

        if (words.Count == 0) return string.Empty;
        // More than four remaining words is treated as a sentence rather than a name.
        if (words.Count > 4) return string.Empty;

        var joined = string.Join(' ', words);
        if (LooksLikeKioskPrompt(joined)) return string.Empty;
        // Title-cases each word in the current culture, so "maria garcia" becomes "Maria Garcia".
        return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(joined);
    }

    /// <summary>
    /// Accepts a name only if extraction leaves at least two characters, at least one letter, no
    /// digits, no leftover "name is" or "my name", and one to four words; "a" fails on length.
    /// </summary>
    public static bool IsUsable(string? name)
    {
        if (LooksLikeKioskPrompt(name)) return false;

        var clean = Extract(name);
        if (clean.Length < 2) return false;
        if (!clean.Any(char.IsLetter)) return false;
        if (clean.Any(char.IsDigit)) return false;
        if (LooksLikeKioskPrompt(clean)) return false;
        if (clean.Contains("Name Is", StringComparison.OrdinalIgnoreCase) ||
            clean.Contains("My Name", StringComparison.OrdinalIgnoreCase))
            return false;

        var words = clean.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length is >= 1 and <= 4;
    }

    /// <summary>
    /// Flags text as a prompt in two cases: its letters-only form, at least six characters long,
    /// contains a listed phrase; or it has three or more words and at least half are prompt or
    /// noise words. For example, "tap the keypad" has all three words listed and returns true.
    /// </summary>
    public static bool LooksLikeKioskPrompt(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return false;

        var normalized = NormalizePrompt(raw);
        // Short input such as "ana" skips both tests and is never a prompt.
        if (normalized.Length < 6) return false;

        foreach (var phrase in PromptPhrases)
        {
            if (normalized.Contains(phrase, StringComparison.Ordinal))
                return true;
        }

        // Words keep their apostrophes here, so a contraction such as "it's" stays one word and is
        // not counted as the prompt word "it".
        var words = Regex.Replace(raw.ToLowerInvariant(), @"[^\p{L}']+", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Doubling the count tests "at least half" in integers: 2 of 4 words passes, 1 of 3 does
        // not.
        if (words.Length >= 3 && words.Count(w => PromptWords.Contains(w) || NoiseWords.Contains(w)) * 2 >= words.Length)
            return true;

        return false;
    }

    /// <summary>
    /// Lowercases the text, turns every non-letter into a space and collapses the spaces, so "Say
    /// it, or type!" becomes "say it or type".
    /// </summary>
    private static string NormalizePrompt(string s) =>
        Regex.Replace(new string(s.ToLowerInvariant().Select(ch => char.IsLetter(ch) ? ch : ' ').ToArray()), @"\s+", " ").Trim();

    private static readonly string[] Prefixes =
    {
        "check in by name", "check-in by name", "check in under", "check-in under", "check in for", "check-in for",
        "you can call me", "my name is", "mi nombre es", "me llamo", "my name", "name is", "this is", "este es", "call me", "i am", "i'm", "yo soy", "soy",
        "name"
    };

    private static readonly HashSet<string> NoiseWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "uh", "um", "uhm", "ah", "er", "like", "please", "thanks", "thank", "you", "okay", "ok", "yeah", "yes", "no",
        "the", "a", "an", "to", "for", "and", "hi", "hello", "hey", "so", "well"
    };

    private static readonly HashSet<string> PromptWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "what", "what's", "whats", "should", "we", "use", "say", "type", "typed", "screen", "easier", "can", "could",
        "tell", "your", "or", "if", "that's", "thats", "tap", "keypad", "instead", "would", "want", "how", "whenever",
        "ready", "go", "ahead", "pick", "choose", "on", "the", "it"
    };

    private static readonly string[] PromptPhrases =
    {
        "whats your name", "what's your name", "what is your name", "what name should", "please say your name",
        "say your name", "type your name", "type it", "on the screen", "you can say", "you can type",
        "if that's easier", "if thats easier", "what name should we use", "or type it", "can say it",
        "say it or type", "type it if", "please say your", "whats the name"
    };
}
