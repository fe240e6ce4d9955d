namespace SalonCheckin.Services.AppUpdates;

public sealed class AppUpdateCheckResult
{
    public bool UpdateAvailable { get; init; }
    /// <summary>Where the update is downloaded: the manifest's link, else the fallback page.</summary>
    public string DownloadUrl { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}
