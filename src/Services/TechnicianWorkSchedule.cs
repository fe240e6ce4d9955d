/*
 * Turns the salon's free-text opening hours and each technician's weekly calendar into today's
 * shift window, and that window into the status label shown for a technician. ParseSalonHours
 * gives the salon bounds, EnsureWeek fills in a seven-day calendar, and Resolve clamps today's
 * entry to the salon bounds; IsOnShiftNow and AvailabilityLabel read the resulting Shift. Time
 * strings are read through TryParseTime and written back as 24-hour "hh:mm".
 */
using System.Text.RegularExpressions;
using SalonCheckin.Models.Settings;

namespace SalonCheckin.Services;

/// <summary>Working hours and off-day rules for technician availability.</summary>
public static class TechnicianWorkSchedule
{
    public static readonly TimeSpan DefaultOpen = new(9, 0, 0);
    public static readonly TimeSpan DefaultClose = new(19, 0, 0);

    /// <summary>Extracts "9:00 AM - 7:00 PM" style ranges from the salon hours string.</summary>
    public static (TimeSpan Open, TimeSpan Close) ParseSalonHours(string? hours)
    {
        var open = DefaultOpen;
        var close = DefaultClose;

        if (string.IsNullOrWhiteSpace(hours))
            return (open, close);

        // Each match is an hour with optional minutes and an optional AM/PM, so "9:00 AM - 7:00
        // PM" gives two tokens; any standalone one- or two-digit number also matches.
        var times = Regex.Matches(hours,
            @"\b\d{1,2}(?::\d{2})?\s*(?:AM|PM)?\b",
            RegexOptions.IgnoreCase);

        var parsed = new List<TimeSpan>();
        foreach (Match m in times)
        {
            if (TryParseTime(m.Value, out var t))
                parsed.Add(t);
        }

        // The first time found becomes open and the last becomes close, and tokens in between are
        // ignored. If close is not after open, it becomes open plus ten hours: "10 - 6" reads as
        // 10:00 and 06:00, so close becomes 20:00.
        if (parsed.Count >= 2)
        {
            open = parsed[0];
            close = parsed[^1];
            if (close <= open)
                close = open.Add(TimeSpan.FromHours(10));
        }

        return (open, close);
    }

    /// <summary>
    /// Returns seven entries, Sunday first. A day with no saved entry counts as working with the
    /// fallback hours, and a saved time that fails to parse is replaced by its fallback.
    /// </summary>
    public static List<TechnicianWorkDayDefinition> EnsureWeek(
        IEnumerable<TechnicianWorkDayDefinition>? days,
        TimeSpan fallbackOpen,
        TimeSpan fallbackClose)
    {
        var list = (days ?? []).ToList();
        var week = new List<TechnicianWorkDayDefinition>(7);

        foreach (var dow in Enum.GetValues<DayOfWeek>())
        {
            var existing = FindDay(list, dow);
            var open = fallbackOpen;
            var close = fallbackClose;

            if (existing != null)
            {
                if (TryParseTime(existing.Open, out var o))
                    open = o;
                if (TryParseTime(existing.Close, out var c))
                    close = c;
            }

            week.Add(new TechnicianWorkDayDefinition
            {
                Day = (int)dow,
                Working = existing?.Working ?? true,
                Open = Format(open),
                Close = Format(close)
            });
        }

        return week;
    }

    /// <summary>Shift window for today, clamped to salon hours.</summary>
    public static Shift Resolve(
        bool offToday,
        IReadOnlyList<TechnicianWorkDayDefinition>? days,
        DateTime now,
        TimeSpan salonOpen,
        TimeSpan salonClose)
    {
        // Both the off-today case and a non-working day return the salon bounds with Working
        // false.
        if (offToday)
            return new Shift(false, salonOpen, salonClose);

        var ensured = EnsureWeek(days, salonOpen, salonClose);
        var today = FindDay(ensured, now.DayOfWeek);

        if (today != null && !today.Working)
            return new Shift(false, salonOpen, salonClose);

        var open = salonOpen;
        var close = salonClose;

        // Technician hours can only narrow the salon window. Example: salon 9:00–19:00 and
        // technician 8:00–17:00 give 9:00–17:00.
        if (today != null)
        {
            if (TryParseTime(today.Open, out var techOpen) && techOpen > salonOpen)
                open = techOpen;
            if (TryParseTime(today.Close, out var techClose) && techClose < salonClose)
                close = techClose;
        }

        // Example: technician 20:00–21:00 with the salon closing at 19:00 gives open 20:00 and
        // close 19:00.
        if (close <= open)
            return new Shift(true, salonOpen, salonClose); // bad input — treat like full day

        return new Shift(true, open, close);
    }

    /// <summary>
    /// Reads the raw calendar without salon hours, so a listed day marked working counts whatever
    /// its times.
    /// </summary>
    public static bool IsWorkingToday(
        bool offToday,
        IReadOnlyList<TechnicianWorkDayDefinition>? days,
        DateTime now)
    {
        if (offToday)
            return false;

        var list = (days ?? []).ToList();
        if (list.Count == 0)
            return true; // no calendar saved yet

        return FindDay(list, now.DayOfWeek)?.Working ?? true;
    }

    public static bool IsOnShiftNow(
        bool offToday,
        IReadOnlyList<TechnicianWorkDayDefinition>? days,
        DateTime now,
        TimeSpan salonOpen,
        TimeSpan salonClose)
    {
        var shift = Resolve(offToday, days, now, salonOpen, salonClose);
        return shift.Working && now.TimeOfDay >= shift.Open && now.TimeOfDay < shift.Close;
    }

    /// <summary>
    /// Checks run in this order, so the off-today flag wins over calendar data; a wait of 0 or less
    /// shows as "Available now".
    /// </summary>
    public static string AvailabilityLabel(
        bool offToday,
        Shift shift,
        TimeSpan now,
        int waitMinutes)
    {
        if (offToday)
            return "Off today";
        if (!shift.Working)
            return "Not working today";
        if (now < shift.Open)
            return $"Starts at {FormatAmPm(shift.Open)}";
        if (now >= shift.Close)
            return "Shift ended";
        return waitMinutes > 0 ? $"Wait ~{waitMinutes} min" : "Available now";
    }

    public static bool TryParseTime(string? text, out TimeSpan time)
    {
        time = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var trimmed = text.Trim();
        // A bare hour such as "9" is 9:00 (TimeSpan would read it as nine days).
        if (int.TryParse(trimmed, out var hour) && hour is >= 0 and < 24)
        {
            time = TimeSpan.FromHours(hour);
            return true;
        }

        // An invariant TimeSpan covers "9:30"; DateTime in the current culture covers forms such
        // as "7:00 PM", and only its time of day is kept.
        if (TimeSpan.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture, out time))
            return true;

        if (DateTime.TryParse(trimmed, System.Globalization.CultureInfo.CurrentCulture,
                System.Globalization.DateTimeStyles.NoCurrentDateDefault, out var dt))
        {
            time = dt.TimeOfDay;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The hh specifier writes only the span's hours part, 00–23.
    /// </summary>
    public static string Format(TimeSpan time) =>
        time.ToString(@"hh\:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the current culture's short time pattern, so AM/PM appears only where that culture uses
    /// it.
    /// </summary>
    public static string FormatAmPm(TimeSpan time)
    {
        var dt = DateTime.Today.Add(time);
        return dt.ToString("t");
    }

    /// <summary>
    /// Any value other than Sunday through Friday maps to "Sat".
    /// </summary>
    public static string DayLabel(DayOfWeek day) => day switch
    {
        DayOfWeek.Sunday => "Sun",
        DayOfWeek.Monday => "Mon",
        DayOfWeek.Tuesday => "Tue",
        DayOfWeek.Wednesday => "Wed",
        DayOfWeek.Thursday => "Thu",
        DayOfWeek.Friday => "Fri",
        _ => "Sat",
    };

    /// <summary>
    /// Returns the first entry for the weekday, or null when there is none.
    /// </summary>
    private static TechnicianWorkDayDefinition? FindDay(
        IReadOnlyList<TechnicianWorkDayDefinition> days,
        DayOfWeek weekday)
    {
        var key = (int)weekday;
        return days.FirstOrDefault(d => d.Day == key);
    }

    public readonly record struct Shift(bool Working, TimeSpan Open, TimeSpan Close);
}
