using System.Text.Json;

namespace SalonCheckin.Services.Onboarding;

public sealed record DeviceIdentity(string StoreId, string DeviceId, string MachineName);

/// <summary>
/// One device id per salon for this kiosk, kept in device-identity.json so the cloud counts the
/// same kiosk once against the plan's device limit.
/// </summary>
public sealed class DeviceIdentityService
{
    private readonly object _sync = new();
    private readonly string _filePath;

    public DeviceIdentityService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SalonCheckin");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "device-identity.json");
    }

    public DeviceIdentity LoadOrCreate(string storeId)
    {
        var key = (storeId ?? string.Empty).Trim().ToLowerInvariant();
        lock (_sync)
        {
            Dictionary<string, string> ids;
            try
            {
                ids = File.Exists(_filePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_filePath)) ?? new()
                    : new();
            }
            catch (Exception)
            {
                ids = new();
            }

            if (!ids.TryGetValue(key, out var deviceId) || string.IsNullOrWhiteSpace(deviceId))
            {
                deviceId = Guid.NewGuid().ToString("N");
                ids[key] = deviceId;
                try
                {
                    File.WriteAllText(_filePath, JsonSerializer.Serialize(ids));
                }
                catch (Exception)
                {
                    // A new id next time only costs one more device registration.
                }
            }

            return new DeviceIdentity((storeId ?? string.Empty).Trim(), deviceId, Environment.MachineName);
        }
    }
}
