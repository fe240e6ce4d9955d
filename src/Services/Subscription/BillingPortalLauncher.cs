using SalonCheckin.Services.Onboarding;
using SalonCheckin.Views.Billing;

namespace SalonCheckin.Services.Subscription;

/// <summary>
/// Opens the salon's subscription portal in the in-app modal
/// (<see cref="BillingPortalWindow"/>) backed by an embedded WebView2.
///
/// Every destination URL is wrapped through
/// <see cref="PosWebBridgeLaunchUrls.TryBuildBridgedUrl"/> with the active
/// session's auth token before it reaches the WebView2 host.
/// </summary>
public sealed class BillingPortalLauncher
{
    private readonly CloudSessionStore _session;

    public BillingPortalLauncher(CloudSessionStore session)
    {
        _session = session;
    }

    /// <summary>
    /// Opens the billing/plans portal modal, owned by the kiosk's main window when there is one.
    /// </summary>
    public void Open(string? billingPortalUrl = null)
    {
        // When billingPortalUrl is null the pricing section of the check-in page is passed as the
        // default path.
        var raw = PosWebBridgeLaunchUrls.SubscribePageUrl(
            billingPortalUrl,
            "/client-checkin.html#pricing-section");

        OpenBridged(raw);
    }

    /// <summary>
    /// Opens the SMS purchase page directly, wrapped through the same bridge as <see cref="Open(string?)"/>.
    /// </summary>
    public void OpenSmsPurchase()
    {
        const string SmsPurchaseUrl = "https://checkin-vendor.example/sms/purchase";
        OpenBridged(SmsPurchaseUrl);
    }

    /// <summary>
    /// Augments <paramref name="dest"/> with the active session's bridge params
    /// (falling back to the plain URL) and shows it in the billing portal modal.
    /// </summary>
    private void OpenBridged(string dest)
    {
        // If the bridged URL cannot be built, the plain destination opens instead, so the portal
        // still appears without the session's bridge parameters.
        var userScoped = PosWebBridgeLaunchUrls.TryBuildBridgedUrl(
            dest, _session.AuthToken, out var bridged) ? bridged! : dest;

        var owner = System.Windows.Application.Current?.MainWindow;
        var modal = new BillingPortalWindow(userScoped);
        // An owner is set only when a main window exists. Show returns at once rather than
        // blocking, and Activate brings the window to the front.
        if (owner is not null) modal.Owner = owner;
        modal.Show();
        modal.Activate();
    }
}
