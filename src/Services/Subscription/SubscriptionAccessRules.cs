namespace SalonCheckin.Services.Subscription;

/// <summary>Status spelling and the date rules the mapper and the evaluator share.</summary>
public static class SubscriptionAccessRules
{
    /// <summary>
    /// Lower-case token without separators: "past_due" → "pastdue", "trial" → "trialing",
    /// "canceled"/"unpaid" → "expired"; blank stays blank.
    /// </summary>
    public static string NormalizeStatus(string? status)
    {
        var token = new string((status ?? string.Empty).Trim().ToLowerInvariant()
            .Where(ch => ch is not ('_' or '-' or ' ')).ToArray());
        return token switch
        {
            "trial" => "trialing",
            "canceled" or "cancelled" or "unpaid" or "incompleteexpired" => "expired",
            "cancelling" => "canceling",
            _ => token
        };
    }

    public static bool HasCurrentPaidPeriod(CheckinSubscriptionProfile? profile) =>
        profile?.CurrentPeriodEndUtc is DateTime end && end > DateTime.UtcNow;

    public static bool IsWithinTrialPeriod(CheckinSubscriptionProfile? profile) =>
        profile is not null && profile.TrialEndsAtUtc != default && profile.TrialEndsAtUtc > DateTime.UtcNow;

    public static bool HasActivePaidSubscription(CheckinSubscriptionProfile? profile) =>
        profile is not null && NormalizeStatus(profile.Status) is "active" or "canceling" && HasCurrentPaidPeriod(profile);
}
