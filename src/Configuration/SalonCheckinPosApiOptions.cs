namespace SalonCheckin.Configuration;

public sealed class SalonCheckinPosApiOptions
{
    public const string SectionName = "SalonCheckinApi";

    /// <summary>Base URL with no trailing slash.</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>Salon ID for POS API calls (QrCheckIn:SalonId fallback if empty).</summary>
    public string SalonId { get; set; } = "";

    public int RequestTimeoutSeconds { get; set; } = 15;
}
