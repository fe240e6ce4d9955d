using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using SalonCheckin.Configuration;

namespace SalonCheckin.Services.AppUpdates;

/// <summary>
/// Compares the running version with the update manifest ({"version": "1.2.3", "downloadUrl": "…"}).
/// Telling a Store package from a sideloaded one needs the Windows SDK package API, which this target
/// framework lacks, so every packaged install is checked as sideloaded.
/// </summary>
public sealed class AppUpdateCheckService : IAppUpdateCheckService
{
    private const int AppModelErrorNoPackage = 15700;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly AppUpdateOptions _options;

    public AppUpdateCheckService(AppUpdateOptions options) => _options = options;

    public async Task<AppUpdateCheckResult> CheckForUpdatesAsync(
        string sideloadManifestUrl,
        nint ownerWindowHandle,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        var kind = DetectDistribution();
        var current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0);

        var manifestUrl = string.IsNullOrWhiteSpace(sideloadManifestUrl)
            ? _options.SideloadUpdateManifestUrl
            : sideloadManifestUrl;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeout);
            using var http = new HttpClient();
            var json = await http.GetStringAsync(manifestUrl, cts.Token).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions);
            if (manifest is null || !Version.TryParse(manifest.Version, out var latest))
                return Result(kind, current, null, "The update manifest has no version.");

            return Result(kind, current, latest, latest > current ? $"Version {latest} is available." : "This is the latest version.",
                manifest.DownloadUrl);
        }
        catch (Exception ex)
        {
            return Result(kind, current, null, "Update check failed: " + ex.Message);
        }
    }

    private AppUpdateCheckResult Result(
        AppDistributionKind kind, Version current, Version? latest, string message, string? downloadUrl = null) => new()
    {
        Distribution = kind,
        UpdateAvailable = latest is not null && latest > current,
        CurrentVersion = current.ToString(),
        LatestVersion = latest?.ToString() ?? string.Empty,
        DownloadUrl = string.IsNullOrWhiteSpace(downloadUrl) ? _options.FallbackDownloadPageUrl : downloadUrl,
        Message = message
    };

    /// <summary>No package identity means a plain (unpackaged) install.</summary>
    private static AppDistributionKind DetectDistribution()
    {
        var length = 0;
        return GetCurrentPackageFullName(ref length, null) == AppModelErrorNoPackage
            ? AppDistributionKind.Unpackaged
            : AppDistributionKind.SideloadMsix;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);

    private sealed class UpdateManifest
    {
        public string? Version { get; set; }
        public string? DownloadUrl { get; set; }
    }
}
