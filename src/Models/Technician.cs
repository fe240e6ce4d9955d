namespace SalonCheckin.Models;

/// <summary>Technician as the kiosk uses it at run time, built from a settings definition or a database row.</summary>
public class Technician
{
    public int Id { get; set; }
    /// <summary>Id of the settings definition the technician came from.</summary>
    public string SettingsId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? PhotoPath { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>On shift right now.</summary>
    public bool IsAvailable { get; set; }
    public bool IsWorkingToday { get; set; }
    public string AvailabilityLabel { get; set; } = string.Empty;
    public List<string> SkillCategoryIds { get; set; } = new();
    /// <summary>Skill category ids joined with commas.</summary>
    public string SkillTags { get; set; } = string.Empty;
    public int SpeedRating { get; set; }
    public int EstimatedWaitMinutes { get; set; }
}
