namespace SalonCheckin.Services.Subscription;

/// <summary>Builds the web pages the billing modal opens.</summary>
public static class PosWebBridgeLaunchUrls
{
    private const string DefaultSite = "https://cymerex.com";

    /// <summary>
    /// A synced portal URL with its own path is the page itself; a bare site (or none, then the
    /// default site) gets <paramref name="pathAndFragment"/>.
    /// </summary>
    public static string SubscribePageUrl(string? billingPortalUrl, string pathAndFragment)
    {
        if (!Uri.TryCreate((billingPortalUrl ?? string.Empty).Trim(), UriKind.Absolute, out var portal)
            || (portal.Scheme != Uri.UriSchemeHttps && portal.Scheme != Uri.UriSchemeHttp))
        {
            portal = new Uri(DefaultSite);
        }

        if (portal.AbsolutePath.Length > 1)
            return portal.AbsoluteUri;

        return portal.GetLeftPart(UriPartial.Authority) + "/" + (pathAndFragment ?? string.Empty).TrimStart('/');
    }

    /// <summary>
    /// Adds the session token to <paramref name="dest"/> so the page opens signed in. False without
    /// a token or with a destination that is not an absolute web address.
    /// </summary>
    public static bool TryBuildBridgedUrl(string dest, string? authToken, out string? bridged)
    {
        bridged = null;
        if (string.IsNullOrWhiteSpace(authToken)
            || !Uri.TryCreate(dest, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return false;
        }

        var builder = new UriBuilder(uri);
        var query = builder.Query.TrimStart('?');
        builder.Query = (query.Length > 0 ? query + "&" : string.Empty)
                        + "authToken=" + Uri.EscapeDataString(authToken.Trim());
        bridged = builder.Uri.AbsoluteUri;
        return true;
    }
}
