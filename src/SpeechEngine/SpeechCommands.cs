/*
 * Exposes the name extraction and matching helpers from the name detection namespace under the
 * speech engine namespace. It also defines the classified intent that interrupt handling consumes.
 */
using SalonCheckin.NameDetection;
using SalonCheckin.PhoneDetection;
using SalonCheckin.State;
using SalonCheckin.ViewModels;

namespace SalonCheckin.SpeechEngine;

public static class NameExtractor
{
    public static string Extract(string? raw) => SalonCheckin.NameDetection.NameExtractor.Extract(raw);

    public static bool IsUsable(string name) => SalonCheckin.NameDetection.NameExtractor.IsUsable(name);

    public static bool LooksLikeKioskPrompt(string? raw) => SalonCheckin.NameDetection.NameExtractor.LooksLikeKioskPrompt(raw);
}

public static class NameMatcher
{
    public const double AcceptThreshold = 0.85;

    /// <summary>
    /// Mirrors the underlying matcher's result. Accepted is copied from it, not recomputed against
    /// AcceptThreshold.
    /// </summary>
    public readonly record struct MatchResult(string? Name, double Score, bool Accepted);

    public static MatchResult FindBest(string? candidate, IReadOnlyList<string> knownNames)
    {
        var result = SalonCheckin.NameDetection.NameMatcher.FindBest(candidate, knownNames);
        return new MatchResult(result.Name, result.Score, result.Accepted);
    }
}

public sealed class SalonIntent
{
    public SalonIntentKind Kind { get; init; }

    public string RawText { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to English when no language is set.
    /// </summary>
    public string Language { get; init; } = "en";

    public string? ServiceKey { get; init; }

    public string? CategoryKey { get; init; }
}
