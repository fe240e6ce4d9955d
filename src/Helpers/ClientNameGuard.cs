using System;
using System.Collections.Generic;
using System.Linq;
using SalonCheckin.SpeechEngine.Filters;

namespace SalonCheckin.Helpers;

/// <summary>
/// Decides whether a client name looks like a real human name rather than a
/// filler value or a phrase a customer never meant to say as their name.
/// </summary>
public static class ClientNameGuard
{
    private static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "guest", "unknown", "customer", "walk-in", "walkin", "n/a", "na", "none", "test",
        "new client", "new customer", "there",
    };

    /// <summary>
    /// Words/clauses that must not appear in a client name.
    /// </summary>
    private static readonly string[] JunkPhrases =
    {
        "please", "choose", "service", "pedicure", "manicure", "birthday", "skip",
        "welcome", "check in", "check-in", "suck", "fucking", "listening", "speak",
        "thank you", "optional", "promotion",
    };

    public static bool IsUsable(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;

        var text = name.Trim();
        // Length is measured after trimming; 2 to 40 characters are allowed.
        if (text.Length is < 2 or > 40)
            return false;
        if (!text.Any(char.IsLetter))
            return false;
        if (Placeholders.Contains(text))
            return false;
        if (text.StartsWith("Customer ", StringComparison.OrdinalIgnoreCase))
            return false;

        if (ProfanityFilter.IsProfane(text))
            return false;

        // More than four words reads as a sentence, not a name.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 4)
            return false;

        // Junk is matched as a substring, so a name containing one of these words, such as
        // "Skipper", is rejected.
        var lower = text.ToLowerInvariant();
        foreach (var junk in JunkPhrases)
        {
            if (lower.Contains(junk, StringComparison.Ordinal))
                return false;
        }

        return true;
    }

    public static bool IsPlaceholder(string? name) => !IsUsable(name);

    /// <summary>
    /// Prefer an existing usable name; otherwise a usable incoming name. If both
    /// are usable and differ, the incoming value wins only when it is a
    /// longer/refined version of the existing one (e.g. first name → full name).
    /// Otherwise the original stays so a greeting is not flipped mid-turn.
    /// </summary>
    public static string? Resolve(string? existing, string? incoming)
    {
        var existingUsable = IsUsable(existing);
        var incomingUsable = IsUsable(incoming);

        // A match that differs only by case keeps the existing spelling.
        if (existingUsable && incomingUsable
            && string.Equals(existing!.Trim(), incoming!.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return existing.Trim();
        }

        if (existingUsable && incomingUsable && IsRefinement(existing!, incoming!))
            return incoming!.Trim();

        if (existingUsable) return existing!.Trim();
        if (incomingUsable) return incoming!.Trim();

        // If neither name is usable, the existing raw text wins over the incoming text. The result
        // is never null; "" is returned when both are empty.
        if (!string.IsNullOrWhiteSpace(existing))
            return existing.Trim();

        return (incoming ?? "").Trim();
    }

    private static bool IsRefinement(string existing, string incoming)
    {
        var ex = existing.Trim();
        var inc = incoming.Trim();
        // Only a strictly longer incoming name can refine. For example, "Ann" to "Ann Lee"
        // refines, but equal length does not.
        if (inc.Length <= ex.Length)
            return false;
        return inc.StartsWith(ex, StringComparison.OrdinalIgnoreCase)
            || $" {inc} ".Contains($" {ex} ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Best usable name from a candidate list, or null.
    /// </summary>
    public static string? BestOf(params string?[] candidates)
    {
        // The first usable candidate wins, so callers pass candidates in order of preference.
        foreach (var c in candidates)
        {
            if (IsUsable(c))
                return c!.Trim();
        }
        return null;
    }
}
