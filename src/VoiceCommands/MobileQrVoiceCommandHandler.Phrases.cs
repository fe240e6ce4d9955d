/*
 * Decides whether a spoken phrase asks for QR or mobile app check-in rather than the name or phone
 * route. A phrase must mention mobile, QR, check-in or scan; then name and phone wording vetoes
 * it, bare check-in is refused, and bare scan needs the word "code".
 */
using System.Text.RegularExpressions;

namespace SalonCheckin.VoiceCommands;

public sealed partial class MobileQrVoiceCommandHandler
{
    internal static bool IsQrVoiceCommand(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Lowercased once so every later Contains check can be ordinal; phrases under three
        // characters are rejected.
        var lower = text.Trim().ToLowerInvariant();
        if (lower.Length < 3)
            return false;

        var mentionsMobile = lower.Contains("mobile", StringComparison.Ordinal);
        // The regex also catches "q r" spoken as separate letters, which the plain Contains
        // misses.
        var mentionsQr = lower.Contains("qr", StringComparison.Ordinal) ||
                         Regex.IsMatch(lower, @"\bq\s*r\b");
        var mentionsCheckIn = lower.Contains("check in", StringComparison.Ordinal) ||
                              lower.Contains("check-in", StringComparison.Ordinal) ||
                              lower.Contains("checkin", StringComparison.Ordinal);
        var mentionsScan = lower.Contains("scan", StringComparison.Ordinal);

        if (!mentionsMobile && !mentionsQr && !mentionsCheckIn && !mentionsScan)
            return false;

        // Checked before the keyword rules, so "check in by phone" gives false though it mentions
        // check-in.
        if (LooksLikePhoneOrNameRoute(lower))
            return false;

        // Generic "check in" should not hijack name/phone routing unless QR/mobile/scan wording is present.
        if (mentionsCheckIn && !mentionsMobile && !mentionsQr && !mentionsScan)
            return false;

        // Scan alone is ambiguous unless a code is mentioned.
        if (mentionsScan && !mentionsMobile && !mentionsQr && !mentionsCheckIn &&
            !lower.Contains("code", StringComparison.Ordinal))
            return false;

        return mentionsMobile || mentionsQr || mentionsScan || mentionsCheckIn;
    }

    private static bool LooksLikePhoneOrNameRoute(string lower)
    {
        if (lower.Contains("by phone", StringComparison.Ordinal) ||
            lower.Contains("by name", StringComparison.Ordinal) ||
            lower.Contains("phone number", StringComparison.Ordinal) ||
            lower.Contains("my name", StringComparison.Ordinal) ||
            lower.Contains("me llamo", StringComparison.Ordinal))
            return true;

        // Phone or name wording without mobile or QR counts as another route. "phone check in" is
        // caught here, while "mobile phone check in" is not.
        if ((lower.Contains("phone", StringComparison.Ordinal) || lower.Contains("name", StringComparison.Ordinal)) &&
            !lower.Contains("mobile", StringComparison.Ordinal) &&
            !lower.Contains("qr", StringComparison.Ordinal) &&
            !Regex.IsMatch(lower, @"\bq\s*r\b"))
        {
            return true;
        }

        return false;
    }
}
