/*
 * Holds the check-in access mode worked out from a subscription profile, together with the banner
 * and summary text the UI shows for it. Apply derives every field from a profile, and ApplyDenied
 * sets a denied state with no profile. Bootstrap is one shared instance, so calling Apply on it
 * changes what every holder of it sees.
 */
namespace SalonCheckin.Services.Subscription;

public sealed class WorkspaceSubscriptionAccess
{
    public static readonly WorkspaceSubscriptionAccess Bootstrap = new();

    public FeatureAccessMode Checkin { get; private set; }

    public string ReadOnlyBannerText { get; private set; } = string.Empty;

    public string StatusSummary { get; private set; } = "Subscription not synced";

    public CheckinSubscriptionProfile? Profile { get; private set; }

    public bool AllowsCheckinMutation => Checkin == FeatureAccessMode.Full;

    public bool AllowsCheckinView => Checkin != FeatureAccessMode.Denied;

    public bool IsCheckinReadOnly => Checkin == FeatureAccessMode.ReadOnly;

    public void Apply(CheckinSubscriptionProfile subscription)
    {
        // A null profile is ignored and the earlier state is kept, unlike ApplyDenied, which
        // clears it.
        if (subscription is null)
            return;

        Profile = subscription;
        Checkin = SubscriptionAccessEvaluator.GetCheckinAccessMode(subscription);
        // Paused read-only access gets its own message; full access gives an empty banner, so only
        // reduced access shows one.
        ReadOnlyBannerText = subscription.IsPaused && Checkin == FeatureAccessMode.ReadOnly
            ? "Subscription paused. Renew at cymerex.com to resume check-in."
            : Checkin == FeatureAccessMode.ReadOnly
                ? "Subscription inactive. Existing tickets stay view-only. Renew at cymerex.com."
                : Checkin == FeatureAccessMode.Denied
                    ? "Complete check-in subscription setup at cymerex.com."
                    : string.Empty;

        StatusSummary = SubscriptionPayloadMapper.BuildRefreshSummary(subscription);
    }

    public void ApplyDenied(string? reason = null)
    {
        Profile = null;
        Checkin = FeatureAccessMode.Denied;
        // A null reason uses the setup message; an empty string is kept and gives an empty banner.
        ReadOnlyBannerText = reason ?? "Complete check-in subscription setup at cymerex.com.";
        StatusSummary = "No active check-in subscription";
    }
}
