/*
 * Schedules the kiosk's nightly sleep or shutdown in salon time. A thread-pool timer calls Tick
 * every 20 seconds; Tick asks DueUnlocked for the next power-off moment and then clears the
 * warning, shows it inside the warning window, or powers off. The schedule state (_options,
 * _handledThrough, _postponedUntil, _testAt) is changed under _sync, while warning events and
 * power-off calls run outside the lock. Postpone, SkipTonight, TurnOffNow and TestInOneMinute
 * adjust that state, then call Tick or SetWarning. Apply separately writes the Start-with-Windows
 * registry value and a schtasks fallback that powers off when the kiosk is not running.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.Services.PcPower;

namespace SalonCheckin.Services;

/// <summary>
/// Puts the PC to sleep or shuts it down at the scheduled salon time, with a warning WarningMinutes
/// before that the guest-facing screen can show (postpone, skip tonight, turn off now).
/// </summary>
public sealed class PcPowerService : IPcPowerService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "SalonCheckin";
    private const string FallbackTaskName = @"SalonCheckin\PowerOff";

    private readonly ISettingsService _settings;
    private readonly object _sync = new();
    private PcPowerOptions _options;
    private Timer? _timer;
    private SynchronizationContext? _context;
    /// <summary>
    /// Handle of the kernel waitable timer, created on the first armed sleep and reused after that;
    /// 0 means not created yet.
    /// </summary>
    private nint _wakeTimer;

    /// <summary>Scheduled power-offs at or before this salon time are done, skipped or missed.</summary>
    private DateTime _handledThrough;
    /// <summary>
    /// A postponed moment that replaces the next scheduled time; it is cleared on reload, skip,
    /// turn-off and when it fires.
    /// </summary>
    private DateTime? _postponedUntil;
    /// <summary>
    /// A one-off test moment; while set it takes precedence over both the schedule and any
    /// postponement.
    /// </summary>
    private DateTime? _testAt;

    public PcPowerService(ISettingsService settings)
    {
        _settings = settings;
        _options = FromSettings(settings.Current);
        // Starting at now means a power-off time already past today does not fire at launch.
        _handledThrough = SalonClock.Now;
    }

    public event EventHandler? WarningChanged;

    public bool IsWarningVisible { get; private set; }
    public string WarningTitle { get; private set; } = string.Empty;
    public string WarningBody { get; private set; } = string.Empty;

    public static PcPowerOptions FromSettings(KioskSettings settings)
    {
        var p = settings.PcPower ?? new PcPowerSettings();
        var options = new PcPowerOptions
        {
            AutoStartWithWindows = p.AutoStartWithWindows,
            ScheduledShutdownEnabled = p.ScheduledShutdownEnabled,
            WarningMinutes = p.WarningMinutes > 0 ? p.WarningMinutes : 5,
            PostponeMinutes = p.PostponeMinutes > 0 ? p.PostponeMinutes : 15,
            PowerOffMode = p.PowerOffMode,
            ScheduledWakeEnabled = p.ScheduledWakeEnabled,
            WindowsFallbackEnabled = p.WindowsFallbackEnabled
        };
        // An unparsable time leaves PcPowerOptions' own default in place.
        if (PcPowerOptions.TryParseTime(p.ScheduledShutdownTime, out var off))
            options.ShutdownTime = off;
        if (PcPowerOptions.TryParseTime(p.ScheduledWakeTime, out var wake))
            options.WakeTime = wake;
        return options;
    }

    /// <summary>Warning events are raised on the thread that called Start (the UI thread).</summary>
    public void Start()
    {
        // Captured before the timer exists so the first tick can already post events to it; when
        // Start runs without a context, events fire on the timer thread instead.
        _context = SynchronizationContext.Current;
        Reload();
        // A failed power-off call must not end the kiosk from a timer thread.
        _timer ??= new Timer(_ =>
        {
            // The first tick comes after 5 seconds and then every 20, so a warning or power-off
            // can lag its moment by up to 20 seconds.
            try { Tick(SalonClock.Now); } catch { }
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(20));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        SetWarning(false);
    }

    /// <summary>Re-reads the schedule; a power-off time already passed today waits for tomorrow.</summary>
    public void Reload()
    {
        lock (_sync)
        {
            _options = FromSettings(_settings.Current);
            _postponedUntil = null;
            var now = SalonClock.Now;
            // _handledThrough only moves forward, so a time already handled further ahead, such as
            // a skipped night, stays skipped.
            if (_handledThrough < now)
                _handledThrough = now;
        }

        Tick(SalonClock.Now);
    }

    public string Apply(PcPowerOptions options)
    {
        lock (_sync)
            _options = options;

        var problems = new List<string>();
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (options.AutoStartWithWindows)
                run.SetValue(RunValueName, $"\"{Environment.ProcessPath}\"");
            else
                run.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            problems.Add("Start with Windows could not be changed: " + ex.Message);
        }

        try
        {
            ApplyWindowsFallback(options);
        }
        catch (Exception ex)
        {
            problems.Add("The Windows power-off task could not be changed: " + ex.Message);
        }

        // An empty string means both steps succeeded; otherwise the failure messages are joined
        // with spaces.
        return string.Join(" ", problems);
    }

    public void Postpone()
    {
        lock (_sync)
        {
            var now = SalonClock.Now;
            var due = DueUnlocked(now);
            if (due is null)
                return;
            // Postponing counts from the due time while it is still ahead, or from now once it has
            // passed; for example, due 22:00, now 21:57 and PostponeMinutes 15 give 22:15, and a
            // second postpone then gives 22:30.
            var from = due.Value > now ? due.Value : now;
            // A pending test is postponed instead of the schedule, since DueUnlocked gives the
            // test precedence.
            if (_testAt is not null)
                _testAt = from.AddMinutes(_options.PostponeMinutes);
            else
                _postponedUntil = from.AddMinutes(_options.PostponeMinutes);
        }

        Tick(SalonClock.Now);
    }

    public void SkipTonight()
    {
        lock (_sync)
        {
            _testAt = null;
            _postponedUntil = null;
            // Marking the next scheduled time as handled makes NextScheduledUnlocked move on to
            // the following active day.
            if (NextScheduledUnlocked(SalonClock.Now) is { } next)
                _handledThrough = next;
        }

        SetWarning(false);
    }

    public void TurnOffNow()
    {
        lock (_sync)
        {
            _testAt = null;
            _postponedUntil = null;
            // The schedule is marked handled only when its time falls inside the warning window;
            // with WarningMinutes 5 and 22:00 scheduled, turning off at 21:56 consumes tonight,
            // but turning off at 20:00 leaves it in place.
            if (NextScheduledUnlocked(SalonClock.Now) is { } next && next <= SalonClock.Now.AddMinutes(_options.WarningMinutes))
                _handledThrough = next;
        }

        SetWarning(false);
        PowerOff();
    }

    public void TestInOneMinute()
    {
        lock (_sync)
            _testAt = SalonClock.Now.AddMinutes(1);
        Tick(SalonClock.Now);
    }

    public void CancelPending() => SkipTonight();

    public void OpenWindowsAutoLogon() => OpenShell("netplwiz", "ms-settings:signinoptions");

    public void OpenAssignedAccessSettings() =>
        OpenShell("ms-settings:assignedaccess", "https://learn.microsoft.com/windows/configuration/assigned-access/");

    internal void Tick(DateTime now)
    {
        DateTime? due;
        int warningMinutes;
        bool sleep;
        lock (_sync)
        {
            due = DueUnlocked(now);
            warningMinutes = _options.WarningMinutes;
            sleep = _options.IsSleep;
            // Once due, the moment is used up before powering off: a test is cleared without
            // touching the schedule, otherwise the scheduled time counts as handled, and any
            // postponement ends.
            if (due is not null && now >= due.Value)
            {
                if (_testAt is not null)
                    _testAt = null;
                else if (NextScheduledUnlocked(now) is { } scheduled)
                    _handledThrough = scheduled;
                _postponedUntil = null;
            }
        }

        if (due is null)
        {
            SetWarning(false);
            return;
        }

        if (now >= due.Value)
        {
            SetWarning(false);
            PowerOff();
            return;
        }

        // With WarningMinutes 5 and due 22:00, the warning shows from 21:55 until power-off.
        if (now >= due.Value.AddMinutes(-warningMinutes))
        {
            var action = sleep ? "sleep" : "shut down";
            SetWarning(true,
                sleep ? "This PC will sleep soon" : "This PC will shut down soon",
                $"The kiosk will {action} at {PcPowerOptions.FormatAmPm(due.Value.TimeOfDay)}. " +
                "Postpone, skip tonight, or turn it off now.");
        }
        else
        {
            SetWarning(false);
        }
    }

    /// <summary>
    /// Precedence is test, then postponement, then schedule; a postponement is ignored while no
    /// scheduled time exists, for example when scheduling is disabled.
    /// </summary>
    private DateTime? DueUnlocked(DateTime now)
    {
        if (_testAt is { } test)
            return test;
        var scheduled = NextScheduledUnlocked(now);
        if (scheduled is null)
            return null;
        return _postponedUntil ?? scheduled;
    }

    private DateTime? NextScheduledUnlocked(DateTime now)
    {
        if (!_options.ScheduledShutdownEnabled)
            return null;

        // An empty ActiveDays list means every day.
        for (var day = 0; day <= 7; day++)
        {
            // Scanning today plus seven days covers a full week even when today's time is already
            // handled, so any active weekday is reached.
            var at = now.Date.AddDays(day) + _options.ShutdownTime;
            // Times at or before _handledThrough are done; being handled through tonight's 22:00
            // moves the search on to tomorrow's 22:00.
            if (at <= _handledThrough)
                continue;
            if (_options.ActiveDays.Count > 0 && !_options.ActiveDays.Contains(at.DayOfWeek))
                continue;
            return at;
        }

        return null;
    }

    private void SetWarning(bool visible, string title = "", string body = "")
    {
        // An unchanged warning raises no event, so the 20-second tick does not repeat
        // notifications.
        if (IsWarningVisible == visible && WarningTitle == title && WarningBody == body)
            return;
        IsWarningVisible = visible;
        WarningTitle = title;
        WarningBody = body;
        if (_context is { } context)
            context.Post(_ => WarningChanged?.Invoke(this, EventArgs.Empty), null);
        else
            WarningChanged?.Invoke(this, EventArgs.Empty);
    }

    private void PowerOff()
    {
        PcPowerOptions options;
        lock (_sync)
            options = _options;

        if (!options.IsSleep)
        {
            // /t 0 starts the shutdown with no further delay.
            Process.Start(new ProcessStartInfo("shutdown", "/s /t 0") { CreateNoWindow = true, UseShellExecute = false });
            return;
        }

        if (options.ScheduledWakeEnabled)
            ArmWakeTimer(options.WakeTime);
        // The first argument false requests sleep rather than hibernation.
        SetSuspendState(false, false, false);
    }

    /// <summary>
    /// A waitable timer with resume set wakes the PC from sleep at the next wake time (salon time,
    /// converted to UTC with the salon clock's current offset).
    /// </summary>
    private void ArmWakeTimer(TimeSpan wakeTime)
    {
        var now = SalonClock.Now;
        var wakeAt = now.Date + wakeTime;
        if (wakeAt <= now)
            wakeAt = wakeAt.AddDays(1);
        // now minus UtcNow is the salon clock's current offset, and subtracting it turns salon
        // time into UTC; for example, salon 07:00 at an offset of −5 hours gives 12:00 UTC.
        var utc = wakeAt - (now - DateTime.UtcNow);

        if (_wakeTimer == 0)
            _wakeTimer = CreateWaitableTimer(0, true, null);
        // A positive due time is an absolute UTC FILETIME, and the final true lets the timer
        // resume the PC from sleep.
        var due = utc.ToFileTimeUtc();
        SetWaitableTimer(_wakeTimer, ref due, 0, 0, 0, true);
    }

    /// <summary>
    /// When the kiosk is not running at the power-off time, a daily Windows task sleeps or shuts
    /// the PC down instead; while it runs, the task does nothing and the kiosk's own warning applies.
    /// </summary>
    private static void ApplyWindowsFallback(PcPowerOptions options)
    {
        if (!options.ScheduledShutdownEnabled || !options.WindowsFallbackEnabled)
        {
            // schtasks just reports an error when the task does not exist; no exit code is checked
            // here.
            RunSchtasks("/Delete", "/F", "/TN", FallbackTaskName);
            return;
        }

        var processName = Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? "SalonCheckin";
        var powerOff = options.IsSleep
            ? "rundll32.exe powrprof.dll,SetSuspendState 0,1,0"
            : "shutdown /s /t 60";
        RunSchtasks("/Create", "/F", "/SC", "DAILY", "/TN", FallbackTaskName,
            "/ST", PcPowerOptions.Format(options.ShutdownTime),
            "/TR", $"cmd /c tasklist | findstr /i {processName} || {powerOff}");
    }

    private static void RunSchtasks(params string[] args)
    {
        var start = new ProcessStartInfo("schtasks") { CreateNoWindow = true, UseShellExecute = false };
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        // Waits at most ten seconds for schtasks and does not read its exit code.
        process?.WaitForExit(10_000);
    }

    private static void OpenShell(string target, string fallback)
    {
        try
        {
            // Shell execution opens program names and ms-settings: URIs alike; if it throws, the
            // fallback target is opened the same way.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch
        {
            Process.Start(new ProcessStartInfo(fallback) { UseShellExecute = true });
        }
    }

    [DllImport("powrprof.dll", SetLastError = true)]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWaitableTimer(nint timerAttributes, bool manualReset, string? timerName);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(nint timer, ref long dueTime, int period, nint completionRoutine,
        nint completionArg, bool resume);
}
