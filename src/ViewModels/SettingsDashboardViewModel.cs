/*
 * Backs the admin settings dashboard. Load decides whether to show a continue-setup banner and a
 * trial-reminder banner, and the relay commands move to each settings page, the setup guide or the
 * billing portal. The constructor only sets the title and subtitle, so banner state stays at its
 * defaults until Load runs. Trial data comes from the workspace profile or, failing that, the
 * subscription coordinator's cache for the trimmed salon ID.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Services.Onboarding;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.Services.Subscription;
using SalonCheckin.State;

namespace SalonCheckin.ViewModels;

public partial class SettingsDashboardViewModel : PageViewModelBase
{
    private readonly ISettingsService _settings;
    private readonly WorkspaceSubscriptionAccess _workspace;
    private readonly CheckinSubscriptionCoordinator _subscription;
    private readonly FirstRunOnboardingStore _firstRun;

    [ObservableProperty]
    private bool _showTrialReminder;

    [ObservableProperty]
    private string _trialReminderText = string.Empty;

    [ObservableProperty]
    private bool _showContinueSetup;

    public SettingsDashboardViewModel(
        ISettingsService settings,
        WorkspaceSubscriptionAccess workspace,
        CheckinSubscriptionCoordinator subscription,
        FirstRunOnboardingStore firstRun)
    {
        _settings = settings;
        _workspace = workspace;
        _subscription = subscription;
        _firstRun = firstRun;
        Title = "Settings";
        Subtitle = "Set up this kiosk now, or come back later. Same Salon ID connects Salon Management.";
    }

    public void Load()
    {
        ShowContinueSetup = _firstRun.NeedsSetupGuideBanner;

        // A missing salon ID becomes an empty string, so the tester check and the cache lookup
        // always receive a non-null, trimmed value.
        var salonId = (_settings.Current.SalonId ?? string.Empty).Trim();
        if (StoreTesterAccounts.IsTesterStore(salonId))
        {
            // Tester stores never see the reminder, and the text is cleared so stale wording from
            // an earlier Load does not linger.
            ShowTrialReminder = false;
            TrialReminderText = string.Empty;
            return;
        }

        // The live workspace profile takes precedence, and the cached profile is used only when it
        // is null.
        var profile = _workspace.Profile ?? _subscription.LoadCached(salonId);
        if (profile is null || !SubscriptionAccessRules.IsWithinTrialPeriod(profile))
        {
            ShowTrialReminder = false;
            TrialReminderText = string.Empty;
            return;
        }

        // Partial days round up, so 6.2 days remaining shows 7 and takes the "ending soon"
        // wording. Math.Max keeps the count at 1 or more, so a trial in its final hours never
        // reads 0.
        var daysLeft = Math.Max(1, (int)Math.Ceiling((profile.TrialEndsAtUtc - DateTime.UtcNow).TotalDays));
        // "d" gives the short date pattern of the current culture, after conversion to local time.
        var endLocal = profile.TrialEndsAtUtc.ToLocalTime().ToString("d");
        ShowTrialReminder = true;
        TrialReminderText = daysLeft <= 7
            ? $"Trial ending soon — {daysLeft} day(s) left (until {endLocal}). Subscribe to keep this kiosk unlocked."
            : $"Free trial — {daysLeft} day(s) left (until {endLocal}). Subscribe anytime at salonvendor.example.";
    }

    /// <summary>
    /// Each navigation command adds to history so Back returns here, and does nothing while App is
    /// null.
    /// </summary>
    [RelayCommand]
    private void OpenSalonInfo() => App?.TransitionTo(AppState.SalonInfo, addToHistory: true);

    [RelayCommand]
    private void OpenCategories() => App?.TransitionTo(AppState.CategoryManagement, addToHistory: true);

    [RelayCommand]
    private void OpenServices() => App?.TransitionTo(AppState.ServiceManagement, addToHistory: true);

    [RelayCommand]
    private void OpenUpsells() => App?.TransitionTo(AppState.UpsellManagement, addToHistory: true);

    [RelayCommand]
    private void OpenTechnicians() => App?.TransitionTo(AppState.TechnicianManagement, addToHistory: true);

    [RelayCommand]
    private void OpenVoice() => App?.TransitionTo(AppState.VoiceSettings, addToHistory: true);

    [RelayCommand]
    private void OpenQr() => App?.TransitionTo(AppState.QrSettings, addToHistory: true);

    [RelayCommand]
    private void OpenDiagnostics() => App?.TransitionTo(AppState.Diagnostics, addToHistory: true);

    [RelayCommand]
    private void OpenSystem() => App?.TransitionTo(AppState.SystemSettings, addToHistory: true);

    [RelayCommand]
    private void OpenSetupGuide() => App?.OpenSetupGuide();

    [RelayCommand]
    private void Exit() => App?.ExitAdmin();

    /// <summary>
    /// Only the workspace profile's URL is passed. It is null when no workspace profile is loaded,
    /// even if Load found a cached one.
    /// </summary>
    [RelayCommand]
    private void OpenBilling() => _subscription.OpenBillingPortal(_workspace.Profile?.BillingPortalUrl);
}
