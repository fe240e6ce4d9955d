/*
 * Holds the kiosk's power settings: whether it starts with Windows, a daily shutdown or sleep with
 * a warning and a postpone interval, an optional wake time on chosen weekdays, and a Windows
 * fallback flag. Static helpers parse user-entered times and format them for 24-hour storage or
 * AM/PM display.
 */
namespace SalonCheckin.Services.PcPower;

public sealed class PcPowerOptions
{
    public bool AutoStartWithWindows { get; set; }

    public bool ScheduledShutdownEnabled { get; set; }

    public TimeSpan ShutdownTime { get; set; } = new(21, 0, 0);

    public int WarningMinutes { get; set; } = 5;

    public int PostponeMinutes { get; set; } = 15;

    public const string SleepMode = "Sleep";
    public const string ShutdownMode = "Shutdown";

    /// <summary>Sleep or Shutdown.</summary>
    public string PowerOffMode { get; set; } = SleepMode;

    /// <summary>True unless PowerOffMode is Shutdown.</summary>
    public bool IsSleep => string.Equals(PowerOffMode, ShutdownMode, StringComparison.OrdinalIgnoreCase) is false;

    public bool ScheduledWakeEnabled { get; set; }

    public TimeSpan WakeTime { get; set; } = new(8, 45, 0);

    public IReadOnlyList<DayOfWeek> ActiveDays { get; set; } = Array.Empty<DayOfWeek>();

    public bool WindowsFallbackEnabled { get; set; } = true;

    public static bool TryParseTime(string? text, out TimeSpan value)
    {
        // A bare hour such as "9" is 9:00 (TimeSpan would read it as nine days).
        if (int.TryParse(text, out var hour) && hour is >= 0 and < 24)
        {
            value = TimeSpan.FromHours(hour);
            return true;
        }

        // Reached for text like "09:30"; an integer outside 0–23 also lands here and is read as
        // whole days.
        if (TimeSpan.TryParse(text, out value))
            return true;

        // Catches clock text such as "9:30 PM" and keeps only its time of day; null or unparseable
        // text fails all three tries and returns false.
        if (DateTime.TryParse(text, out var dt))
        {
            value = dt.TimeOfDay;
            return true;
        }

        value = default;
        return false;
    }

    public static string FormatAmPm(TimeSpan time)
    {
        var hour = time.Hours;
        // Midnight and noon both give 0 here and are shown as 12, so 0:00 is "12:00 AM" and 13:05
        // is "1:05 PM".
        var displayHour = hour % 12;
        if (displayHour == 0)
            displayHour = 12;

        var suffix = hour >= 12 ? "PM" : "AM";
        return $"{displayHour}:{time.Minutes:00} {suffix}";
    }

    /// <summary>
    /// The "hh" specifier writes the hours component only, so any whole days in the span are
    /// dropped.
    /// </summary>
    public static string Format(TimeSpan time) => time.ToString(@"hh\:mm");
}
