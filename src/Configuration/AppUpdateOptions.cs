namespace SalonCheckin.Configuration;

/// <summary>
/// Remote update manifest URL and fallback download page.
/// </summary>
public sealed class AppUpdateOptions
{
    public const string SectionName = "AppUpdate";

    public string SideloadUpdateManifestUrl { get; set; } =
        "https://updates.example/downloads/saloncheckin-update.json";

    public string FallbackDownloadPageUrl { get; set; } =
        "https://updates.example/client-checkin.html";

    /// <summary>
    /// Maximum time in seconds to wait for the startup update check.
    /// </summary>
    public int StartupUpdateCheckTimeoutSeconds { get; set; } = 8;
}
