/*
 * Edits the QR check-in part of the settings. Load copies QrSettings into editable observable
 * properties, Save writes them all back in one UpdateSetting call, and Status reports the outcome.
 * Text fields are trimmed when saved, not when loaded. After saving, the download-QR service's
 * IsVisible is checked so a switched-on QR that still isn't showing gets a warning. EnableCamera
 * only asks the confirm dialog and reports whether access was granted.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Services;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.State;
using SalonCheckin.Views.Dialogs;

namespace SalonCheckin.ViewModels;

public partial class QrSettingsViewModel : PageViewModelBase
{
    private readonly ISettingsService _settings;

    [ObservableProperty] private bool _autoCheckIn;
    [ObservableProperty] private bool _autoServiceSuggestion;
    [ObservableProperty] private bool _autoUpsellSuggestion;
    [ObservableProperty] private string _lookupMode = string.Empty;
    [ObservableProperty] private string _qrPrefix = string.Empty;
    [ObservableProperty] private bool _showClientAppDownloadQr;
    [ObservableProperty] private string _clientAppDownloadPageUrl = string.Empty;
    [ObservableProperty] private string _status = string.Empty;

    /// <summary>The "get the app" QR; it re-renders itself when the settings are saved.</summary>
    public ClientAppDownloadQrService ClientAppQr { get; }

    public QrSettingsViewModel(ISettingsService settings, ClientAppDownloadQrService clientAppQr)
    {
        _settings = settings;
        ClientAppQr = clientAppQr;
        Title = "QR Check-in";
        Subtitle = "QR scanning, the client app download code, and camera access";
    }

    public void Load()
    {
        var q = _settings.Current.QrSettings;
        AutoCheckIn = q.AutoCheckIn;
        AutoServiceSuggestion = q.AutoServiceSuggestion;
        AutoUpsellSuggestion = q.AutoUpsellSuggestion;
        LookupMode = q.LookupMode;
        QrPrefix = q.QrPrefix;
        ShowClientAppDownloadQr = q.ShowClientAppDownloadQr;
        ClientAppDownloadPageUrl = q.ClientAppDownloadPageUrl;
        // Blanked so a message from an earlier visit doesn't greet the admin when the page is
        // reopened.
        Status = string.Empty;
    }

    [RelayCommand]
    private void Save()
    {
        // All fields are written inside one callback so they are applied as a single update; a
        // typed prefix such as "  abc  " is stored as "abc".
        _settings.UpdateSetting(s =>
        {
            s.QrSettings.AutoCheckIn = AutoCheckIn;
            s.QrSettings.AutoServiceSuggestion = AutoServiceSuggestion;
            s.QrSettings.AutoUpsellSuggestion = AutoUpsellSuggestion;
            s.QrSettings.LookupMode = LookupMode.Trim();
            s.QrSettings.QrPrefix = QrPrefix.Trim();
            s.QrSettings.ShowClientAppDownloadQr = ShowClientAppDownloadQr;
            s.QrSettings.ClientAppDownloadPageUrl = ClientAppDownloadPageUrl.Trim();
        });
        Status = ShowClientAppDownloadQr && !ClientAppQr.IsVisible
            ? "Saved. The app link must be a full https:// address for the QR to show."
            : "Saved.";
    }

    /// <summary>
    /// The dialog's bool result only picks the message; nothing here changes the settings.
    /// </summary>
    [RelayCommand]
    private void EnableCamera() =>
        Status = KioskConfirmDialog.TryPromptEnableCamera()
            ? "Camera access enabled for this kiosk."
            : "Camera access not enabled.";

    [RelayCommand]
    private void Back() => App?.TransitionTo(AppState.SettingsDashboard, false);
}
