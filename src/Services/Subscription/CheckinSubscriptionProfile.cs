namespace SalonCheckin.Services.Subscription;

/// <summary>
/// The salon's check-in subscription as last synced; cached on disk by <see cref="SubscriptionStateStore"/>.
/// </summary>
public sealed class CheckinSubscriptionProfile
{
    public string Plan { get; set; } = string.Empty;
    public string Tier { get; set; } = string.Empty;
    /// <summary>Normalized: active, trialing, grace, pastdue or expired.</summary>
    public string Status { get; set; } = string.Empty;
    public string StoreId { get; set; } = string.Empty;
    public string SubscriptionId { get; set; } = string.Empty;
    public string BillingPortalUrl { get; set; } = string.Empty;
    public DateTime? CurrentPeriodEndUtc { get; set; }
    public DateTime? GraceEndsAtUtc { get; set; }
    public DateTime? LastSyncUtc { get; set; }
    /// <summary>default = no trial.</summary>
    public DateTime TrialEndsAtUtc { get; set; }
    public bool IsPaused { get; set; }
    public bool IsTrialActive { get; set; }
    public bool IsPackageAcknowledged { get; set; }
    public bool UnlimitedDevices { get; set; }
    public int DevicesAllowed { get; set; }
}
