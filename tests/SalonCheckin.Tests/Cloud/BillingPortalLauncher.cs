using SalonCheckin.Services.Onboarding;

namespace SalonCheckin.Services.Subscription;

/// <summary>
/// Test stand-in for the WPF billing modal launcher (src/Services/Subscription/BillingPortalLauncher.cs
/// opens a window): it records the page the coordinator asks for.
/// </summary>
public sealed class BillingPortalLauncher
{
    public BillingPortalLauncher(CloudSessionStore session)
    {
    }

    public List<string?> Opened { get; } = new();

    public void Open(string? billingPortalUrl = null) => Opened.Add(billingPortalUrl);

    public void OpenSmsPurchase() => Opened.Add("sms");
}
