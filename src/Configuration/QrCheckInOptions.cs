namespace SalonCheckin.Configuration;

public sealed class QrCheckInOptions
{
    public bool Enabled { get; set; } = true;
    public string SalonId { get; set; } = "sample-salon";
    /// <summary>
    /// Shared with the app that signs the QR codes; set in appsettings.json. While it is blank,
    /// every signed code is refused.
    /// </summary>
    public string SigningSecret { get; set; } = "";
    /// <summary>
    /// Token age is in minutes; the request timeout is in seconds.
    /// </summary>
    public int TokenMaxAgeMinutes { get; set; } = 15;
    public string ValidationEndpoint { get; set; } = "http://localhost:5282/api/checkin/validate-qr";
    public bool PreferServerValidation { get; set; } = true;
    public bool AllowOfflineFallback { get; set; } = true;
    public int RequestTimeoutSeconds { get; set; } = 8;
}
