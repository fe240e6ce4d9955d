namespace SalonCheckin.Models;

/// <summary>Combo service — <see cref="IncludedUpsells"/> and <see cref="RecommendedUpsells"/> are Spa_Upsell_Offers setting names with long descriptions.</summary>
public class ServiceItem
{
    public int Id { get; set; }
    /// <summary>Setting file id (e.g. swedish_massage).</summary>
    public string SettingsId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public int DurationMinutes { get; set; }
    public string? PhotoPath { get; set; }
    /// <summary>
    /// Defaults to active when the setting omits it.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public string CategoryId { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string CategoryIcon { get; set; } = "◆";
    public int SortOrder { get; set; }
    public List<string> IncludedUpsells { get; set; } = new();
    public List<string> RecommendedUpsells { get; set; } = new();
}
