using SalonCheckin.Services.Onboarding;

namespace SalonCheckin.Services.Subscription;

/// <summary>
/// Test stand-in for the WPF billing modal launcher (src/Services/Subscription/BillingPortalLauncher.cs
/// opens a window): no test opens a billing page, so it does nothing.
/// </summary>
public sealed class BillingPortalLauncher
{
    public BillingPortalLauncher(CloudSessionStore session)
    {
    }

    public void Open(string? billingPortalUrl = null)
    {
    }

    public void OpenSmsPurchase()
    {
    }
}
