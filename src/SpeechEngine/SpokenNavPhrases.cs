/*
 * Recognises navigation intents in spoken English and Spanish: back, cancel, skip, leaving for
 * later, and a softer leave. Each check normalizes the utterance and each phrase the same way,
 * then looks for whole words or phrase substrings, so contractions, "wanna" and punctuation do not
 * block a match.
 */
using System.Text.RegularExpressions;

namespace SalonCheckin.SpeechEngine;

/// <summary>Natural English/Spanish for navigation (back, cancel, leave-later, etc.).</summary>
internal static class SpokenNavPhrases
{
    public static bool IsBack(string text)
    {
        var t = Normalize(text);
        if (t.Length == 0)
        {
            return false;
        }

        if (ContainsAny(t, "go back", "go-back", "i want to go back", "i wanna go back", "take me back", "send me back", "please go back", "back please"))
        {
            return true;
        }

        // Whole-word match: "back" alone counts, but "backpack" does not.
        return ContainsWord(t, "back");
    }

    public static bool IsCancel(string text)
    {
        var t = Normalize(text);
        if (t.Length == 0)
        {
            return false;
        }

        if (ContainsWord(t, "cancel"))
        {
            return true;
        }

        return ContainsAny(t,
            "never mind", "nevermind", "forget it", "stop scan", "close scan", "exit scan",
            "i want to cancel", "i wanna cancel", "cancel it", "cancel qr", "cancel this");
    }

    public static bool IsSkip(string text)
    {
        var t = Normalize(text);
        if (t.Length == 0)
        {
            return false;
        }

        if (ContainsWord(t, "skip"))
        {
            return true;
        }

        // Answers with no technician preference, such as "whoever" or "first available", also
        // count as skipping.
        return ContainsAny(t,
            "i want to skip", "i wanna skip", "please skip", "just skip", "skip it", "skip this",
            "skip tech", "skip technician", "skip techs", "anyone available", "first available",
            "no preference", "no one", "whoever", "doesnt matter", "doesn't matter");
    }

    public static bool IsBackOrCancel(string text) => IsBack(text) || IsCancel(text);

    /// <summary>User wants to step away — e.g. come back later (not a form back).</summary>
    public static bool IsLeaveLater(string text)
    {
        var t = Normalize(text);
        if (t.Length == 0)
        {
            return false;
        }

        // These phrases force false even when a leave phrase also appears.
        if (ContainsAny(t, "go back", "want to skip", "i want to skip"))
        {
            return false;
        }

        // Phrases are normalized too, so "más tarde" reduces to "m s tarde" exactly as the
        // utterance does, and both Spanish spellings still match.
        return ContainsAny(t,
            "come back later", "come back", "i will come back", "i come back later", "maybe later",
            "not right now", "not now", "have to go", "need to go", "have to leave", "need to leave",
            "i am leaving", "see you later", "another time", "next time",
            "me voy", "mas tarde", "más tarde", "luego vuelvo");
    }

    /// <summary>Casual cancel / leave — not the word "cancel" alone (that is rule-based).</summary>
    public static bool IsSoftLeave(string text)
    {
        var t = Normalize(text);
        if (t.Length == 0)
        {
            return false;
        }

        // The already-normalized text is passed back in, and the leave-later exclusions still
        // apply here.
        if (IsLeaveLater(t))
        {
            return true;
        }

        return ContainsAny(t, "never mind", "nevermind", "forget it");
    }

    private static bool ContainsAny(string t, params string[] phrases)
        => phrases.Any(p => t.Contains(Normalize(p), StringComparison.Ordinal));

    private static bool ContainsWord(string t, string word)
        => Regex.IsMatch(t, $@"\b{Regex.Escape(word)}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static string Normalize(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return string.Empty;
        }

        // Contractions are expanded before punctuation is stripped; otherwise "i'm" would become
        // "i m" and miss phrases written with "i am".
        var t = s.Trim().ToLowerInvariant()
            .Replace("wanna", "want to", StringComparison.Ordinal)
            .Replace("i'm", "i am", StringComparison.Ordinal);
        t = Regex.Replace(t, @"\bim ", "i am ");

        // Anything outside a-z, digits and whitespace, including accented letters, turns into a
        // space.
        return Regex.Replace(t, @"[^a-z0-9\s]", " ").Trim();
    }
}
