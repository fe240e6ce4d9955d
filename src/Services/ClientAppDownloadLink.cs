namespace SalonCheckin.Services;

/// <summary>
/// Download URL for the client app, with the salon id added as <c>?salon=SHOP</c>.
/// </summary>
public static class ClientAppDownloadLink
{
    public const string DefaultPageUrl = "https://checkin-app.example/get";

    /// <summary>
    /// Builds the link from an absolute https page URL; false when the URL is not usable.
    /// </summary>
    public static bool TryBuild(string? pageUrl, string? salonId, out string link)
    {
        link = string.Empty;
        if (!Uri.TryCreate(pageUrl?.Trim(), UriKind.Absolute, out var page))
        {
            return false;
        }

        if (!string.Equals(page.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var sid = SanitizeSalonId(salonId);
        if (sid == null)
        {
            // An unusable salon id gives the plain page link rather than failing.
            link = page.ToString();
            return true;
        }

        var builder = new UriBuilder(page);
        // Existing query parameters are kept and salon is appended, e.g. "?ref=kiosk" becomes
        // "?ref=kiosk&salon=SHOP".
        var oldQuery = builder.Query.TrimStart('?');
        var add = "salon=" + Uri.EscapeDataString(sid);
        builder.Query = string.IsNullOrEmpty(oldQuery) ? add : oldQuery + "&" + add;
        link = builder.Uri.ToString();
        return true;
    }

    /// <summary>
    /// Safe salon id, or <c>null</c> when there is nothing to add.
    /// Letters, digits, '-' and '_' only, up to 64 chars.
    /// </summary>
    public static string? SanitizeSalonId(string? salonId)
    {
        if (string.IsNullOrWhiteSpace(salonId))
        {
            return null;
        }

        var raw = salonId.Trim();
        // After trimming, a non-empty id longer than 64 characters is rejected whole, not cut
        // down.
        if (raw.Length is < 1 or > 64)
        {
            return null;
        }

        foreach (var ch in raw)
        {
            // char.IsLetterOrDigit accepts non-ASCII letters, which EscapeDataString then
            // percent-encodes in the link.
            if (!(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_'))
            {
                return null;
            }
        }

        return raw;
    }
}
