namespace SalonCheckin.Configuration;

/// <summary>Cloud speech settings, section "Speech"; without a key and region the Windows engine is used.</summary>
public sealed class AzureSpeechOptions
{
    public string SubscriptionKey { get; set; } = "";
    public string Region { get; set; } = "";
    public string VoiceName { get; set; } = "";
    public string Language { get; set; } = "";
    public bool FallbackToWindows { get; set; } = true;
}
