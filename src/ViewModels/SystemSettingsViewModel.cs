/*
 * Backs the admin System settings page: Load copies the saved settings from the settings service
 * into observable properties, putting defaults in place of missing or non-positive values, and
 * each save command writes one group of them back through UpdateSetting. The LAN section reads its
 * displayed URLs and hint from the LanClientHost singleton and restarts that host after saving.
 * The PC power section saves a schedule and then gives the power service options built from the
 * saved settings. The printer section lists local and connected print queues and prints a sample
 * ticket. Status carries the outcome message of whichever command ran last.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Documents.Serialization;
using System.Windows.Xps;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.Services.PcPower;
using SalonCheckin.State;

namespace SalonCheckin.ViewModels;

public partial class SystemSettingsViewModel : PageViewModelBase
{
    /// <summary>
    /// Injected services kept for the view model's lifetime; Load reads from the settings service
    /// and every save writes through it.
    /// </summary>
    private readonly ISettingsService _settings;
    private readonly ITicketService _tickets;
    private readonly IPcPowerService _pcPower;
    private readonly IKioskShellService _kioskShell;

    /// <summary>
    /// Set by RefreshLanDisplay to whether a desk URL is known, for the view to bind the copy
    /// action's availability.
    /// </summary>
    [ObservableProperty]
    private bool _canCopyLanUrl;

    /// <summary>
    /// True while a test print is running; CanPrintTest reads it, so PrintTestAsync raises
    /// NotifyCanExecuteChanged each time it flips.
    /// </summary>
    [ObservableProperty]
    private bool _isPrinting;

    [ObservableProperty]
    private bool _kioskLockEnabled;

    [ObservableProperty]
    private bool _autoStartWithWindows;

    [ObservableProperty]
    private bool _scheduledShutdownEnabled;

    /// <summary>
    /// Inverse of IsSleepMode for a second option button; it has no backing field, and its change
    /// notifications come from OnIsSleepModeChanged.
    /// </summary>
    public bool IsShutdownMode
    {
        get => !IsSleepMode;
        set
        {
            // Returns early when already in the requested state, e.g. setting true while
            // IsSleepMode is false does nothing.
            if (IsSleepMode == !value)
                return;
            IsSleepMode = !value;
        }
    }

    [ObservableProperty]
    private bool _scheduledWakeEnabled;

    /// <summary>
    /// Names of the print queues found by RefreshPrinters, without duplicates; the collection is
    /// get-only and is cleared and refilled rather than replaced.
    /// </summary>
    public ObservableCollection<string> InstalledPrinters { get; } = new();

    /// <summary>
    /// Holds only text typed on the page; Load and a successful SavePin clear both PIN boxes, and
    /// the stored PIN is never loaded into them.
    /// </summary>
    [ObservableProperty]
    private string _adminPin = string.Empty;

    [ObservableProperty]
    private string _confirmPin = string.Empty;

    [ObservableProperty]
    private string _settingsPath = string.Empty;

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private bool _lanEnabled = true;

    /// <summary>
    /// 5283 is also the fallback that Load and SaveLan use when the port is zero or negative.
    /// </summary>
    [ObservableProperty]
    private int _lanPort = 5283;

    /// <summary>
    /// Only a newly typed LAN PIN; blank means SaveLan keeps the stored one.
    /// </summary>
    [ObservableProperty]
    private string _lanPin = string.Empty;

    [ObservableProperty]
    private string _lanListenHint = string.Empty;

    [ObservableProperty]
    private string _lanDeskUrl = string.Empty;

    [ObservableProperty]
    private string _lanIp = string.Empty;

    [ObservableProperty]
    private string _lanOtherUrls = string.Empty;

    [ObservableProperty]
    private string _selectedPrinter = string.Empty;

    [ObservableProperty]
    private int _ticketWidth = 280;

    [ObservableProperty]
    private int _fontSize = 14;

    [ObservableProperty]
    private bool _includeLogo = true;

    [ObservableProperty]
    private bool _includeTechnician = true;

    [ObservableProperty]
    private bool _includeUpsells = true;

    [ObservableProperty]
    private bool _includeWaitTime = true;

    [ObservableProperty]
    private bool _includeBarcode = true;

    [ObservableProperty]
    private bool _includeBarcodeText = true;

    [ObservableProperty]
    private int _barcodeHeight = 80;

    [ObservableProperty]
    private bool _useAsyncPrinting = true;

    [ObservableProperty]
    private bool _retryOnFailure = true;

    [ObservableProperty]
    private bool _autoReturnToWelcome = true;

    [ObservableProperty]
    private string _lastPrintStatus = string.Empty;

    [ObservableProperty]
    private string _lastPrintError = string.Empty;

    [ObservableProperty]
    private string _lastPrintTimestamp = string.Empty;

    /// <summary>
    /// Kept as display text; this initial value and the wake time's match the fallbacks Load and
    /// PersistPcPower use when a time does not parse.
    /// </summary>
    [ObservableProperty]
    private string _scheduledShutdownTime = "9:00 PM";

    [ObservableProperty]
    private int _shutdownWarningMinutes = 5;

    [ObservableProperty]
    private int _shutdownPostponeMinutes = 15;

    /// <summary>
    /// Sleep (default) or full Shutdown when off-hours power-off runs.
    /// </summary>
    [ObservableProperty]
    private bool _isSleepMode = true;

    /// <summary>
    /// Raising the change for IsShutdownMode here keeps both option buttons in step whichever one
    /// is clicked, since IsShutdownMode's setter routes through IsSleepMode.
    /// </summary>
    partial void OnIsSleepModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsShutdownMode));
    }

    [ObservableProperty]
    private string _scheduledWakeTime = "8:45 AM";

    [ObservableProperty]
    private bool _windowsPowerFallbackEnabled = true;

    [ObservableProperty]
    private string _pcPowerStatus = string.Empty;

    public SystemSettingsViewModel(
        ISettingsService settings,
        ITicketService tickets,
        IPcPowerService pcPower,
        IKioskShellService kioskShell)
    {
        _settings = settings;
        _tickets = tickets;
        _pcPower = pcPower;
        _kioskShell = kioskShell;
        Title = "System";
        Subtitle = "Admin PIN, printer, barcode, and Wi-Fi pull for Salon Management";
    }

    /// <summary>
    /// Replaces any edits left from an earlier visit with the saved values. The order at the end
    /// matters: RefreshPrinters rebuilds the list and sets Status before the saved default printer
    /// is chosen.
    /// </summary>
    public void Load()
    {
        AdminPin = string.Empty;
        ConfirmPin = string.Empty;
        SettingsPath = _settings.SettingsFilePath;
        LanEnabled = _settings.Current.LanEnabled;
        // Non-positive stored numbers count as unset and get the same defaults as the field
        // initialisers, e.g. a stored port of 0 shows 5283.
        LanPort = _settings.Current.LanPort > 0 ? _settings.Current.LanPort : 5283;
        LanPin = string.Empty;
        RefreshLanDisplay();

        var p = _settings.Current.PrinterSettings;
        TicketWidth = p.TicketWidth > 0 ? p.TicketWidth : 280;
        FontSize = p.FontSize > 0 ? p.FontSize : 14;
        IncludeLogo = p.IncludeLogo;
        IncludeTechnician = p.IncludeTechnician;
        IncludeUpsells = p.IncludeUpsells;
        IncludeWaitTime = p.IncludeWaitTime;
        IncludeBarcode = p.IncludeBarcode;
        IncludeBarcodeText = p.IncludeBarcodeText;
        BarcodeHeight = p.BarcodeHeight > 0 ? p.BarcodeHeight : 80;
        UseAsyncPrinting = p.UseAsyncPrinting;
        RetryOnFailure = p.RetryOnFailure;
        AutoReturnToWelcome = p.AutoReturnToWelcome;
        LastPrintStatus = p.LastPrintStatus ?? string.Empty;
        LastPrintError = p.LastPrintError ?? string.Empty;
        LastPrintTimestamp = p.LastPrintTimestamp ?? string.Empty;
        // Cleared here, but RefreshPrinters later replaces it with the printer count or an error.
        Status = string.Empty;

        // A settings object without a PcPower section gets a fresh PcPowerSettings for reading
        // only; nothing is saved until PersistPcPower runs.
        var power = _settings.Current.PcPower ?? new PcPowerSettings();
        KioskLockEnabled = _settings.Current.KioskLockEnabled;
        AutoStartWithWindows = power.AutoStartWithWindows;
        ScheduledShutdownEnabled = power.ScheduledShutdownEnabled;
        // Stored times are parsed and reformatted in FormatAmPm's form; a value that does not
        // parse shows as 9:00 PM.
        ScheduledShutdownTime =
            PcPowerOptions.TryParseTime(power.ScheduledShutdownTime, out var shutdownAt)
                ? PcPowerOptions.FormatAmPm(shutdownAt)
                : "9:00 PM";
        ShutdownWarningMinutes = power.WarningMinutes <= 0 ? 5 : power.WarningMinutes;
        ShutdownPostponeMinutes = power.PostponeMinutes <= 0 ? 15 : power.PostponeMinutes;
        // Only the word Shutdown, in any letter case, selects shutdown; null, empty or any other
        // mode loads as sleep.
        IsSleepMode = !string.Equals(power.PowerOffMode, "Shutdown", StringComparison.OrdinalIgnoreCase);
        ScheduledWakeEnabled = power.ScheduledWakeEnabled;
        ScheduledWakeTime =
            PcPowerOptions.TryParseTime(power.ScheduledWakeTime, out var wakeAt)
                ? PcPowerOptions.FormatAmPm(wakeAt)
                : "8:45 AM";
        WindowsPowerFallbackEnabled = power.WindowsFallbackEnabled;
        PcPowerStatus = string.Empty;

        RefreshPrinters();
        // A saved default printer wins only if it is still installed; otherwise the selection made
        // by RefreshPrinters stays, and the first printer is chosen only when nothing is selected.
        if (!string.IsNullOrWhiteSpace(p.DefaultPrinter) && InstalledPrinters.Contains(p.DefaultPrinter))
            SelectedPrinter = p.DefaultPrinter;
        else if (InstalledPrinters.Count > 0 && string.IsNullOrWhiteSpace(SelectedPrinter))
            SelectedPrinter = InstalledPrinters[0];
    }

    [RelayCommand]
    private void SavePin()
    {
        // The admin pad types 4–6 digits, so only such a PIN can be entered there.
        var pin = (AdminPin ?? string.Empty).Trim();
        // Checked on the trimmed text, e.g. " 12345 " passes as 12345, while 123 or 12a4 is
        // rejected.
        if (pin.Length is < 4 or > 6 || !pin.All(char.IsAsciiDigit))
        {
            Status = "PIN must be 4 to 6 digits.";
            return;
        }

        // The confirmation compares the untrimmed boxes, so both must be typed the same way
        // including any spaces; the trimmed pin is the one stored.
        if (AdminPin != ConfirmPin)
        {
            Status = "PIN confirmation does not match.";
            return;
        }

        // The boxes are cleared only after saving, so a failed check leaves the typed text for
        // correction.
        _settings.UpdateSetting(s => s.AdminPin = pin);
        AdminPin = string.Empty;
        ConfirmPin = string.Empty;
        Status = "Admin PIN saved.";
    }

    [RelayCommand]
    private void SaveLan()
    {
        var port = LanPort <= 0 ? 5283 : LanPort;
        // The PIN falls back from the typed box to the stored LAN PIN and then to the admin PIN,
        // e.g. with both blank and admin PIN 1234 the LAN PIN becomes 1234; the length check
        // applies to whichever one is chosen.
        var pin = !string.IsNullOrWhiteSpace(LanPin)
            ? LanPin.Trim()
            : !string.IsNullOrWhiteSpace(_settings.Current.LanPin)
                ? _settings.Current.LanPin.Trim()
                : (_settings.Current.AdminPin ?? "").Trim();

        if (pin.Length < 4)
        {
            Status = "LAN PIN must be at least 4 characters.";
            return;
        }

        _settings.UpdateSetting(s =>
        {
            s.LanEnabled = LanEnabled;
            s.LanPort = port;
            s.LanPin = pin;
        });

        // Writing back the normalised port shows the value actually saved; the host restart comes
        // after UpdateSetting, so the new port, PIN and on/off state are already saved when it
        // restarts.
        LanPort = port;
        LanPin = string.Empty;
        SalonCheckin.SalonCheckinApi.LanClientHost.Instance.Restart();
        RefreshLanDisplay();
        // The message is off, the desk URL, or the host's listen hint when no URL is known.
        Status = !LanEnabled
            ? "LAN pull is off."
            : LanDeskUrl.Length > 0
                ? "LAN pull ready. Copy this URL into the desk: " + LanDeskUrl
                : LanListenHint;
    }

    [RelayCommand]
    private void CopyLanUrl()
    {
        // Clipboard.SetText can throw when the clipboard is busy, so any failure turns into a hint
        // to copy by hand.
        if (string.IsNullOrWhiteSpace(LanDeskUrl)) return;
        try
        {
            System.Windows.Clipboard.SetText(LanDeskUrl);
            Status = "Copied. Paste it into desk Settings → Kiosk on Wi-Fi.";
        }
        catch
        {
            Status = "Could not copy. Select the URL box and copy it.";
        }
    }

    [RelayCommand]
    private void RefreshLanUrl()
    {
        // Asks the host to recompute its advertised URLs before they are read back for display.
        SalonCheckin.SalonCheckinApi.LanClientHost.Instance.RefreshAdvertisedUrls();
        RefreshLanDisplay();
        Status = LanDeskUrl.Length > 0
            ? "Updated. Copy this URL into the desk: " + LanDeskUrl
            : "No Wi-Fi IP found yet. Check the kiosk is on the same Wi-Fi.";
    }

    /// <summary>
    /// Copies the host's desk URL, IP, other URLs and listen hint into display properties, with
    /// placeholders for blanks.
    /// </summary>
    private void RefreshLanDisplay()
    {
        var host = SalonCheckin.SalonCheckinApi.LanClientHost.Instance;
        // The host is asked to recompute only when LAN is on and no desk URL is known yet.
        if (string.IsNullOrWhiteSpace(host.DeskUrl) && LanEnabled)
            host.RefreshAdvertisedUrls();

        LanDeskUrl = host.DeskUrl;
        LanIp = string.IsNullOrWhiteSpace(host.LanIp) ? "(not found yet)" : host.LanIp;
        LanOtherUrls = string.IsNullOrWhiteSpace(host.OtherDeskUrls)
            ? string.Empty
            : "Also: " + host.OtherDeskUrls;
        LanListenHint = host.ListenHint;
        CanCopyLanUrl = LanDeskUrl.Length > 0;
    }

    [RelayCommand]
    private void SavePcPower()
    {
        // Saving comes first; the kiosk lock and power options are then read back from
        // _settings.Current, so they carry the normalised values PersistPcPower wrote.
        PersistPcPower();
        _kioskShell.ApplyEnabled(_settings.Current.KioskLockEnabled);
        var options = PcPowerService.FromSettings(_settings.Current);
        PcPowerStatus = _pcPower.Apply(options);
        _pcPower.Reload();
        // A non-blank message from Apply is shown as is; otherwise a confirmation is shown that
        // also mentions the kiosk lock when it is on.
        Status = string.IsNullOrWhiteSpace(PcPowerStatus)
            ? KioskLockEnabled ? "Kiosk lock is on. This PC schedule saved." : "This PC schedule saved."
            : PcPowerStatus;
    }

    [RelayCommand]
    private void OpenWindowsAutoLogon() => _pcPower.OpenWindowsAutoLogon();

    [RelayCommand]
    private void OpenAssignedAccess()
    {
        _pcPower.OpenAssignedAccessSettings();
        Status = "Opened Windows Assigned Access (or docs if Settings is unavailable).";
    }

    [RelayCommand]
    private void TestPcPower()
    {
        PersistPcPower();
        // Same save, apply and reload sequence as SavePcPower, except that Apply's message is
        // discarded and the kiosk lock is not reapplied before the one-minute test starts.
        _pcPower.Apply(PcPowerService.FromSettings(_settings.Current));
        _pcPower.Reload();
        _pcPower.TestInOneMinute();
        Status = "Test started — this PC will sleep or shut down in 1 minute. Use Cancel tonight if you need to stop it.";
    }

    [RelayCommand]
    private void CancelPcPowerTest()
    {
        _pcPower.CancelPending();
        Status = "Tonight’s power-off and any test were cancelled.";
    }

    /// <summary>
    /// Normalises both time boxes and saves the power schedule and kiosk lock choice; shared by
    /// SavePcPower and TestPcPower.
    /// </summary>
    private void PersistPcPower()
    {
        // Text that does not parse falls back to 9:00 PM and 8:45 AM, and the normalised text goes
        // back into the boxes so the page shows what was saved.
        var shutdownOk = PcPowerOptions.TryParseTime(ScheduledShutdownTime, out var shutdownAt);
        var wakeOk = PcPowerOptions.TryParseTime(ScheduledWakeTime, out var wakeAt);
        var offText = shutdownOk ? PcPowerOptions.FormatAmPm(shutdownAt) : "9:00 PM";
        var wakeText = wakeOk ? PcPowerOptions.FormatAmPm(wakeAt) : "8:45 AM";
        ScheduledShutdownTime = offText;
        ScheduledWakeTime = wakeText;

        _settings.UpdateSetting(s =>
        {
            s.KioskLockEnabled = KioskLockEnabled;
            // Records that a kiosk lock choice has been made, whether it is on or off.
            s.KioskLockConfigured = true;
            // Creates and attaches a PcPowerSettings section if the stored settings lack one.
            var p = s.PcPower ?? (s.PcPower = new PcPowerSettings());
            p.AutoStartWithWindows = AutoStartWithWindows;
            p.ScheduledShutdownEnabled = ScheduledShutdownEnabled;
            p.ScheduledShutdownTime = offText;
            // Non-positive minute counts are saved as the 5 and 15 minute defaults, matching Load.
            p.WarningMinutes = ShutdownWarningMinutes <= 0 ? 5 : ShutdownWarningMinutes;
            p.PostponeMinutes = ShutdownPostponeMinutes <= 0 ? 15 : ShutdownPostponeMinutes;
            // Written as Sleep or Shutdown, the two values that Load tells apart.
            p.PowerOffMode = IsSleepMode ? "Sleep" : "Shutdown";
            p.ScheduledWakeEnabled = ScheduledWakeEnabled;
            p.ScheduledWakeTime = wakeText;
            p.WindowsFallbackEnabled = WindowsPowerFallbackEnabled;
        });
    }

    [RelayCommand]
    private void RefreshPrinters()
    {
        // The selection is captured before the list is cleared so it can be restored afterwards if
        // that printer is still present.
        var keep = SelectedPrinter;
        InstalledPrinters.Clear();
        try
        {
            // Both local and connected queues are listed; the server and the queue collection are
            // released by the using declarations.
            using var server = new System.Printing.LocalPrintServer();
            using var queues = server.GetPrintQueues(new[]
            {
                System.Printing.EnumeratedPrintQueueTypes.Local,
                System.Printing.EnumeratedPrintQueueTypes.Connections
            });
            foreach (var queue in queues)
            {
                // FullName is read before the queue is disposed; blank names are dropped and
                // duplicates are added once.
                var name = queue.FullName;
                queue.Dispose();
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (!InstalledPrinters.Contains(name))
                    InstalledPrinters.Add(name);
            }
        }
        catch (Exception ex)
        {
            // On failure the list stays empty and the selection is left as it was, since the
            // method returns before the selection step.
            Status = "Could not list printers: " + ex.Message;
            return;
        }

        // Restores the remembered printer if it is still installed, otherwise picks the first one,
        // otherwise clears the selection.
        if (!string.IsNullOrWhiteSpace(keep) && InstalledPrinters.Contains(keep))
            SelectedPrinter = keep;
        else if (InstalledPrinters.Count > 0)
            SelectedPrinter = InstalledPrinters[0];
        else
            SelectedPrinter = string.Empty;

        Status = InstalledPrinters.Count == 0
            ? "No printers found."
            : $"Found {InstalledPrinters.Count} printer(s).";
    }

    [RelayCommand]
    private void SavePrinterSettings()
    {
        // Saves the layout options without the last-print diagnostics, which only
        // RecordPrintResult writes.
        PersistPrinterSettings();
        Status = "Printer & barcode settings saved.";
    }

    [RelayCommand(CanExecute = nameof(CanPrintTest))]
    private async Task PrintTestAsync()
    {
        // Checked before the busy flag is set, so a missing printer never disables the button.
        if (string.IsNullOrWhiteSpace(SelectedPrinter))
        {
            Status = "Select a printer first.";
            return;
        }

        // The flag and the command's can-execute state change together, so the button stays
        // disabled for the whole print; the finally block restores both even when printing throws.
        IsPrinting = true;
        PrintTestCommand.NotifyCanExecuteChanged();
        Status = "Printing test ticket…";

        try
        {
            // attempts is used only in the status text; e.g. with retry on, a print whose awaited
            // result is 2 reports (2/2).
            var attempts = RetryOnFailure ? 2 : 1;
            try
            {
                // BuildTestTicketVisual is passed as a delegate rather than a finished element,
                // leaving TicketService to call it; the awaited value is treated as the attempt
                // number that succeeded.
                var attempt = await TicketService.WriteWithRetryAsync(BuildTestTicketVisual, SelectedPrinter, UseAsyncPrinting, RetryOnFailure);
                RecordPrintResult("Success", string.Empty);
                Status = attempt > 1 ? $"Test print succeeded on retry ({attempt}/{attempts})." : "Test print succeeded.";
            }
            catch (Exception ex)
            {
                // The failure is recorded and saved first, so LastPrintError already holds
                // ex.Message when Status quotes it.
                RecordPrintResult("Failed", ex.Message);
                Status = "Test print failed: " + LastPrintError;
            }
        }
        finally
        {
            IsPrinting = false;
            PrintTestCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanPrintTest() => !IsPrinting;

    /// <summary>
    /// When App is null, both navigation commands do nothing.
    /// </summary>
    [RelayCommand] private void ExitAdmin() => App?.ExitAdmin();
    [RelayCommand] private void Back() => App?.TransitionTo(AppState.SettingsDashboard);

    /// <summary>
    /// Builds a sample ticket from the page's current, possibly unsaved, layout options rather than
    /// the saved ones.
    /// </summary>
    private System.Windows.UIElement BuildTestTicketVisual()
    {
        // A blank salon name falls back to a fixed sample name.
        var salonName = string.IsNullOrWhiteSpace(_settings.Current.SalonName)
            ? "Harbor Lane Beauty"
            : _settings.Current.SalonName;
        // Values are clamped only here, for the printout, and are saved unclamped; e.g. a width of
        // 500 prints at 400 and a font size of 8 prints at 10.
        var ticketWidth = Math.Clamp(TicketWidth, 180, 400);
        var fontSize = Math.Clamp(FontSize, 10, 28);
        // Based on the time, so each test ticket carries a different barcode value.
        var barcodeValue = $"HLTEST{DateTime.Now:HHmmss}";

        var panel = new System.Windows.Controls.StackPanel
        {
            Width = ticketWidth,
            Margin = new System.Windows.Thickness(12),
            Background = System.Windows.Media.Brushes.White
        };

        if (IncludeLogo)
        {
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "🖨 TEST",
                FontSize = fontSize + 4,
                FontWeight = System.Windows.FontWeights.Bold,
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 0, 6)
            });
        }

        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = salonName,
            FontSize = fontSize + 4,
            FontWeight = System.Windows.FontWeights.Bold,
            TextAlignment = System.Windows.TextAlignment.Center
        });
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "PRINT TEST",
            FontSize = fontSize + 6,
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextAlignment = System.Windows.TextAlignment.Center,
            Margin = new System.Windows.Thickness(0, 8, 0, 4)
        });
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"HL-TEST-{DateTime.Now:HHmmss}",
            FontSize = fontSize,
            TextAlignment = System.Windows.TextAlignment.Center
        });
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Service: Classic Pedicure",
            FontSize = fontSize,
            TextAlignment = System.Windows.TextAlignment.Center,
            Margin = new System.Windows.Thickness(0, 8, 0, 0)
        });

        if (IncludeUpsells)
        {
            // Smaller text lines are floored at 10 points, e.g. font size 11 gives 10, not 9.
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "+ Hot Stone, Callus Removal",
                FontSize = Math.Max(10, fontSize - 2),
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
        }

        if (IncludeBarcode)
        {
            // Height is clamped to 40–140, and width is the ticket width minus 40 but at least
            // 140; e.g. the defaults give a 240 by 80 barcode, and a width clamped to 180 gives
            // 140.
            var barcodeHeight = Math.Clamp(BarcodeHeight, 40, 140);
            var barcodeWidth = Math.Max(140, ticketWidth - 40);
            // The image is requested at the size the Image element shows it, and Uniform stretch
            // keeps its proportions if the returned bitmap differs.
            var source = _tickets.GenerateBarcodeImage(barcodeValue, barcodeWidth, barcodeHeight);
            var barcodePanel = new System.Windows.Controls.StackPanel
            {
                Width = ticketWidth,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 14, 0, 14)
            };
            barcodePanel.Children.Add(new System.Windows.Controls.Image
            {
                Source = source,
                Width = barcodeWidth,
                Height = barcodeHeight,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            if (IncludeBarcodeText)
            {
                barcodePanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = barcodeValue,
                    FontSize = Math.Max(10, fontSize - 2),
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    TextAlignment = System.Windows.TextAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new System.Windows.Thickness(0, 6, 0, 0)
                });
            }

            panel.Children.Add(barcodePanel);
        }

        if (IncludeTechnician)
        {
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Tech: Jordan",
                FontSize = fontSize,
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new System.Windows.Thickness(0, 4, 0, 0)
            });
        }

        if (IncludeWaitTime)
        {
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Wait ~5 min",
                FontSize = fontSize,
                TextAlignment = System.Windows.TextAlignment.Center
            });
        }

        // The footer uses the current culture's general short date and time pattern.
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = DateTime.Now.ToString("g"),
            FontSize = Math.Max(10, fontSize - 3),
            Foreground = System.Windows.Media.Brushes.Gray,
            TextAlignment = System.Windows.TextAlignment.Center,
            Margin = new System.Windows.Thickness(0, 10, 0, 0)
        });

        return panel;
    }

    /// <summary>
    /// Stamps the result with an ISO 8601 round-trip timestamp and saves it; because this goes
    /// through PersistPrinterSettings, the current layout options are saved with it even if Save
    /// was not pressed.
    /// </summary>
    private void RecordPrintResult(string status, string error)
    {
        LastPrintStatus = status;
        LastPrintError = error;
        LastPrintTimestamp = DateTime.Now.ToString("O");
        PersistPrinterSettings(updateDiagnostics: true);
    }

    /// <summary>
    /// Creates the PrinterSettings section if it is missing and overwrites every layout field from
    /// the page; the printer name is trimmed, and a null selection is saved as empty.
    /// </summary>
    private void PersistPrinterSettings(bool updateDiagnostics = false)
    {
        _settings.UpdateSetting(s =>
        {
            var p = s.PrinterSettings ?? (s.PrinterSettings = new PrinterSettings());
            p.DefaultPrinter = SelectedPrinter?.Trim() ?? string.Empty;
            p.TicketWidth = TicketWidth;
            p.FontSize = FontSize;
            p.IncludeLogo = IncludeLogo;
            p.IncludeTechnician = IncludeTechnician;
            p.IncludeUpsells = IncludeUpsells;
            p.IncludeWaitTime = IncludeWaitTime;
            p.IncludeBarcode = IncludeBarcode;
            p.IncludeBarcodeText = IncludeBarcodeText;
            p.BarcodeHeight = BarcodeHeight;
            p.UseAsyncPrinting = UseAsyncPrinting;
            p.RetryOnFailure = RetryOnFailure;
            p.AutoReturnToWelcome = AutoReturnToWelcome;
            // Diagnostics are written only on request, so a plain save keeps the last recorded
            // print result.
            if (updateDiagnostics)
            {
                p.LastPrintStatus = LastPrintStatus;
                p.LastPrintError = LastPrintError;
                p.LastPrintTimestamp = LastPrintTimestamp;
            }
        });
    }
}
