/*
 * Keeps the onboarding flags in memory and mirrors them to a JSON file next to the settings file.
 * Reads and updates go through Read and Update under one lock, and Update saves right after each
 * change. File errors are swallowed on both load and save, so the in-memory state decides for the
 * rest of the session. When no readable file exists at construction, the first state comes from
 * whether a Salon ID is already set, and it is written out at once.
 */
using System.Text.Json;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services.Onboarding;

/// <summary>
/// Cloud-account and setup-guide progress, kept in Onboarding.json beside the settings file. An
/// install that already had a Salon ID before this file existed counts as onboarded.
/// </summary>
public sealed class FirstRunOnboardingStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly object _sync = new();
    private readonly string _filePath;
    private readonly State _state;

    public FirstRunOnboardingStore(ISettingsService settings)
    {
        // If the settings path has no directory part, the file name stays relative and resolves
        // against the current working directory.
        _filePath = Path.Combine(
            Path.GetDirectoryName(settings.SettingsFilePath) ?? string.Empty,
            "Onboarding.json");
        var saved = Load();
        // A missing, unreadable or literal-null file counts as absent, so a corrupt file is
        // overwritten with a fresh state derived from the Salon ID.
        _state = saved ?? new State { AccountLinked = !string.IsNullOrWhiteSpace(settings.Current.SalonId) };
        if (saved is null)
            Save();
    }

    /// <summary>True once an account was created or linked; catalog pulls wait for it.</summary>
    public bool IsOnboardingFinished => Read(s => s.AccountLinked);

    /// <summary>No account is linked yet.</summary>
    public bool IsFirstRunSession => !IsOnboardingFinished;

    public bool NeedsSetupGuideBanner => Read(s => s.SetupGuideBegun && !s.SetupGuideDismissed);

    /// <summary>
    /// This depends only on the Salon ID passed in, not on the stored flags, so a blank id shows
    /// the banner even after AccountLinked is set.
    /// </summary>
    public bool NeedsCloudAccountBanner(string? salonId) => string.IsNullOrWhiteSpace(salonId);

    public bool ProfileDone => Read(s => s.ProfileDone);
    public bool StaffDone => Read(s => s.StaffDone);
    public bool ServicesDone => Read(s => s.ServicesDone);
    public bool OptionalDone => Read(s => s.OptionalDone);
    public bool DeskLanTested => Read(s => s.DeskLanTested);
    public bool DeskPrinterTested => Read(s => s.DeskPrinterTested);
    public bool DeskCameraSelected => Read(s => s.DeskCameraSelected);
    public bool DeskWiringDeferred => Read(s => s.DeskWiringDeferred);

    /// <summary>
    /// Ready when all three desk checks passed or the owner deferred them; for example, LAN and
    /// printer tested but no camera selected gives false unless deferred.
    /// </summary>
    public bool IsDeskWiringReady =>
        Read(s => (s.DeskLanTested && s.DeskPrinterTested && s.DeskCameraSelected) || s.DeskWiringDeferred);

    /// <summary>Called when registration or linking finishes: the account exists, the guide starts.</summary>
    public void BeginSetupGuide() => Update(s =>
    {
        s.AccountLinked = true;
        s.SetupGuideBegun = true;
        // Clearing the dismissal means that registering or linking again brings the guide banner
        // back.
        s.SetupGuideDismissed = false;
    });

    public void DismissSetupGuide() => Update(s => s.SetupGuideDismissed = true);

    public void MarkProfileDone() => Update(s => s.ProfileDone = true);
    public void MarkStaffDone() => Update(s => s.StaffDone = true);
    public void MarkServicesDone() => Update(s => s.ServicesDone = true);
    public void MarkOptionalDone() => Update(s => s.OptionalDone = true);
    public void MarkDeskLanTested() => Update(s => s.DeskLanTested = true);
    public void MarkDeskPrinterTested() => Update(s => s.DeskPrinterTested = true);
    public void MarkDeskCameraSelected() => Update(s => s.DeskCameraSelected = true);
    public void MarkDeskWiringDeferred() => Update(s => s.DeskWiringDeferred = true);

    private bool Read(Func<State, bool> read)
    {
        lock (_sync) return read(_state);
    }

    private void Update(Action<State> change)
    {
        lock (_sync) change(_state);
        // Save takes the lock itself and writes the live state object, so the file holds every
        // change made up to that moment.
        Save();
    }

    private State? Load()
    {
        try
        {
            // Properties missing from the file keep State's defaults (false), and the camelCase
            // policy matches names such as accountLinked.
            return File.Exists(_filePath)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(_filePath), JsonOptions)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void Save()
    {
        lock (_sync)
        {
            try
            {
                File.WriteAllText(_filePath, JsonSerializer.Serialize(_state, JsonOptions));
            }
            catch (Exception)
            {
                // Progress is best-effort; the guide can be repeated.
            }
        }
    }

    /// <summary>
    /// All flags start false, and JsonOptions writes them in camelCase.
    /// </summary>
    private sealed class State
    {
        public bool AccountLinked { get; set; }
        public bool SetupGuideBegun { get; set; }
        public bool SetupGuideDismissed { get; set; }
        public bool ProfileDone { get; set; }
        public bool StaffDone { get; set; }
        public bool ServicesDone { get; set; }
        public bool OptionalDone { get; set; }
        public bool DeskLanTested { get; set; }
        public bool DeskPrinterTested { get; set; }
        public bool DeskCameraSelected { get; set; }
        public bool DeskWiringDeferred { get; set; }
    }
}
