/*
 * Thin wrapper over the voice sanitizer's phone rules, adding a display format.
 */
using SalonCheckin.VoiceSanitizer;

namespace SalonCheckin.SpeechEngine.Sanitizers;

public static class PhoneSanitizer
{
    public static string Sanitize(string raw) => VoiceSanitizer.PhoneSanitizer.Sanitize(raw);

    public static string Format(string raw)
    {
        var digits = VoiceSanitizer.PhoneSanitizer.Sanitize(raw);
        // Only digits of exactly the required length are grouped three, three, rest; other lengths
        // come back as bare digits.
        return digits.Length == VoiceSanitizer.PhoneSanitizer.RequiredLength
            ? $"({digits[..3]}) {digits[3..6]}-{digits[6..]}"
            : digits;
    }

    public static bool IsValid(string raw) => VoiceSanitizer.PhoneSanitizer.IsValid(raw);

    public static string SanitizeValid(string raw) => VoiceSanitizer.PhoneSanitizer.SanitizeValid(raw);
}
