/*
 * Update check contract that takes a sideload manifest URL, an owner window handle, and a time
 * limit.
 */
namespace SalonCheckin.Services.AppUpdates;

public interface IAppUpdateCheckService
{
    Task<AppUpdateCheckResult> CheckForUpdatesAsync(
        string sideloadManifestUrl,
        nint ownerWindowHandle,
        TimeSpan timeout,
        CancellationToken cancellationToken = default);
}
