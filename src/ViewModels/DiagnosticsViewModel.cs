/*
 * Shows the admin diagnostics page a snapshot of the error log, the settings file location, the
 * camera state and the last print result. Load copies these from the settings and motion services
 * into observable properties and the ErrorLogs collection. Nothing refreshes them afterwards, so
 * the page shows what was true when Load last ran. ClearLogs empties the stored log through the
 * settings service and then the on-screen list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.State;

namespace SalonCheckin.ViewModels;

public partial class DiagnosticsViewModel : PageViewModelBase
{
    private readonly ISettingsService _settings;
    private readonly IMotionService _motion;

    public ObservableCollection<string> ErrorLogs { get; } = new();

    /// <summary>Speech state is observable, so the page binds Speech.IsListening etc. directly.</summary>
    public SpeechViewModel Speech { get; }

    [ObservableProperty] private string _settingsFilePath = string.Empty;
    [ObservableProperty] private string _cameraStatus = string.Empty;
    [ObservableProperty] private bool _isCameraActive;
    [ObservableProperty] private string _lastPrintStatus = string.Empty;
    [ObservableProperty] private string _lastPrintError = string.Empty;
    [ObservableProperty] private string _lastPrintTimestamp = string.Empty;

    public DiagnosticsViewModel(ISettingsService settings, IMotionService motion, SpeechViewModel speech)
    {
        _settings = settings;
        _motion = motion;
        Speech = speech;
        Title = "Diagnostics";
        Subtitle = "Error log, camera, voice and printer status";
    }

    [RelayCommand]
    public void Load()
    {
        var s = _settings.Current;
        // Cleared first so a repeated Load replaces the rows instead of appending, leaving one row
        // per stored line.
        ErrorLogs.Clear();
        foreach (var line in s.ErrorLogs)
            ErrorLogs.Add(line);

        SettingsFilePath = _settings.SettingsFilePath;
        CameraStatus = _motion.Status;
        IsCameraActive = _motion.IsCameraActive;
        LastPrintStatus = s.PrinterSettings.LastPrintStatus;
        LastPrintError = s.PrinterSettings.LastPrintError;
        LastPrintTimestamp = s.PrinterSettings.LastPrintTimestamp;
    }

    [RelayCommand]
    private void ClearLogs()
    {
        // Both are cleared. Without the service call the lines would come back on the next Load;
        // without the collection clear they would stay on screen until then.
        _settings.ClearErrorLogs();
        ErrorLogs.Clear();
    }

    [RelayCommand]
    private void Back() => App?.TransitionTo(AppState.SettingsDashboard, false);
}
