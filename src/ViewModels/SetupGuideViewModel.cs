/*
 * Runs a four-step first-run setup guide: salon profile, staff, services, then kiosk hardware (LAN
 * link, ticket printer and motion camera). Progress is kept in FirstRunOnboardingStore, and every
 * bindable done flag here is a copy that RefreshDoneFlags refreshes after each Mark call. Load
 * fills the fields from ISettingsService and, when asked, moves to the first unfinished step.
 * Profile and hardware choices are written through UpdateSetting, the test print is handed to the
 * shared SystemSettingsViewModel, and the camera choice goes to MotionOptionsStore and the motion
 * service. Staff and service editing happen on other app states reached through App.TransitionTo.
 */
using System.Collections.ObjectModel;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using AForge.Video.DirectShow;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using SalonCheckin.Configuration;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.Services.Onboarding;
using SalonCheckin.SalonCheckinApi;
using SalonCheckin.State;

namespace SalonCheckin.ViewModels;

/// <summary>
/// First-run: profile → staff → services → optional (LAN, printer, camera).
/// </summary>
public partial class SetupGuideViewModel : PageViewModelBase
{
    private readonly ISettingsService _settings;
    /// <summary>
    /// Holds the persisted step and desk-wiring flags. After any Mark call the bound flags stay
    /// stale until RefreshDoneFlags runs.
    /// </summary>
    private readonly FirstRunOnboardingStore _firstRun;
    private readonly IAppToastService _toast;
    /// <summary>
    /// Saved camera name and index, used to preselect a camera and passed to
    /// MotionOptionsStore.SaveCamera.
    /// </summary>
    private readonly MotionOptions _motionOptions;
    private readonly IMotionService _motion;
    /// <summary>
    /// Shared system settings page, used here only for its test-print command and the Status text
    /// it leaves.
    /// </summary>
    private readonly SystemSettingsViewModel _system;

    /// <summary>0 profile, 1 staff, 2 services, 3 optional</summary>
    [ObservableProperty]
    private int _currentStep;

    [ObservableProperty]
    private string _salonName = string.Empty;

    /// <summary>
    /// Filled from the stored SalonId; SaveProfile refuses to save while it is blank.
    /// </summary>
    [ObservableProperty]
    private string _cloudSalonId = string.Empty;

    [ObservableProperty]
    private string _phone = string.Empty;

    [ObservableProperty]
    private string _address = string.Empty;

    /// <summary>Salon open time (AM/PM), default 9:00 AM.</summary>
    [ObservableProperty]
    private string _openTime = "9:00 AM";

    /// <summary>Salon close time (AM/PM), default 7:00 PM.</summary>
    [ObservableProperty]
    private string _closeTime = "7:00 PM";

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// This flag and the done, tested and deferred flags below mirror _firstRun for binding.
    /// Setting them directly persists nothing.
    /// </summary>
    [ObservableProperty]
    private bool _profileDone;

    [ObservableProperty]
    private bool _staffDone;

    [ObservableProperty]
    private bool _servicesDone;

    [ObservableProperty]
    private bool _optionalDone;

    /// <summary>
    /// Blocks re-entry into SaveProfile, TestLan and TestReceiptPrinterAsync, and is reset in their
    /// finally blocks.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Copied from LanClientHost.DeskUrl by RefreshLanDisplay; it stays empty until the host has an
    /// address to advertise.
    /// </summary>
    [ObservableProperty]
    private string _kioskLanUrl = string.Empty;

    [ObservableProperty]
    private string _kioskLanPin = string.Empty;

    [ObservableProperty]
    private string _receiptPrinterName = string.Empty;

    /// <summary>
    /// Null only when no camera was enumerated.
    /// </summary>
    [ObservableProperty]
    private CameraChoice? _selectedCamera;

    [ObservableProperty]
    private bool _lanTested;

    [ObservableProperty]
    private bool _printerTested;

    [ObservableProperty]
    private bool _cameraSelected;

    [ObservableProperty]
    private bool _deskWiringDeferred;

    [ObservableProperty]
    private string _lanTestMessage = string.Empty;

    [ObservableProperty]
    private string _printerTestMessage = string.Empty;

    [ObservableProperty]
    private string _cameraTestMessage = string.Empty;

    /// <summary>
    /// The first entry is always an empty string, so the picker can offer no printer.
    /// </summary>
    public ObservableCollection<string> InstalledPrinters { get; } = new();

    /// <summary>
    /// Each Index is the device's position in the DirectShow video-input enumeration.
    /// </summary>
    public ObservableCollection<CameraChoice> Cameras { get; } = new();

    public SetupGuideViewModel(
        ISettingsService settings,
        FirstRunOnboardingStore firstRun,
        IAppToastService toast,
        MotionOptions motionOptions,
        IMotionService motion,
        SystemSettingsViewModel system)
    {
        _settings = settings;
        _firstRun = firstRun;
        _toast = toast;
        _motionOptions = motionOptions;
        _motion = motion;
        _system = system;

        Title = "Salon setup";
        Subtitle = "Profile, staff, services, and this kiosk";
        // Repositioning here makes the guide open on the first unfinished step.
        Load(reposition: true);
    }

    public bool IsProfileStep => CurrentStep == 0;
    public bool IsStaffStep => CurrentStep == 1;
    public bool IsServicesStep => CurrentStep == 2;
    public bool IsOptionalStep => CurrentStep == 3;

    /// <summary>
    /// Computed from the store, so RefreshDoneFlags raises its change notification by hand.
    /// </summary>
    public bool CanFinishDeskWiring => _firstRun.IsDeskWiringReady;

    public string StepTitle => CurrentStep switch
    {
        0 => "Confirm your salon",
        1 => "Who’s on the floor?",
        2 => "Your service menu",
        _ => "Wire this kiosk",
    };

    public string StepSubtitle => CurrentStep switch
    {
        0 => "Name, Salon ID, phone, and hours from registration.",
        1 => "Add technicians now, or continue and finish later.",
        2 => "Set prices for tickets — or skip and edit later in Services.",
        _ => "LAN for Salon Management, ticket printer, and motion camera.",
    };

    /// <summary>
    /// For example, CurrentStep 2 gives "Step 3 of 4".
    /// </summary>
    public string StepProgressText => $"Step {CurrentStep + 1} of 4";

    /// <summary>
    /// The generated hook runs after CurrentStep changes. The step properties are computed, so they
    /// need explicit notifications. StatusMessage is cleared here, so any message meant for the new
    /// step must be set after the step is assigned.
    /// </summary>
    partial void OnCurrentStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsProfileStep));
        OnPropertyChanged(nameof(IsStaffStep));
        OnPropertyChanged(nameof(IsServicesStep));
        OnPropertyChanged(nameof(IsOptionalStep));
        OnPropertyChanged(nameof(StepTitle));
        OnPropertyChanged(nameof(StepSubtitle));
        OnPropertyChanged(nameof(StepProgressText));
        StatusMessage = string.Empty;
        // Re-enumerating on entry to the hardware step lets devices plugged in since Load appear.
        if (value == 3)
        {
            RefreshHardwareLists();
        }
    }

    public override void OnPageActivated()
    {
        base.OnPageActivated();
        // When the user returns from the staff or services screens, the fields and flags reload
        // but the current step is kept.
        Load(reposition: false);
    }

    public void Load(bool reposition = true)
    {
        var s = _settings.Current;
        SalonName = s.SalonName ?? string.Empty;
        CloudSalonId = s.SalonId ?? string.Empty;
        Phone = s.SalonPhone ?? string.Empty;
        Address = s.SalonAddress ?? string.Empty;
        // The stored hours string is parsed and re-formatted into separate open and close fields.
        // SaveProfile writes them back in the same "Mon–Sat open – close" form.
        var (open, close) = TechnicianWorkSchedule.ParseSalonHours(s.SalonHours);
        OpenTime = TechnicianWorkSchedule.FormatAmPm(open);
        CloseTime = TechnicianWorkSchedule.FormatAmPm(close);
        KioskLanPin = s.LanPin ?? string.Empty;
        ReceiptPrinterName = s.PrinterSettings?.DefaultPrinter ?? string.Empty;

        RefreshDoneFlags();
        RefreshHardwareLists();

        if (!reposition)
        {
            return;
        }

        // Picks the first step whose flag is false. For example, with profile and staff done but
        // services not, it goes to step 2. With all three done it goes to the hardware step.
        if (!_firstRun.ProfileDone)
        {
            CurrentStep = 0;
        }
        else if (!_firstRun.StaffDone)
        {
            CurrentStep = 1;
        }
        else if (!_firstRun.ServicesDone)
        {
            CurrentStep = 2;
        }
        else
        {
            CurrentStep = 3;
        }
    }

    private void RefreshDoneFlags()
    {
        ProfileDone = _firstRun.ProfileDone;
        StaffDone = _firstRun.StaffDone;
        ServicesDone = _firstRun.ServicesDone;
        OptionalDone = _firstRun.OptionalDone;
        LanTested = _firstRun.DeskLanTested;
        PrinterTested = _firstRun.DeskPrinterTested;
        CameraSelected = _firstRun.DeskCameraSelected;
        DeskWiringDeferred = _firstRun.DeskWiringDeferred;
        OnPropertyChanged(nameof(CanFinishDeskWiring));
    }

    /// <summary>
    /// Rebuilds the printer and camera lists and refreshes the LAN URL. The current printer name is
    /// saved first because clearing the bound collection can reset the picker's selection.
    /// </summary>
    private void RefreshHardwareLists()
    {
        var previousPrinter = ReceiptPrinterName;

        InstalledPrinters.Clear();
        InstalledPrinters.Add(string.Empty);
        try
        {
            // Both local and connected queues are listed. Each queue is disposed once its name is
            // read, and blank or duplicate names are skipped.
            using var server = new LocalPrintServer();
            using var queues = server.GetPrintQueues(
                new[]
                {
                    EnumeratedPrintQueueTypes.Local,
                    EnumeratedPrintQueueTypes.Connections,
                });
            foreach (var queue in queues)
            {
                var name = queue.FullName;
                queue.Dispose();
                if (!string.IsNullOrWhiteSpace(name) && !InstalledPrinters.Contains(name))
                {
                    InstalledPrinters.Add(name);
                }
            }
        }
        catch
        {
            // ignore
        }

        // The earlier printer is restored if it is still installed. For example, "Front" stays
        // selected if "Front" is listed. Otherwise the current value is kept, or empty if it is
        // null.
        ReceiptPrinterName = !string.IsNullOrWhiteSpace(previousPrinter) && InstalledPrinters.Contains(previousPrinter)
            ? previousPrinter
            : ReceiptPrinterName ?? string.Empty;

        RefreshLanDisplay();
        Cameras.Clear();
        try
        {
            // If enumeration throws, the camera list stays empty and the guide carries on.
            var filterInfoCollection = new FilterInfoCollection(AForge.Video.DirectShow.FilterCategory.VideoInputDevice);

            for (var i = 0; i < filterInfoCollection.Count; i++)
            {
                Cameras.Add(new CameraChoice(i, filterInfoCollection[i].Name));
            }
        }
        catch
        {
            // ignore
        }

        // With no cameras, SaveCamera later reports that no webcam was found.
        if (Cameras.Count == 0)
        {
            SelectedCamera = null;
            return;
        }

        // Match the saved camera by name (ignoring case) first, as the motion detector does, then by
        // DirectShow enumeration index, and otherwise use the first camera. An index can point at a
        // different device after cameras are plugged or unplugged.
        SelectedCamera = Cameras.FirstOrDefault(c =>
                             string.Equals(c.Name, _motionOptions.MotionCameraName, StringComparison.OrdinalIgnoreCase))
                         ?? Cameras.FirstOrDefault(c => c.Index == _motionOptions.MotionCameraIndex)
                         ?? Cameras[0];
    }

    /// <summary>
    /// The host is a single shared instance. It is asked to recompute its URLs only when it has
    /// none and LAN is enabled in settings.
    /// </summary>
    private void RefreshLanDisplay()
    {
        var host = LanClientHost.Instance;
        if (string.IsNullOrWhiteSpace(host.DeskUrl) && _settings.Current.LanEnabled)
        {
            host.RefreshAdvertisedUrls();
        }

        KioskLanUrl = host.DeskUrl ?? string.Empty;
    }
    [RelayCommand]
    private void SelectStep(object? parameter)
    {
        if (parameter is int i)
        {
            CurrentStep = Math.Clamp(i, 0, 3);
            return;
        }

        if (parameter is string s && int.TryParse(s, out var parsed))
        {
            CurrentStep = Math.Clamp(parsed, 0, 3);
        }
    }

    [RelayCommand]
    private void SaveProfile()
    {
        if (IsBusy)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(SalonName))
        {
            StatusMessage = "Enter a salon name.";
            return;
        }

        if (string.IsNullOrWhiteSpace(CloudSalonId))
        {
            StatusMessage = "Salon ID is missing. Go back to Create cloud account if needed.";
            return;
        }

        // Unparseable open or close times fall back to the defaults instead of blocking the save.
        if (!TechnicianWorkSchedule.TryParseTime(OpenTime, out var open))
        {
            open = TechnicianWorkSchedule.DefaultOpen;
        }

        if (!TechnicianWorkSchedule.TryParseTime(CloseTime, out var close))
        {
            close = TechnicianWorkSchedule.DefaultClose;
        }

        IsBusy = true;
        StatusMessage = "Saving…";
        try
        {
            // Name and ID are always overwritten. A blank phone or address keeps the stored value
            // instead of erasing it.
            _settings.UpdateSetting(s =>
            {
                s.SalonName = SalonName.Trim();
                s.SalonId = CloudSalonId.Trim();
                s.SalonPhone = string.IsNullOrWhiteSpace(Phone) ? s.SalonPhone : Phone.Trim();
                s.SalonAddress = string.IsNullOrWhiteSpace(Address) ? s.SalonAddress : Address.Trim();
                s.SalonHours =
                    $"Mon–Sat {TechnicianWorkSchedule.FormatAmPm(open)} – {TechnicianWorkSchedule.FormatAmPm(close)}";
            });
            // Branding is applied after the settings update so it can read the new salon name.
            App?.ApplySalonBranding();
            _firstRun.MarkProfileDone();
            RefreshDoneFlags();
            StatusMessage = "Salon profile saved.";
            _toast.Show("Salon profile saved. Next: add your staff.");
            CurrentStep = 1;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenStaff()
    {
        StatusMessage = string.Empty;
        App?.TransitionTo(AppState.TechnicianManagement);
    }

    [RelayCommand]
    private void MarkStaffDone()
    {
        // Marks the step complete without checking whether any technicians exist.
        _firstRun.MarkStaffDone();
        RefreshDoneFlags();
        // The step moves first: moving it clears StatusMessage.
        CurrentStep = 2;
        StatusMessage = "Staff step marked complete.";
    }

    [RelayCommand]
    private void OpenServices()
    {
        StatusMessage = string.Empty;
        App?.TransitionTo(AppState.ServiceManagement);
    }

    [RelayCommand]
    private void MarkServicesDone()
    {
        _firstRun.MarkServicesDone();
        RefreshDoneFlags();
        CurrentStep = 3;
        StatusMessage = "Services step marked complete.";
    }

    [RelayCommand]
    private void OpenSettings()
    {
        App?.TransitionTo(AppState.SettingsDashboard);
    }

    /// <summary>
    /// Each call turns LAN on. A blank PIN keeps the stored one. PrinterSettings is created if
    /// missing, and the printer name is saved trimmed, possibly empty. TestLan, the printer test
    /// and SaveCamera all call it first or last.
    /// </summary>
    [RelayCommand]
    private void SaveDeskWiring()
    {
        _settings.UpdateSetting(s =>
        {
            s.LanEnabled = true;
            if (!string.IsNullOrWhiteSpace(KioskLanPin))
            {
                s.LanPin = KioskLanPin.Trim();
            }

            s.PrinterSettings ??= new PrinterSettings();
            s.PrinterSettings.DefaultPrinter = ReceiptPrinterName?.Trim() ?? string.Empty;
        });
    }

    [RelayCommand]
    private void TestLan()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        LanTestMessage = "Starting LAN…";
        try
        {
            SaveDeskWiring();
            // The restart comes after SaveDeskWiring so the saved LAN settings are in place when
            // the host starts again.
            LanClientHost.Instance.Restart();
            RefreshLanDisplay();
            // An empty URL after the restart counts as a failed test, and nothing is marked.
            if (string.IsNullOrWhiteSpace(KioskLanUrl))
            {
                LanTestMessage = "No Wi-Fi IP yet. Check this kiosk is on the same Wi-Fi as the desk.";
                StatusMessage = LanTestMessage;
                return;
            }

            LanTestMessage = "LAN ready. Copy this URL into Salon Management: " + KioskLanUrl;
            StatusMessage = LanTestMessage;
            _firstRun.MarkDeskLanTested();
            RefreshDoneFlags();
            _toast.Show(LanTestMessage);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CopyLanUrl()
    {
        // Without a URL there is nothing to copy, so the user is sent to Test LAN.
        if (string.IsNullOrWhiteSpace(KioskLanUrl))
        {
            LanTestMessage = "No LAN URL yet. Tap Test LAN first.";
            return;
        }

        try
        {
            // SetText can throw when another process holds the clipboard, which the catch turns
            // into a manual-copy hint.
            Clipboard.SetText(KioskLanUrl);
            LanTestMessage = "Copied. Paste it into desk Settings → Kiosk on Wi-Fi.";
            StatusMessage = LanTestMessage;
        }
        catch
        {
            LanTestMessage = "Could not copy. Select the URL box and copy it.";
            StatusMessage = LanTestMessage;
        }
    }

    [RelayCommand]
    private async Task TestReceiptPrinterAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // Returns before IsBusy is set, so a missing printer does not lock the other commands.
        if (string.IsNullOrWhiteSpace(ReceiptPrinterName))
        {
            PrinterTestMessage = "Pick a ticket printer first.";
            StatusMessage = PrinterTestMessage;
            return;
        }

        IsBusy = true;
        PrinterTestMessage = "Printing test…";
        try
        {
            // The chosen printer is saved before the test, so a successful test also leaves it as
            // the default.
            SaveDeskWiring();
            // The test print goes through the system settings page, which saves its printer
            // options: it loads the saved ones first, and its selected printer has to match.
            _system.Load();
            _system.SelectedPrinter = ReceiptPrinterName;
            await _system.PrintTestCommand.ExecuteAsync(null);
            // Success is read from the system page's status text. For example, "Test print
            // succeeded" counts, in any letter case. Otherwise that status is shown, or a generic
            // hint if it is blank.
            var ok = (_system.Status ?? string.Empty).Contains("succeeded", StringComparison.OrdinalIgnoreCase);
            PrinterTestMessage = ok
                ? "Test ticket sent — check the printer."
                : string.IsNullOrWhiteSpace(_system.Status)
                    ? "Print failed. Pick another printer or check Windows print queue."
                    : _system.Status;
            StatusMessage = PrinterTestMessage;
            if (ok)
            {
                _firstRun.MarkDeskPrinterTested();
                RefreshDoneFlags();
                _toast.Show(PrinterTestMessage);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void SaveCamera()
    {
        // The message tells an empty camera list apart from a list with nothing selected.
        if (SelectedCamera is null)
        {
            CameraTestMessage = Cameras.Count == 0
                ? "No webcam found. Plug one in for motion wake."
                : "Select a camera.";
            StatusMessage = CameraTestMessage;
            return;
        }

        MotionOptionsStore.SaveCamera(_motionOptions, SelectedCamera.Index, SelectedCamera.Name);
        try
        {
            // Stopping and starting the motion service restarts detection after the new camera is
            // saved. A failure is ignored, and the camera still counts as selected.
            _motion.Stop();
            _motion.Start();
        }
        catch
        {
            // ignore
        }

        CameraTestMessage = "Camera saved: " + SelectedCamera.Name;
        StatusMessage = CameraTestMessage;
        _firstRun.MarkDeskCameraSelected();
        RefreshDoneFlags();
        // Also enables LAN and saves the current PIN and printer, like the other hardware actions.
        SaveDeskWiring();
        _toast.Show(CameraTestMessage);
    }

    [RelayCommand]
    private void DeferDeskWiring()
    {
        // Records the deferral in the store. Whether it lets Finish pass depends on the store's
        // IsDeskWiringReady.
        _firstRun.MarkDeskWiringDeferred();
        RefreshDoneFlags();
        StatusMessage = "Kiosk wiring deferred — finish later from Setup or Settings.";
        _toast.Show(StatusMessage);
    }

    /// <summary>
    /// ToString returns Name so a picker bound to Cameras shows the device name.
    /// </summary>
    public sealed record CameraChoice(int Index, string Name)
    {
        public override string ToString() => Name;
    }

    [RelayCommand]
    private void FinishLater()
    {
        // This leaves the guide without marking any step done; the dashboard banner stays to reopen it.
        _toast.Show("You can finish setup anytime from Settings.");
        // App may be null, in which case only the toast is shown.
        App?.ExitAdmin();
    }

    [RelayCommand]
    private void Finish()
    {
        // A saved profile is the only step Finish cannot fill in by itself. Staff and services are
        // marked done below if still open.
        if (!_firstRun.ProfileDone)
        {
            CurrentStep = 0;
            StatusMessage = "Save your salon profile (step 1) before finishing.";
            return;
        }

        if (!_firstRun.StaffDone)
        {
            _firstRun.MarkStaffDone();
        }

        if (!_firstRun.ServicesDone)
        {
            _firstRun.MarkServicesDone();
        }

        // RefreshDoneFlags runs here because staff and services may have just been marked in the
        // store.
        if (!_firstRun.IsDeskWiringReady)
        {
            CurrentStep = 3;
            StatusMessage = "Test LAN, printer, and camera — or tap “Skip desk wiring” first.";
            RefreshDoneFlags();
            return;
        }

        // The optional step is marked only once desk wiring is ready or deferred, as checked
        // above.
        if (!_firstRun.OptionalDone)
        {
            _firstRun.MarkOptionalDone();
        }

        // Dismissing the guide and refreshing the flags come before the app leaves the admin area.
        _firstRun.DismissSetupGuide();
        RefreshDoneFlags();
        _toast.Show("Setup complete. Guests can check in.");
        App?.ExitAdmin();
    }
}
