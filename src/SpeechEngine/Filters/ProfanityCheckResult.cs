/*
 * Carries the outcome of a name screen: either a kept name or a profane flag with no name.
 */
namespace SalonCheckin.SpeechEngine.Filters;

/// <summary>Result of profanity screening mapped through NameSanitizer.</summary>
public readonly struct ProfanityCheckResult
{
    public bool IsProfane { get; init; }
    public string CleanName { get; init; }

    public static ProfanityCheckResult Clean(string name)
        => new() { IsProfane = false, CleanName = name };

    /// <summary>
    /// Profane results always carry an empty name.
    /// </summary>
    public static ProfanityCheckResult Profane()
        => new() { IsProfane = true, CleanName = string.Empty };
}
