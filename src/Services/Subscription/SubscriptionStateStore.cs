/*
 * Caches the subscription profile as indented camelCase JSON in a per-user local application data
 * folder, so the last known state survives restarts and offline periods. Load and Save share one
 * lock, so calls through the same instance never overlap on the file.
 */
using System.IO;
using System.Text.Json;

namespace SalonCheckin.Services.Subscription;

public sealed class SubscriptionStateStore
{
    private readonly string _filePath;
    private readonly object _sync = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// The folder is created at construction, so a store can be built before any profile exists.
    /// </summary>
    public SubscriptionStateStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SalonCheckin");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "subscription-checkin.json");
    }

    public string FilePath => _filePath;

    /// <summary>
    /// A missing file, a JSON null, or any read or parse error all give a new default profile, so a
    /// corrupt cache looks the same as no cache.
    /// </summary>
    public CheckinSubscriptionProfile Load()
    {
        // The lock is held per instance, so it orders calls only through this store object.
        lock (_sync)
        {
            try
            {
                if (!File.Exists(_filePath))
                    return new CheckinSubscriptionProfile();

                return JsonSerializer.Deserialize<CheckinSubscriptionProfile>(File.ReadAllText(_filePath), JsonOptions)
                       ?? new CheckinSubscriptionProfile();
            }
            catch (Exception)
            {
                return new CheckinSubscriptionProfile();
            }
        }
    }

    public void Save(CheckinSubscriptionProfile profile)
    {
        // A null profile throws before the lock is taken; it is not swallowed like write errors.
        ArgumentNullException.ThrowIfNull(profile);
        lock (_sync)
        {
            try
            {
                var directory = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                var json = JsonSerializer.Serialize(profile, JsonOptions);
                File.WriteAllText(_filePath, json);
            }
            catch (Exception)
            {
                // Cache is best-effort; non-critical if offline write fails.
            }
        }
    }
}
