namespace SalonCheckin.Services.Subscription;

/// <summary>
/// Full: a paid period, a running trial or a running grace period. ReadOnly: a known subscription
/// that lapsed or is paused. Denied: no profile or no status.
/// </summary>
public static class SubscriptionAccessEvaluator
{
    public static FeatureAccessMode GetCheckinAccessMode(CheckinSubscriptionProfile? profile)
    {
        var status = SubscriptionAccessRules.NormalizeStatus(profile?.Status);
        if (profile is null || status.Length == 0)
            return FeatureAccessMode.Denied;

        if (profile.IsPaused)
            return FeatureAccessMode.ReadOnly;

        var now = DateTime.UtcNow;
        var full = status switch
        {
            "active" or "canceling" or "pastdue" => SubscriptionAccessRules.HasCurrentPaidPeriod(profile),
            "trialing" => SubscriptionAccessRules.IsWithinTrialPeriod(profile),
            "grace" => profile.GraceEndsAtUtc is DateTime graceEnd && graceEnd > now,
            _ => false
        };

        return full ? FeatureAccessMode.Full : FeatureAccessMode.ReadOnly;
    }

    public static bool CanAccessCheckin(CheckinSubscriptionProfile? profile) =>
        GetCheckinAccessMode(profile) == FeatureAccessMode.Full;

    public static int GetDeviceLimit(CheckinSubscriptionProfile profile)
    {
        if (profile.UnlimitedDevices)
            return CheckinPlanCatalog.UnlimitedThreshold;

        return profile.DevicesAllowed > 0
            ? profile.DevicesAllowed
            : CheckinPlanCatalog.ForTier(profile.Plan).DevicesAllowed;
    }
}
