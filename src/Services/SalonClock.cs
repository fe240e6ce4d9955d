namespace SalonCheckin.Services;

/// <summary>
/// Current time in the salon's configured timezone, independent of the machine's
/// local clock. If never configured, it falls back to the machine's local timezone.
///
/// Returned values are DateTimeKind.Unspecified.
/// </summary>
public static class SalonClock
{
    /// <summary>
    /// Until Use succeeds, this is the machine zone, so Now matches DateTime.Now apart from Kind.
    /// </summary>
    private static TimeZoneInfo _zone = TimeZoneInfo.Local;

    /// <summary>
    /// Configures the salon's timezone. A null/empty value keeps the current
    /// timezone. The value may be an IANA id ("America/New_York") or a Windows id
    /// ("Eastern Standard Time"); an id that cannot be resolved selects the
    /// machine's local timezone.
    /// </summary>
    public static void Use(string? timeZoneId)
    {
        if (string.IsNullOrWhiteSpace(timeZoneId))
            return;

        // An unresolvable id replaces any previously configured zone with the machine zone rather
        // than keeping it.
        _zone = Resolve(timeZoneId) ?? TimeZoneInfo.Local;
    }

    /// <summary>Now, expressed in the salon's timezone, Unspecified kind.</summary>
    public static DateTime Now =>
        DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _zone), DateTimeKind.Unspecified);

    /// <summary>
    /// Midnight in salon time, which can differ from the machine's date near midnight.
    /// </summary>
    public static DateTime Today => Now.Date;

    /// <summary>
    /// Converts a value into salon time:
    ///   - the default value is returned unchanged.
    ///   - DateTimeKind.Utc is converted into the salon's timezone.
    ///   - any other kind is assumed to already be salon-local and only gets
    ///     its kind set to Unspecified.
    /// </summary>
    public static DateTime ToSalon(DateTime value)
    {
        // Checked before Kind so DateTime.MinValue is not shifted by a negative offset, which
        // would throw.
        if (value == default)
            return value;

        return value.Kind switch
        {
            DateTimeKind.Utc => DateTime.SpecifyKind(
                TimeZoneInfo.ConvertTimeFromUtc(value, _zone), DateTimeKind.Unspecified),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Unspecified)
        };
    }

    /// <summary>
    /// Uses the current culture for format patterns, since no provider is passed.
    /// </summary>
    public static string Format(DateTime value, string format) => ToSalon(value).ToString(format);

    /// <summary>
    /// Tries the id directly, then falls back through the Windows&lt;-&gt;IANA
    /// conversion table in both directions.
    /// </summary>
    private static TimeZoneInfo? Resolve(string id)
    {
        // Trimming lets " Europe/Paris " resolve; blank after trimming returns null.
        id = id?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(id))
            return null;

        // Tried first so an id the OS knows directly needs no table lookup.
        if (TimeZoneInfo.TryFindSystemTimeZoneById(id, out var tz))
            return tz;

        // An IANA id → Windows id, for machines whose tzdata lacks the IANA name.
        if (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var windowsId)
            && TimeZoneInfo.TryFindSystemTimeZoneById(windowsId, out tz))
            return tz;

        // A Windows id like "Eastern Standard Time" → IANA.
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var iana)
            && TimeZoneInfo.TryFindSystemTimeZoneById(iana, out tz))
            return tz;

        return null;
    }
}
