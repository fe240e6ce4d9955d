/*
 * Holds the data of a matched booking and the salon's late-arrival policy, along with the display
 * strings derived from them. Matches are immutable through init-only properties, so adding a
 * policy hint means building a new instance.
 */
namespace SalonCheckin.AppointmentVisitFlow;

/// <summary>Salon late-arrival policy: grace minutes and the hold choices offered to late guests.</summary>
public readonly record struct BookingPolicySnapshot(
    int LateGraceMinutes,
    int[] LateHoldChoices)
{
    /// <summary>
    /// Grace of 15 minutes with hold choices of 10 and 15.
    /// </summary>
    public static BookingPolicySnapshot Fallback { get; } = new(15, new[] { 10, 15 });

    /// <summary>
    /// For example, choices {10, 15} give "10 or 15"; a null or empty array gives the same text.
    /// </summary>
    public string HoldLabel => LateHoldChoices is { Length: > 0 }
        ? string.Join(" or ", LateHoldChoices)
        : "10 or 15";
}

public sealed class AppointmentVisitMatch
{
    public string AppointmentId { get; init; } = string.Empty;
    public string LocalId { get; init; } = string.Empty;
    public DateTime StartTime { get; init; }
    public int DurationMinutes { get; init; }
    public string ServiceName { get; init; } = string.Empty;
    public string TechnicianName { get; init; } = string.Empty;
    public string CustomerName { get; init; } = string.Empty;
    public string PolicyHint { get; init; } = string.Empty;

    /// <summary>
    /// Empty when no start time is set; otherwise the short time in the current culture's format.
    /// </summary>
    public string TimeLabel =>
        StartTime == default ? string.Empty : StartTime.ToString("t");

    /// <summary>
    /// One item per line under an upper-case header, leaving out blank time, service or technician
    /// entries.
    /// </summary>
    public string TicketLines
    {
        get
        {
            var lines = new List<string> { "APPOINTMENT" };
            if (!string.IsNullOrWhiteSpace(TimeLabel))
                lines.Add(TimeLabel);
            if (!string.IsNullOrWhiteSpace(ServiceName))
                lines.Add(ServiceName);
            if (!string.IsNullOrWhiteSpace(TechnicianName))
                lines.Add($"With {TechnicianName}");
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Non-blank parts are joined with middle dots, and "Appointment found" is returned when all of
    /// them are blank.
    /// </summary>
    public string BannerText
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(TimeLabel))
                parts.Add(TimeLabel);
            if (!string.IsNullOrWhiteSpace(ServiceName))
                parts.Add(ServiceName);
            if (!string.IsNullOrWhiteSpace(TechnicianName))
                parts.Add(TechnicianName);
            return parts.Count == 0 ? "Appointment found" : string.Join(" · ", parts);
        }
    }
}
