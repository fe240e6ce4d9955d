/*
 * Edits the salon's profile fields and shows its subscription and SMS credit state for the
 * settings screen. Load copies the stored settings into bindable properties while a loading flag
 * stops name edits from regenerating the Salon ID. Save writes the trimmed fields back, pushes the
 * resulting ID into the POS API and QR check-in options, and then syncs the subscription for that
 * ID. The subscription texts are rebuilt from the workspace profile, or from the coordinator's
 * profile when the workspace has none. Tester-store IDs skip ID generation and get fixed Pro
 * texts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SalonCheckin.Configuration;
using SalonCheckin.Helpers;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.Services.Onboarding;
using SalonCheckin.Services.Subscription;
using SalonCheckin.State;

namespace SalonCheckin.ViewModels;

public partial class SalonInfoViewModel : PageViewModelBase
{
    private readonly ISettingsService _settings;
    private readonly SalonCheckinPosApiOptions _posApiOptions;
    private readonly QrCheckInOptions _qrOptions;
    private readonly CheckinSubscriptionCoordinator _subscription;
    private readonly WorkspaceSubscriptionAccess _workspace;
    private readonly FirstRunOnboardingStore _firstRun;
    private readonly CloudSessionStore _cloudSession;
    private readonly SmsStoreWalletClient _smsWallet;
    /// <summary>
    /// True only while Load copies settings into properties, so OnSalonNameChanged ignores those
    /// assignments.
    /// </summary>
    private bool _loading;

    [ObservableProperty]
    private string _salonName = string.Empty;

    [ObservableProperty]
    private string _salonId = string.Empty;

    [ObservableProperty]
    private string _salonPhone = string.Empty;

    [ObservableProperty]
    private string _salonAddress = string.Empty;

    [ObservableProperty]
    private string _salonHours = string.Empty;

    [ObservableProperty]
    private string _logoPath = string.Empty;

    [ObservableProperty]
    private string _welcomeMessage = string.Empty;

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private string _subscriptionPlanText = string.Empty;

    [ObservableProperty]
    private string _subscriptionStatusText = string.Empty;

    [ObservableProperty]
    private string _subscriptionDetailText = string.Empty;

    /// <summary>
    /// The initial text matches the one RefreshSmsCreditAsync shows when there is no auth token.
    /// </summary>
    [ObservableProperty]
    private string _smsCreditUsageSummary = "Sign in with a cloud account to view SMS credits.";

    [ObservableProperty]
    private bool _showCloudSetupBanner;

    [ObservableProperty]
    private string _cloudSetupBannerText = string.Empty;

    [ObservableProperty]
    private bool _showTrialReminder;

    [ObservableProperty]
    private string _trialReminderText = string.Empty;

    public SalonInfoViewModel(
        ISettingsService settings,
        SalonCheckinPosApiOptions posApiOptions,
        QrCheckInOptions qrOptions,
        CheckinSubscriptionCoordinator subscription,
        WorkspaceSubscriptionAccess workspace,
        FirstRunOnboardingStore firstRun,
        CloudSessionStore cloudSession,
        SmsStoreWalletClient smsWallet)
    {
        _settings = settings;
        _posApiOptions = posApiOptions;
        _qrOptions = qrOptions;
        _subscription = subscription;
        _workspace = workspace;
        _firstRun = firstRun;
        _cloudSession = cloudSession;
        _smsWallet = smsWallet;
        Title = "Salon Information";
        Subtitle = "Name, phone, address, and the Salon ID used to pair Management later";
    }

    /// <summary>
    /// SalonName is set before SalonId. Because the flag is set, the name assignment does not
    /// change the ID. RefreshSubscriptionUi runs only after SalonId is set because it reads SalonId
    /// for the tester check.
    /// </summary>
    public void Load()
    {
        _loading = true;
        try
        {
            var s = _settings.Current;
            SalonName = s.SalonName;
            // A blank stored ID is replaced by one built from the salon name for display. It is
            // not persisted until Save.
            SalonId = string.IsNullOrWhiteSpace(s.SalonId)
                ? SalonIdGenerator.FromSalonName(s.SalonName)
                : s.SalonId.Trim();
            SalonPhone = s.SalonPhone;
            SalonAddress = s.SalonAddress;
            SalonHours = s.SalonHours;
            LogoPath = s.LogoPath;
            WelcomeMessage = s.WelcomeMessage;
            Status = string.Empty;
            RefreshSubscriptionUi();
            // Fire-and-forget: the method catches its own exceptions, and the wallet text appears
            // when the call completes.
            _ = RefreshSmsCreditAsync();
            // This reads the stored ID, not the one just generated. So a salon with no saved ID
            // still gets the banner even though the field shows a generated ID.
            ShowCloudSetupBanner = _firstRun.NeedsCloudAccountBanner(s.SalonId);
            CloudSetupBannerText = ShowCloudSetupBanner
                ? "No Salon ID yet. Register a new account or link the ID from Salon Management."
                : string.Empty;
        }
        finally
        {
            _loading = false;
        }
    }

    partial void OnSalonNameChanged(string value)
    {
        if (_loading)
        {
            return;
        }

        // A tester-store ID is kept as typed, so renaming the salon never replaces it.
        if (StoreTesterAccounts.IsTesterStore(SalonId))
        {
            return;
        }

        // The new name, the current ID and the IDs held in the options and settings are passed in.
        // The result becomes the shown ID.
        SalonId = SalonIdGenerator.EnsureForSalonName(value, SalonId, ExistingSalonIdsForUniqueness());
    }

    [RelayCommand]
    private void BrowseLogo()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp",
            Title = "Select salon logo"
        };

        if (dialog.ShowDialog() == true)
        {
            LogoPath = dialog.FileName;
        }
    }
    [RelayCommand]
    private async Task Save()
    {
        var name = SalonName.Trim();
        // A null SalonId is treated as empty, so Trim cannot throw.
        var id = (SalonId ?? string.Empty).Trim();
        if (!StoreTesterAccounts.IsTesterStore(id))
        {
            // ExistingSalonIdsForUniqueness is read here, before UpdateSetting, so it yields the
            // previously saved ID values, not the new one.
            id = SalonIdGenerator.EnsureForSalonName(name, id, ExistingSalonIdsForUniqueness());
        }

        SalonId = id;
        _settings.UpdateSetting(s =>
        {
            s.SalonName = name;
            s.SalonId = id;
            s.SalonPhone = SalonPhone.Trim();
            s.SalonAddress = SalonAddress.Trim();
            s.SalonHours = SalonHours.Trim();
            s.LogoPath = LogoPath.Trim();
            s.WelcomeMessage = WelcomeMessage.Trim();
        });

        // Both option objects get the same ID right after persisting, so later POS and QR calls
        // use the saved ID without reloading settings.
        _posApiOptions.SalonId = id;
        _qrOptions.SalonId = id;

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the property updates after it
            // need. Any sync exception is swallowed, so a failed sync still shows the save status.
            await _subscription.SyncAsync(id).ConfigureAwait(true);
        }
        catch
        {
            // Sync failure should not block local salon info save.
        }

        RefreshSubscriptionUi();
        App?.ApplySalonBranding();
        Status = StoreTesterAccounts.IsTesterStore(id)
            ? "Saved. Microsoft Store tester — Pro (no billing)."
            : $"Saved. SalonId: {id}";
    }


    [RelayCommand]
    private async Task RefreshSubscriptionAsync()
    {
        var salonId = (SalonId ?? string.Empty).Trim();
        // Unlike Save, nothing catches a failure here, and the status text is left unchanged when
        // SyncAsync throws.
        await _subscription.SyncAsync(salonId).ConfigureAwait(true);
        RefreshSubscriptionUi();
        Status = StoreTesterAccounts.IsTesterStore(salonId)
            ? "Microsoft Store tester — Pro (no billing)"
            : "Subscription refreshed.";
    }

    [RelayCommand]
    private void OpenBilling()
    {
        try
        {
            // A null workspace profile passes a null URL to the coordinator. Any exception it
            // throws becomes a status message.
            _subscription.OpenBillingPortal(_workspace.Profile?.BillingPortalUrl);
        }
        catch
        {
            Status = "Could not open billing portal.";
        }
    }

    [RelayCommand]
    private async Task RefreshSmsCreditAsync()
    {
        try
        {
            var token = _cloudSession.AuthToken;
            if (string.IsNullOrWhiteSpace(token))
            {
                SmsCreditUsageSummary = "Sign in with a cloud account to view SMS credits.";
                return;
            }

            // A null wallet and a thrown exception are handled differently. Null shows a
            // connection message, while an exception keeps whatever summary was shown before.
            var wallet = await _smsWallet.GetWalletAsync(token).ConfigureAwait(true);
            if (wallet is null)
            {
                SmsCreditUsageSummary = "Unable to load SMS wallet. Check connection and try again.";
                return;
            }

            SmsCreditUsageSummary =
                $"Credits remaining: {wallet.CreditsRemaining:N0} · Purchased: {wallet.TotalPurchased:N0} · Sent: {wallet.TotalSent:N0}";
        }
        catch
        {
            // Keep previous value.
        }
    }

    [RelayCommand]
    private void BuySmsCredit()
    {
        try
        {
            _subscription.OpenSmsPurchasePortal();
        }
        catch
        {
            Status = "Could not open SMS purchase page.";
        }
    }

    [RelayCommand]
    private void OpenCloudRegister()
    {
        App?.TransitionTo(AppState.CloudRegister);
    }

    [RelayCommand]
    private void OpenDailyCheckIns()
    {
        // Admin mode is entered before the transition, so the page is already in that mode when it
        // is shown.
        App?.DailyCheckInsPage.EnterAdminMode();
        App?.TransitionTo(AppState.DailyCheckIns);
    }

    [RelayCommand]
    private void Cancel()
    {
        App?.TransitionTo(AppState.SettingsDashboard);
    }

    [RelayCommand]
    private void Back()
    {
        App?.TransitionTo(AppState.SettingsDashboard);
    }

    /// <summary>
    /// Tester IDs return early with fixed texts. They never touch the profile or the trial
    /// reminder, so the reminder keeps any earlier value.
    /// </summary>
    private void RefreshSubscriptionUi()
    {
        var salonId = (SalonId ?? string.Empty).Trim();
        if (StoreTesterAccounts.IsTesterStore(salonId))
        {
            SubscriptionPlanText = "Plan: Pro";
            SubscriptionStatusText = "Microsoft Store tester — Pro (no billing)";
            SubscriptionDetailText = "Salon ID MSSTORE unlocks full check-in for Store certification.";
            return;
        }

        // The workspace profile wins over the coordinator's cached profile when both exist.
        var p = _workspace.Profile ?? _subscription.CurrentProfile;
        var planLabel = SubscriptionPayloadMapper.GetDisplayPlanLabel(p);
        SubscriptionPlanText = "Plan: " + planLabel;
        var statusLabel = SubscriptionPayloadMapper.GetDisplayStatusLabel(p);
        SubscriptionStatusText = string.IsNullOrWhiteSpace(statusLabel) ? "Status: not synced" : "Status: " + statusLabel;

        // The reminder is cleared first so it disappears once the trial is over.
        ShowTrialReminder = false;
        TrialReminderText = string.Empty;
        if (SubscriptionAccessRules.IsWithinTrialPeriod(p))
        {
            // Partial days round up, with a floor of 1. For example, 2.3 days left shows 3, 0.2
            // shows 1, and 7.0 shows 7 and so takes the "ending soon" text, while 7.1 shows 8.
            var days = Math.Max(1, (int)Math.Ceiling((p!.TrialEndsAtUtc - DateTime.UtcNow).TotalDays));
            var endLocal = p.TrialEndsAtUtc.ToLocalTime().ToString("d");
            SubscriptionStatusText += $" · Trial: {days} day(s) left (until {endLocal})";
            ShowTrialReminder = true;
            TrialReminderText = days <= 7
                ? $"Trial ending soon — {days} day(s) left. Subscribe at salonvendor.example to keep check-in unlocked."
                : $"Free trial — {days} day(s) left (until {endLocal}). Subscribe anytime so this kiosk stays unlocked after the trial.";
        }

        var kiosks = p.UnlimitedDevices
            ? "unlimited kiosks"
            : $"{p.DevicesAllowed} kiosk(s)";

        SubscriptionDetailText = kiosks + " · Billing: salonvendor.example";
        // Read-only takes precedence: a read-only check-in never gets the "Subscribe to unlock"
        // suffix.
        if (_workspace.IsCheckinReadOnly)
        {
            SubscriptionDetailText += " · View-only until renew.";
        }
        else if (_workspace.Checkin == FeatureAccessMode.Denied)
        {
            SubscriptionDetailText += " · Subscribe to unlock.";
        }
    }
    /// <summary>
    /// The IDs are read lazily on each enumeration and may include nulls or repeats of the same ID.
    /// </summary>
    private IEnumerable<string?> ExistingSalonIdsForUniqueness()
    {
        yield return _posApiOptions.SalonId;
        yield return _qrOptions.SalonId;
        yield return _settings.Current.SalonId;
    }
}
