namespace SalonCheckin.Services.Subscription;

/// <summary>Check-in plan tiers and the Pro threshold where check-ins are effectively unlimited.</summary>
public static class CheckinPlanCatalog
{
    /// <summary>Pro tier limits at or above this value mean unlimited check-ins.</summary>
    public const int UnlimitedThreshold = 99;

    public const string ProductType = "checkin";

    /// <summary>
    /// Tier metadata for the given tier or plan name; unknown values map to Starter.
    /// </summary>
    public static CheckinPlanDefinition ForTier(string? tierOrPlan) => (tierOrPlan ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "pro" => Pro,
        "growth" => Growth,
        _ => Starter
    };

    /// <summary>Offline / server-unknown copy — prices now arrive from the merchant cloud login.</summary>
    public static CheckinPlanDefinition FallbackForTier(string? tierOrPlan) => ForTier(tierOrPlan);

    /// <summary>
    /// ForTier trims and lower-cases its input, so " PRO " maps to Pro. Null, empty and unknown
    /// names all fall back to Starter.
    /// </summary>
    public static readonly CheckinPlanDefinition Starter = new("starter", 29.95m, 1, false);
    public static readonly CheckinPlanDefinition Growth = new("growth", 39.95m, 3, false);
    /// <summary>
    /// Pro's limit is exactly UnlimitedThreshold, so the at-or-above rule always reads Pro as
    /// unlimited.
    /// </summary>
    public static readonly CheckinPlanDefinition Pro = new("pro", 49.95m, UnlimitedThreshold, true);
}
