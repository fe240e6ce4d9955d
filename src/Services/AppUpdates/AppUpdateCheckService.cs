/*
 * Reads the version of the entry assembly, downloads a small JSON manifest and reports whether the
 * manifest's version is newer. The manifest URL comes from the caller or, when that is blank, from
 * the configured options. Result puts in the download link, falling back to the configured page.
 * Download, timeout, cancellation and parse errors become an "unavailable" result carrying the
 * exception message, so they never reach the caller as exceptions.
 */
using System.Reflection;
using System.Text.Json;
using SalonCheckin.Configuration;

namespace SalonCheckin.Services.AppUpdates;

/// <summary>
/// Compares the running version with the update manifest ({"version": "1.2.3", "downloadUrl": "…"}).
/// Telling a Store package from a sideloaded one needs the Windows SDK package API, which this target
/// framework lacks, so every install is checked against the manifest.
/// </summary>
public sealed class AppUpdateCheckService : IAppUpdateCheckService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly AppUpdateOptions _options;

    public AppUpdateCheckService(AppUpdateOptions options) => _options = options;

    public async Task<AppUpdateCheckResult> CheckForUpdatesAsync(
        string sideloadManifestUrl,
        nint ownerWindowHandle,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // With no entry assembly or no version, 1.0 is assumed, so a manifest version such as
        // 1.2.3 then reports an update.
        var current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0);

        var manifestUrl = string.IsNullOrWhiteSpace(sideloadManifestUrl)
            ? _options.SideloadUpdateManifestUrl
            : sideloadManifestUrl;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source ends the download when the caller cancels or the timeout elapses,
            // whichever comes first; both end up in the catch below.
            cts.CancelAfter(timeout);
            using var http = new HttpClient();
            var json = await http.GetStringAsync(manifestUrl, cts.Token).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions);
            if (manifest is null || !Version.TryParse(manifest.Version, out var latest))
                return Result(false, "The update manifest has no version.");

            // Version compares component by component, so 1.10.0 counts as newer than 1.9.5,
            // unlike string order.
            var newer = latest > current;
            return Result(newer, newer ? $"Version {latest} is available." : "This is the latest version.", manifest.DownloadUrl);
        }
        catch (Exception ex)
        {
            return Result(false, "Update check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// A null or blank download link is replaced by the fallback page, so every result carries a
    /// URL, failures included.
    /// </summary>
    private AppUpdateCheckResult Result(bool updateAvailable, string message, string? downloadUrl = null) => new()
    {
        UpdateAvailable = updateAvailable,
        DownloadUrl = string.IsNullOrWhiteSpace(downloadUrl) ? _options.FallbackDownloadPageUrl : downloadUrl,
        Message = message
    };

    private sealed class UpdateManifest
    {
        public string? Version { get; set; }
        public string? DownloadUrl { get; set; }
    }
}
