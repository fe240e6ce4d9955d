/*
 * Page view models for the voice settings screen and the welcome screen. On Load, the voice
 * settings model copies the stored voice settings into observable properties that the page can
 * edit. On Save, it writes them back through the settings service, copies the voice name and a
 * language code into the shared speech options, and then asks the app to apply them. The other
 * commands only call navigation methods on App and do nothing when App is null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Configuration;
using SalonCheckin.Helpers;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.State;

namespace SalonCheckin.ViewModels;

public partial class VoiceSettingsViewModel : PageViewModelBase
{
    private readonly ISettingsService _settings;
    /// <summary>
    /// Changed directly on Save, apart from the settings service.
    /// </summary>
    private readonly AzureSpeechOptions _speechOptions;

    [ObservableProperty]
    private string _voiceName = "en-US-AvaNeural";

    [ObservableProperty]
    private string _voiceStyle = "friendly";

    [ObservableProperty]
    private double _speechRate = 1.0;

    [ObservableProperty]
    private double _volume = 1.0;

    [ObservableProperty]
    private string _languageMode = "English";

    [ObservableProperty]
    private double _interruptSensitivity = 0.5;

    [ObservableProperty]
    private double _microphoneGain = 1.0;

    [ObservableProperty]
    private bool _echoCancellation = true;

    [ObservableProperty]
    private string _status = string.Empty;

    public string[] LanguageModes { get; } = ["English", "Vietnamese", "Bilingual"];

    public VoiceSettingsViewModel(ISettingsService settings, AzureSpeechOptions speechOptions)
    {
        _settings = settings;
        _speechOptions = speechOptions;
        Title = "Voice Settings";
        Subtitle = "Kiosk speaking voice and microphone — save, then test a check-in";
    }

    public void Load()
    {
        // Overwrites any unsaved edits with the stored values and clears the last status message.
        var v = _settings.Current.VoiceSettings;
        VoiceName = v.VoiceName;
        VoiceStyle = v.VoiceStyle;
        SpeechRate = v.SpeechRate;
        Volume = v.Volume;
        LanguageMode = v.LanguageMode;
        InterruptSensitivity = v.InterruptSensitivity;
        MicrophoneGain = v.MicrophoneGain;
        EchoCancellation = v.EchoCancellation;
        Status = string.Empty;
    }

    [RelayCommand]
    private void Save()
    {
        _settings.UpdateSetting(s =>
        {
            // Names are trimmed before storing, while number and flag values are stored as they
            // stand.
            s.VoiceSettings.VoiceName = VoiceName.Trim();
            s.VoiceSettings.VoiceStyle = VoiceStyle.Trim();
            s.VoiceSettings.SpeechRate = SpeechRate;
            s.VoiceSettings.Volume = Volume;
            s.VoiceSettings.LanguageMode = LanguageMode;
            s.VoiceSettings.InterruptSensitivity = InterruptSensitivity;
            s.VoiceSettings.MicrophoneGain = MicrophoneGain;
            s.VoiceSettings.EchoCancellation = EchoCancellation;
        });

        _speechOptions.VoiceName = VoiceName.Trim();
        // Maps the mode to a locale: Vietnamese gives vi-VN, and both Bilingual and any unknown
        // mode fall back to en-US.
        _speechOptions.Language = LanguageMode switch
        {
            "Vietnamese" => "vi-VN",
            "Bilingual" => "en-US",
            _ => "en-US",
        };

        // Runs after the settings and speech options are both updated, so the app applies the new
        // voice and language.
        App?.ApplyVoiceSettings();
        Status = "Saved. New prompts use updated voice settings.";
    }

    [RelayCommand]
    private void Back()
    {
        App?.TransitionTo(AppState.SettingsDashboard, false);
    }
}

public partial class WelcomeViewModel : PageViewModelBase
{
    public WelcomeViewModel()
    {
        Title = "Glow Beauty Studio";
        Subtitle = "How would you like to check in?";
    }

    [RelayCommand]
    private void ByPhone() => App?.ChoosePhoneRoute();

    [RelayCommand]
    private void ByName() => App?.ChooseNameRoute();

    [RelayCommand]
    private void ByQr() => App?.ChooseQrRoute();

    [RelayCommand]
    private void OpenSettings() => App?.OpenAdminLogin();
}
