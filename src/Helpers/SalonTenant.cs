using System.Linq;

namespace SalonCheckin.Helpers;

/// <summary>
/// Client catalog rows must match the salon ID and/or phone before they are shown or cached.
/// </summary>
public static class SalonTenant
{
    /// <summary>
    /// A blank on either side never matches, even if both are blank.
    /// </summary>
    public static bool IdsMatch(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) &&
        !string.IsNullOrWhiteSpace(right) &&
        string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

    public static string Digits(string? phone) =>
        new(phone?.Where(char.IsDigit).ToArray() ?? []);

    /// <summary>True when both phones have ≥10 digits and last-10 digits match.</summary>
    public static bool PhonesMatch(string? left, string? right)
    {
        var a = Digits(left);
        var b = Digits(right);
        // Only the last 10 digits are compared, so "+1 (555) 123-4567" matches "5551234567". Fewer
        // than 10 digits never matches.
        if (a.Length < 10 || b.Length < 10)
        {
            return false;
        }

        var last10A = a.Length > 10 ? a[^10..] : a;
        var last10B = b.Length > 10 ? b[^10..] : b;
        return last10A == last10B;
    }

    /// <summary>
    /// Whether a client catalog belongs to the given salon session.
    /// Prefer the catalog salon ID when present; otherwise fall back to phone match.
    /// </summary>
    public static bool CatalogBelongsToSalon(
        string? catalogSalonId,
        string? catalogPhone,
        string expectedSalonId,
        string expectedPhone)
    {
        if (string.IsNullOrWhiteSpace(expectedSalonId))
        {
            return false;
        }

        // A nonblank catalog ID decides on its own. Phone matching is used only when the catalog
        // has no ID.
        var catalogId = catalogSalonId?.Trim() ?? "";
        if (catalogId.Length > 0)
        {
            return IdsMatch(catalogId, expectedSalonId);
        }

        return PhonesMatch(catalogPhone, expectedPhone);
    }

    /// <summary>Safe file-name segment derived from a SalonID (PascalCase name + 2-digit suffix).</summary>
    public static string FileSafeId(string? salonId)
    {
        var value = salonId?.Trim() ?? "";
        if (value.Length == 0)
        {
            return "";
        }

        // Every character other than a letter, digit, '-' or '_' becomes '-', so "A/B 01" gives
        // "A-B-01".
        return new string(value.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray());
    }
}
