using System.Text.RegularExpressions;

namespace SalonCheckin.SpeechEngine.Filters;

/// <summary>Screens names (typed or spoken) for offensive words before they are shown, spoken or saved.</summary>
public static class ProfanityFilter
{
    // Whole words only, so a name that merely contains one of these letter runs is not refused.
    private static readonly HashSet<string> Blocked = new(StringComparer.Ordinal)
    {
        "fuck", "fucker", "fucking", "motherfucker", "shit", "bullshit", "bitch", "bastard", "asshole",
        "cunt", "whore", "slut", "dickhead", "piss", "nigger", "faggot",
        "puta", "puto", "pendejo", "pendeja", "mierda", "cabron", "cabrona", "chingada", "verga", "pinche", "culero",
    };

    public static bool IsProfane(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var normalized = text.ToLowerInvariant()
            .Replace('á', 'a').Replace('é', 'e').Replace('í', 'i').Replace('ó', 'o').Replace('ú', 'u');
        return Regex.Split(normalized, @"[^a-z]+").Any(Blocked.Contains);
    }

    public static ProfanityCheckResult Evaluate(string text) =>
        IsProfane(text) ? ProfanityCheckResult.Profane() : ProfanityCheckResult.Clean(text?.Trim() ?? string.Empty);

    public static string RetryMessage(string lang) =>
        lang == "es"
            ? "Intentemos de nuevo. ¿Qué nombre ponemos en su registro?"
            : "Let's try that again. What name should I put on your check-in?";
}
