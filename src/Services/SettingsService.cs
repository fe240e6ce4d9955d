using System.IO;
using System.Text.Json;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services;

/// <summary>
/// Loads, saves, and manages all kiosk configuration settings.
/// Stores data as a JSON file in the current user's AppData folder.
/// Provides safe defaults when the file doesn't exist yet.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    private readonly object _sync = new();
    private KioskSettings  _current;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented         = true,
        PropertyNamingPolicy  = JsonNamingPolicy.CamelCase,
    };

    public string          SettingsFilePath { get; }
    public KioskSettings   Current
    {
        // Returns the shared live instance, not a copy; callers that mutate it directly bypass the
        // lock and the save.
        get { lock (_sync) return _current; }
    }

    public event EventHandler? SettingsChanged;

    public SettingsService()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SalonCheckin");
        Directory.CreateDirectory(folder);
        SettingsFilePath = Path.Combine(folder, "Settings.json");
        // Loading in the constructor guarantees Current is non-null and the clock is set before
        // first use.
        _current = LoadSettings();
    }

    // ── load / save ───────────────────────────────────────────────────────

    public KioskSettings LoadSettings()
    {
        lock (_sync)
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    var json     = File.ReadAllText(SettingsFilePath);
                    // Deserialize returns null for a literal "null" document; that case and any
                    // read or parse exception both fall through to fresh defaults, which then
                    // overwrite the file (an unreadable one is first kept aside).
                    var loaded   = JsonSerializer.Deserialize<KioskSettings>(json, JsonOptions);
                    if (loaded is not null)
                    {
                        EnsureDefaults(loaded);
                        _current = loaded;
                        SalonClock.Use(_current.TimeZoneId);
                        return _current;
                    }
                }
            }
            catch (Exception)
            {
                // Fall through to defaults — never crash on a bad settings file — but keep the file
                // beside them first, so its categories, services, technicians and PINs are not lost.
                File.Copy(SettingsFilePath, SettingsFilePath + ".bad", overwrite: true);
            }

            // Reached when the file is missing, unreadable, or null, so existing settings are
            // replaced and persisted here; an unreadable file was copied to Settings.json.bad.
            _current = CreateDefaultSettings();
            // Centralize on the salon's wall time.
            SalonClock.Use(_current.TimeZoneId);
            // A write failure here, like a failed copy above, escapes as IOException, so a
            // constructor call can throw when the folder is not writable.
            SaveSettingsUnlocked();
            return _current;
        }
    }

    public void SaveSettings()
    {
        lock (_sync)
        {
            SaveSettingsUnlocked();
        }
        // Raised after the lock is released; unlike UpdateSetting this saves without re-applying
        // the time zone.
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void UpdateSetting(Action<KioskSettings> update)
    {
        lock (_sync)
        {
            update(_current);
            // Re-applied after every mutation so a changed TimeZoneId takes effect before
            // listeners hear of it; the event fires outside the lock so handlers can call back
            // into this service without holding _sync.
            SalonClock.Use(_current.TimeZoneId);
            SaveSettingsUnlocked();
        }
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    // ── category CRUD ─────────────────────────────────────────────────────

    public void UpdateCategory(CategoryDefinition category) =>
        UpdateSetting(s =>
        {
            // Upsert by Id: replaces the first match in place, keeping list order, or appends when
            // none matches; later duplicates with the same Id are left untouched.
            var idx = s.Categories.FindIndex(c => c.Id == category.Id);
            if (idx >= 0) s.Categories[idx] = category;
            else          s.Categories.Add(category);
        });

    public void UpdateService(ServiceDefinition service) =>
        UpdateSetting(s =>
        {
            var idx = s.Services.FindIndex(x => x.Id == service.Id);
            if (idx >= 0) s.Services[idx] = service;
            else          s.Services.Add(service);
        });

    public void UpdateUpsell(UpsellDefinition upsell) =>
        UpdateSetting(s =>
        {
            var idx = s.Upsells.FindIndex(x => x.Id == upsell.Id);
            if (idx >= 0) s.Upsells[idx] = upsell;
            else          s.Upsells.Add(upsell);
        });

    public void UpdateTechnician(TechnicianDefinition technician) =>
        UpdateSetting(s =>
        {
            var idx = s.Technicians.FindIndex(x => x.Id == technician.Id);
            if (idx >= 0) s.Technicians[idx] = technician;
            else          s.Technicians.Add(technician);
        });

    /// <summary>
    /// Removes every entry with this Id; an unknown Id removes nothing but still saves and raises
    /// SettingsChanged.
    /// </summary>
    public void DeleteCategory(string id) =>
        UpdateSetting(s => s.Categories.RemoveAll(c => c.Id == id));

    public void DeleteService(string id) =>
        UpdateSetting(s => s.Services.RemoveAll(x => x.Id == id));

    public void DeleteUpsell(string id) =>
        UpdateSetting(s => s.Upsells.RemoveAll(x => x.Id == id));

    public void DeleteTechnician(string id) =>
        UpdateSetting(s => s.Technicians.RemoveAll(x => x.Id == id));

    // ── error log ─────────────────────────────────────────────────────────

    public void AppendErrorLog(string message) =>
        UpdateSetting(s =>
        {
            s.ErrorLogs.Insert(0, $"{DateTime.Now:g} — {message}");
            // Newest entries sit at index 0, so trimming from index 100 drops the oldest; e.g. 101
            // entries after the insert removes one, keeping 100.
            if (s.ErrorLogs.Count > 100) s.ErrorLogs.RemoveRange(100, s.ErrorLogs.Count - 100);
        });

    public void ClearErrorLogs() =>
        UpdateSetting(s => s.ErrorLogs.Clear());

    // ── private ───────────────────────────────────────────────────────────

    private void SaveSettingsUnlocked()
    {
        try
        {
            var json = JsonSerializer.Serialize(_current, JsonOptions);
            File.WriteAllText(SettingsFilePath, json);
        }
        catch (Exception ex)
        {
            // Wraps every serialize or write failure in IOException with the path, keeping the
            // original as the inner exception.
            throw new IOException($"Could not write {SettingsFilePath}: {ex.Message}", ex);
        }
    }

    private static void EnsureDefaults(KioskSettings s)
    {
        s.VoiceSettings     ??= new VoiceSettings();
        s.QrSettings        ??= new QrSettings();
        s.PrinterSettings   ??= new PrinterSettings();
        s.PcPower           ??= new PcPowerSettings();
        // Zero or negative values count as missing and are reset, so these settings can never be
        // stored as non-positive.
        if (s.PcPower.WarningMinutes   <= 0)  s.PcPower.WarningMinutes   = 5;
        if (s.PcPower.PostponeMinutes  <= 0)  s.PcPower.PostponeMinutes  = 15;
        if (string.IsNullOrWhiteSpace(s.PcPower.ScheduledShutdownTime))
            s.PcPower.ScheduledShutdownTime = "9:00 PM";
        if (string.IsNullOrWhiteSpace(s.PcPower.ScheduledWakeTime))
            s.PcPower.ScheduledWakeTime = "8:45 AM";
        if (string.IsNullOrWhiteSpace(s.PcPower.PowerOffMode))
            s.PcPower.PowerOffMode = "Sleep";
        if (s.PrinterSettings.TicketWidth    <= 0)  s.PrinterSettings.TicketWidth    = 280;
        if (s.PrinterSettings.FontSize       <= 0)  s.PrinterSettings.FontSize       = 14;
        if (s.PrinterSettings.BarcodeHeight  <= 0)  s.PrinterSettings.BarcodeHeight  = 80;
        s.Categories         ??= [];
        s.Services           ??= [];
        s.Upsells            ??= [];
        s.Technicians        ??= [];
        s.TurnEngine         ??= new TurnEngineSettings();
        s.ErrorLogs          ??= [];
        if (string.IsNullOrWhiteSpace(s.AdminPin))   s.AdminPin   = "1234";
        if (s.LanPort <= 0)                         s.LanPort    = 5283;
        // Must follow the AdminPin default so an empty LanPin inherits a non-blank PIN rather than
        // a blank one.
        if (string.IsNullOrWhiteSpace(s.LanPin))     s.LanPin     = s.AdminPin;
        if (string.IsNullOrWhiteSpace(s.SalonName))  s.SalonName  = "My Salon";
        if (string.IsNullOrWhiteSpace(s.SalonHours)) s.SalonHours = "Mon–Sat 9:00 AM – 7:00 PM";
        s.SalonId            ??= string.Empty;
        // Safety: a setup marked inactive never engages the lock, no matter
        // what the flag holds (covers partial/corrupt setup state).
        if (!s.KioskLockConfigured) s.KioskLockEnabled = false;
    }

    public static KioskSettings CreateDefaultSettings() => new()
    {
        AdminPin       = "1234",
        LanPin         = "1234",
        SalonName      = "My Salon",
        SalonId        = "",
        SalonPhone     = "",
        SalonAddress   = "",
        SalonHours     = "Mon–Sat 9:00 AM – 7:00 PM",
        WelcomeMessage = "Hi, welcome. How would you like to check in today?",
        Categories     = [],
        Services       = [],
        Upsells        = [],
        Technicians    = [],
        VoiceSettings  = new(),
        QrSettings     = new(),
        PrinterSettings= new(),
        PcPower        = new(),
    };
}
