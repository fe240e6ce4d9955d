/*
 * Turns a guest sentence into a check-in method or a bare start request. It sets keyword flags on
 * the lowercased text and tests them in a fixed priority: QR, phone, name, voice, a lone "mobile",
 * then a generic start. Whole-word tests keep short words from matching inside longer ones, while
 * multi-word phrases match as plain substrings.
 */
namespace SalonCheckin.SpeechEngine;

public sealed partial class IntentRouter
{
    /// <summary>
    /// Check-in method / global commands.
    /// </summary>
    public static CheckInMethodIntent? ParseCheckInMethod(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Lowercasing once lets every later test use ordinal comparison.
        var t = text.Trim().ToLowerInvariant();

        bool wantsQr = ContainsWord(t, "qr")
                      || t.Contains("barcode", StringComparison.Ordinal);
        bool wantsMobile = ContainsWord(t, "mobile");
        bool wantsPhone = ContainsWord(t, "phone")
                          || t.Contains("phone number", StringComparison.Ordinal);
        bool wantsName = ContainsWord(t, "name")
                         || t.Contains("me llamo", StringComparison.Ordinal)
                         || t.Contains("mi nombre", StringComparison.Ordinal);
        bool wantsVoice = ContainsWord(t, "voice") || ContainsWord(t, "speak");
        bool generic = t.Contains("check in", StringComparison.Ordinal)
                       || t.Contains("check-in", StringComparison.Ordinal)
                       || t.Contains("checkin", StringComparison.Ordinal)
                       || t.Contains("sign in", StringComparison.Ordinal)
                       || t.StartsWith("i want", StringComparison.Ordinal)
                       || t.Contains("start check", StringComparison.Ordinal);

        // QR wins over everything, so "scan my QR by phone" gives Qr.
        if (wantsQr || (wantsMobile && (wantsQr || generic || ContainsWord(t, "scan"))))
        {
            return CheckInMethodIntent.Qr;
        }

        // Phone is tested before name, so "my phone, not my name" gives Phone; a bare "phone"
        // counts only when no name, QR or mobile word appears.
        if (ContainsAny(t, "by phone", "use phone", "with phone", "phone check in", "phone check-in", "my phone")
            || (wantsPhone && !wantsName && !wantsQr && !wantsMobile))
        {
            return CheckInMethodIntent.Phone;
        }

        if (ContainsAny(t, "by name", "use name", "with name", "name check in", "name check-in", "my name", "me llamo", "mi nombre")
            || (wantsName && !wantsPhone && !wantsQr && !wantsMobile))
        {
            return CheckInMethodIntent.Name;
        }

        // Voice needs a start phrase or "by voice"; "speak" alone falls through to null.
        if (wantsVoice && (generic || t.Contains("by voice", StringComparison.Ordinal)))
        {
            return CheckInMethodIntent.Voice;
        }

        // Reached only when "mobile" came without QR, scan or start words, after phone and name
        // had their chance.
        if (wantsMobile)
        {
            return CheckInMethodIntent.Qr;
        }

        if (generic || ContainsAny(t, "start check-in", "start check in", "i want to check in"))
        {
            return CheckInMethodIntent.Start;
        }

        return null;
    }

    private static bool ContainsAny(string lower, params string[] phrases)
    {
        // No word boundaries here: "by name" also matches inside "by names".
        return phrases.Any(p => lower.Contains(p, StringComparison.Ordinal));
    }

    /// <summary>Whole-word match so &quot;qr&quot; does not fire inside &quot;mobile&quot;.</summary>
    private static bool ContainsWord(string lower, string word)
    {
        if (string.IsNullOrEmpty(lower) || string.IsNullOrEmpty(word))
        {
            return false;
        }

        // Each occurrence is tried in turn, so in "qrs qr" the first one fails and the second
        // succeeds.
        var start = 0;
        while (start < lower.Length)
        {
            var idx = lower.IndexOf(word, start, StringComparison.Ordinal);
            if (idx < 0)
            {
                return false;
            }

            // A boundary is any character that is not a letter or digit, or the string's edge, so
            // "telephone" does not count as "phone".
            var leftOk = idx == 0 || !char.IsLetterOrDigit(lower[idx - 1]);
            var end = idx + word.Length;
            var rightOk = end >= lower.Length || !char.IsLetterOrDigit(lower[end]);
            if (leftOk && rightOk)
            {
                return true;
            }

            start = idx + 1;
        }

        return false;
    }
}
