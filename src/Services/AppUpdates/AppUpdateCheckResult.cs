namespace SalonCheckin.Services.AppUpdates;

public sealed class AppUpdateCheckResult
{
    public AppDistributionKind Distribution { get; init; }
    public bool UpdateAvailable { get; init; }
    public string CurrentVersion { get; init; } = string.Empty;
    public string LatestVersion { get; init; } = string.Empty;
    /// <summary>Where the update is downloaded: the manifest's link, else the fallback page.</summary>
    public string DownloadUrl { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}
