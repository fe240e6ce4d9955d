/*
 * Extracts a name from raw speech and rejects it when the profanity filter flags it. Sanitize
 * collapses both failure cases to an empty string, while SanitizeWithProfanityCheck keeps them
 * apart so callers can react to profanity separately.
 */
using SalonCheckin.NameDetection;
using SalonCheckin.SpeechEngine.Filters;

namespace SalonCheckin.SpeechEngine.Sanitizers;

public static class NameSanitizer
{
    public static string Sanitize(string raw)
    {
        var name = NameExtractor.Extract(raw);
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        if (ProfanityFilter.Evaluate(name).IsProfane)
        {
            return string.Empty;
        }

        return name;
    }

    public static bool IsValid(string name)
    {
        if (!NameExtractor.IsUsable(name))
        {
            return false;
        }

        return !ProfanityFilter.IsProfane(name);
    }

    public static ProfanityCheckResult SanitizeWithProfanityCheck(string raw)
    {
        var name = NameExtractor.Extract(raw);
        if (string.IsNullOrWhiteSpace(name))
        {
            // Nothing extracted counts as clean with an empty name, not as profane.
            return ProfanityCheckResult.Clean(string.Empty);
        }

        if (ProfanityFilter.Evaluate(name).IsProfane)
        {
            return ProfanityCheckResult.Profane();
        }

        return ProfanityCheckResult.Clean(name);
    }
}
