/*
 * Plain reply shapes with settable properties and no behaviour, filled by JSON deserialization: a
 * turn assignment, the salon profile with its catalog lists and weekly technician schedules, and
 * the staff mobile access list.
 */
namespace SalonCheckin.Services;

// Shapes of the cloud API replies (JSON, read case-insensitively). Items default to active, as an omitted flag
// would otherwise deactivate the whole catalog when it is copied into the settings.

public sealed class TurnAssignResult
{
    /// <summary>
    /// Success stays false when the reply omits it, and the technician fields then stay null.
    /// </summary>
    public bool Success { get; set; }
    public string? TechnicianId { get; set; }
    public string? TechnicianName { get; set; }
}

public sealed class CloudSalonProfileDto
{
    public string? SalonId { get; set; }
    public string? SalonName { get; set; }
    public string? SalonPhone { get; set; }
    public string? SalonAddress { get; set; }
    public string? SalonHours { get; set; }
    public string? TimeZoneId { get; set; }
    /// <summary>
    /// These lists stay null when the reply omits them, which readers must tell apart from an empty
    /// list.
    /// </summary>
    public List<CloudSalonCategoryDto>? Categories { get; set; }
    public List<CloudSalonServiceDto>? Services { get; set; }
    public List<CloudSalonTechnicianDto>? Technicians { get; set; }
    public List<CloudSalonUpsellDto>? Upsells { get; set; }
}

public sealed class CloudSalonCategoryDto
{
    public string? Id { get; set; }
    /// <summary>
    /// Name defaults to an empty string rather than null, so a reply without a name still gives
    /// readers a non-null value.
    /// </summary>
    public string Name { get; set; } = "";
    public string? Icon { get; set; }
    public int SortOrder { get; set; }
    public bool Active { get; set; } = true;
}

public sealed class CloudSalonServiceDto
{
    public string? Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Price is decimal, so currency amounts keep their exact cents instead of picking up binary
    /// rounding.
    /// </summary>
    public decimal Price { get; set; }
    public int DurationMinutes { get; set; }
    public string? CategoryId { get; set; }
    public string? Description { get; set; }
    public bool Active { get; set; } = true;
    public int SortOrder { get; set; }
}

public sealed class CloudSalonUpsellDto
{
    public string? Id { get; set; }
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public int ExtraMinutes { get; set; }
    public string? Category { get; set; }
    public string? ServiceId { get; set; }
    public string? Description { get; set; }
    public bool Active { get; set; } = true;
}

public sealed class CloudSalonTechnicianDto
{
    public string? Id { get; set; }
    public string Name { get; set; } = "";
    public string? PhotoPath { get; set; }
    public List<string>? Skills { get; set; }
    public bool Active { get; set; } = true;
    /// <summary>
    /// OffToday and EstimatedWaitMinutes fall back to false and 0 when omitted.
    /// </summary>
    public bool OffToday { get; set; }
    public int EstimatedWaitMinutes { get; set; }
    public List<CloudSalonWorkDayDto>? WorkDays { get; set; }
}

public sealed class CloudSalonWorkDayDto
{
    public int Day { get; set; }
    /// <summary>
    /// A day entry without the flag counts as working; Open and Close stay the strings as sent, or
    /// empty when omitted.
    /// </summary>
    public bool Working { get; set; } = true;
    public string Open { get; set; } = "";
    public string Close { get; set; } = "";
}

public sealed class StaffMobileListResponseDto
{
    public List<StaffMobileAccessRowDto>? Staff { get; set; }
}

public sealed class StaffMobileAccessRowDto
{
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Role { get; set; } = "";
    /// <summary>
    /// A row without the flag is not blocked, since Blocked defaults to false.
    /// </summary>
    public bool Blocked { get; set; }
}
