/*
 * Describes a recognized speech intent by type, extracted value, confidence and raw text.
 */
namespace SalonCheckin.Models;

public sealed class SpeechIntent
{
    public SpeechIntentType Type { get; init; }
    public string? ExtractedValue { get; init; }
    public double Confidence { get; init; }
    public string RawText { get; init; } = string.Empty;
}
