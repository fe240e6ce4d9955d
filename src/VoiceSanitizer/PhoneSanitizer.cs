/*
 * Turns a spoken or typed phone utterance into a digit string, and offers validity and "is this a
 * phone attempt" checks built on it. Sanitize lowercases the input, removes lead-in phrases and
 * punctuation, and splits it into tokens. It then maps digit words, expands "double"/"triple",
 * keeps a lone "o" only beside digits, and pulls raw digits out of mixed tokens. Finally it drops
 * a leading 1 from eleven digits and keeps the last ten of any longer run. IsValid, SanitizeValid
 * and LooksLikePhoneUtterance all call Sanitize.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SalonCheckin.VoiceSanitizer;

/// <summary>
/// Normalizes spoken phone input into up to 10 digits.
/// </summary>
public static class PhoneSanitizer
{
    public const int RequiredLength = 10;

    public const string InvalidPrompt =
        "I need all ten digits of your phone number. Could you say it again?";

    /// <summary>
    /// Lookup ignores case, and "oh" and "o" both count as zero.
    /// </summary>
    private static readonly Dictionary<string, string> WordDigits = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zero"] = "0",
        ["oh"] = "0",
        ["o"] = "0",
        ["one"] = "1",
        ["two"] = "2",
        ["three"] = "3",
        ["four"] = "4",
        ["five"] = "5",
        ["six"] = "6",
        ["seven"] = "7",
        ["eight"] = "8",
        ["nine"] = "9",
    };

    /// <returns>Up to 10 digits (US local, leading 1 stripped); empty when no digits were found.</returns>
    public static string Sanitize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        string lower = raw.Trim().ToLowerInvariant();
        // Lead-in phrases are blanked so that words in them are not read as digits.
        lower = Regex.Replace(
            lower,
            @"\b(my phone( number)? is|phone( number)? is|the number is|call me at|area code)\b",
            " ");
        // Punctuation becomes spaces, so "555-123-4567" splits into separate numeric tokens.
        lower = Regex.Replace(lower, @"[^\p{L}\p{N}\s]", " ");
        lower = Regex.Replace(lower, @"\s+", " ").Trim();

        if (lower.Length == 0)
            return string.Empty;

        var tokens = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var sb = new StringBuilder(16);
        for (int i = 0; i < tokens.Length; i++)
        {
            var t = tokens[i];
            // "double five" gives "55" and "triple 0" gives "000". When the next token is not a
            // digit, the modifier falls through and adds nothing.
            if ((t == "double" || t == "triple") && i + 1 < tokens.Length)
            {
                var next = tokens[i + 1];
                if (WordDigits.TryGetValue(next, out var d1) || (next.Length == 1 && char.IsDigit(next[0])))
                {
                    var digit = WordDigits.TryGetValue(next, out var d2) ? d2 : next;
                    int n = t == "triple" ? 3 : 2;
                    for (int k = 0; k < n; k++)
                        sb.Append(digit);
                    i++;
                    continue;
                }
            }

            // A lone "o" is zero only beside another digit ("five o five"), not a stray letter.
            if (t == "o" && !IsDigitToken(tokens, i - 1) && !IsDigitToken(tokens, i + 1))
                continue;

            if (WordDigits.TryGetValue(t, out var digitName))
                sb.Append(digitName);
            else
            {
                // Any other token adds only its digit characters, so "555" adds 555 and a word
                // adds nothing.
                foreach (char c in t)
                {
                    if (char.IsDigit(c))
                        sb.Append(c);
                }
            }
        }

        string digits = sb.ToString();
        // Treats an eleven-digit run starting with 1 as carrying a country code; for example, "1
        // 555 123 4567" becomes 5551234567.
        if (digits.Length == 11 && digits.StartsWith('1'))
            digits = digits.Substring(1);
        // For longer runs only the last ten digits are kept; for example, twelve digits lose their
        // first two.
        if (digits.Length > RequiredLength)
            digits = digits[^RequiredLength..];

        return digits;
    }

    private static bool IsDigitToken(string[] tokens, int i) =>
        i >= 0 && i < tokens.Length && tokens[i] != "o" && (WordDigits.ContainsKey(tokens[i]) || tokens[i].All(char.IsDigit));

    public static bool IsValid(string? raw)
    {
        string s = Sanitize(raw);
        return s.Length == RequiredLength && s.All(char.IsDigit);
    }

    /// <summary>
    /// Sanitize never returns more than ten digits, so this returns empty for any shorter result.
    /// </summary>
    public static string SanitizeValid(string? raw)
    {
        string s = Sanitize(raw);
        return s.Length == RequiredLength ? s : string.Empty;
    }

    /// <summary>True when the utterance plausibly tries to give a phone number or says "phone".</summary>
    public static bool LooksLikePhoneUtterance(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        string lower = raw.ToLowerInvariant();
        if (lower.Contains("phone", StringComparison.Ordinal)
            || lower.Contains("number", StringComparison.Ordinal)
            || lower.Contains("area code", StringComparison.Ordinal)
            || lower.Contains("call me", StringComparison.Ordinal))
            return true;

        // Three or more extracted digits count as an attempt even when no keyword appears.
        string partial = Sanitize(raw);
        if (partial.Length >= 3)
            return true;

        // These tokens are split from the raw lowercase text with punctuation intact, so "five,"
        // does not match. Each "o" still counts, so "o o o" returns true even though Sanitize
        // drops all three.
        var tokens = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int digitWords = 0;
        foreach (var t in tokens)
        {
            if (WordDigits.ContainsKey(t) || t == "double" || t == "triple")
                digitWords++;
        }

        return digitWords >= 3;
    }
}
