namespace SalonCheckin.Models.Settings;

// Catalog entries saved in Settings.json. The admin pages create entries without an id and then save by id,
// so every id starts as a new unique string.

public sealed class CategoryDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public int SortOrder { get; set; }
    public bool Active { get; set; } = true;
}

public sealed class ServiceDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal Price { get; set; }
    public int DurationMinutes { get; set; }
    public string CategoryId { get; set; } = "";
    public List<string> IncludedUpsells { get; set; } = new();
    public List<string> RecommendedUpsells { get; set; } = new();
    public bool Active { get; set; } = true;
    public int SortOrder { get; set; }
}

public sealed class UpsellDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public int ExtraMinutes { get; set; }
    public string Category { get; set; } = "";
    /// <summary>Service the add-on belongs to; null = any service.</summary>
    public string? ServiceId { get; set; }
    public string Description { get; set; } = "";
    public bool IsPremium { get; set; }
    public bool Active { get; set; } = true;
}

public sealed class TechnicianDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string PhotoPath { get; set; } = "";
    /// <summary>Category ids the technician works in.</summary>
    public List<string> Skills { get; set; } = new();
    public bool Active { get; set; } = true;
    public bool OffToday { get; set; }
    public bool IsAvailable { get; set; }
    public int EstimatedWaitMinutes { get; set; }
    public int SpeedRating { get; set; }
    public List<TechnicianWorkDayDefinition> WorkDays { get; set; } = new();
}
