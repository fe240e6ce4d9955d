/*
 * Derives salon IDs from a salon name by joining its alphanumeric words in PascalCase and
 * appending the first free two-digit number. EnsureForSalonName keeps a current ID that is the
 * name's base plus exactly two digits. Otherwise it calls FromSalonName with the current ID
 * removed from the taken set, so that number can be issued again.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace SalonCheckin.Helpers;

/// <summary>
/// Builds SalonID from the salon name: every word in PascalCase + suffix (01, 02, …).
/// Example: "Sunny Nail Lounge" → SunnyNailLounge01; second shop → SunnyNailLounge02.
/// </summary>
public static partial class SalonIdGenerator
{
    public static string FromSalonName(string salonName, IEnumerable<string>? existingSalonIds = null)
    {
        var baseId = ToBaseId(salonName);
        if (string.IsNullOrEmpty(baseId))
        {
            baseId = "Salon";
        }

        // Taken IDs are trimmed and compared ignoring case, so "sunnynaillounge01 " blocks
        // SunnyNailLounge01.
        var used = new HashSet<string>(
            (existingSalonIds ?? [])
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim()),
            StringComparer.OrdinalIgnoreCase);

        for (var n = 1; n <= 99; n++)
        {
            var candidate = $"{baseId}{n:00}";
            if (!used.Contains(candidate))
            {
                return candidate;
            }
        }

        // Once 01 to 99 are all taken, GUID hex follows the base, and the result is cut to the
        // base length plus 8. For example, a 10-character base gives 18 characters.
        return $"{baseId}{Guid.NewGuid():N}"[..Math.Min(50, baseId.Length + 8)];
    }

    /// <summary>
    /// Keeps the current SalonID when it already matches the name (e.g. SunnyNailLounge01).
    /// Regenerates only when blank/unset or assigned for a different salon name.
    /// </summary>
    public static string EnsureForSalonName(string salonName, string? currentSalonId, IEnumerable<string>? existingSalonIds = null)
    {
        var baseId = ToBaseId(salonName);
        if (string.IsNullOrEmpty(baseId))
        {
            baseId = "Salon";
        }

        if (!string.IsNullOrWhiteSpace(currentSalonId))
        {
            var current = currentSalonId.Trim();
            // Example: for name "Sunny Nail Lounge", the current ID "SunnyNailLounge02" is kept
            // because the remainder "02" is exactly two digits. "SunnyNailLounge2" and
            // "SunnyNailLounge" are not kept.
            if (current.StartsWith(baseId, StringComparison.OrdinalIgnoreCase)
                && SuffixNumberRegex().IsMatch(current[baseId.Length..]))
            {
                return current;
            }
        }

        var others = (existingSalonIds ?? [])
            .Where(id => !string.IsNullOrWhiteSpace(id)
                         && !string.Equals(id.Trim(), currentSalonId?.Trim(), StringComparison.OrdinalIgnoreCase));

        return FromSalonName(salonName, others);
    }

    public static string ToBaseId(string? salonName)
    {
        if (string.IsNullOrWhiteSpace(salonName))
        {
            return string.Empty;
        }

        // Runs of non-ASCII-alphanumeric characters split the name. For example, "sunny-nail
        // LOUNGE" gives SunnyNailLOUNGE, because all-uppercase tokens stay as they are.
        var combined = string.Concat(Regex.Split(salonName.Trim(), "[^A-Za-z0-9]+")
            .Where(p => p.Length > 0)
            .Select(ToPascalToken));

        if (combined.Length > 40)
        {
            combined = combined[..40];
        }

        return combined;
    }

    private static string ToPascalToken(string token)
    {
        if (token.Length == 0)
        {
            return token;
        }

        if (token.All(char.IsUpper) || token.All(char.IsDigit))
        {
            return token;
        }

        return char.ToUpperInvariant(token[0]) + token[1..].ToLowerInvariant();
    }

    [GeneratedRegex(@"^\d{2}$")]
    private static partial Regex SuffixNumberRegex();
}
