/*
 * Cleans a spoken service name and maps it onto one entry of a caller's catalog. Matching tries,
 * in order, an exact or substring hit against each entry, then a fixed synonym table, then a fuzzy
 * name match, returning null when none succeeds.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SalonCheckin.SpeechEngine.Sanitizers;

public static class ServiceSanitizer
{
    private static readonly Dictionary<string, string[]> Synonyms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["manicure"] = new[] { "mani", "manicure", "nails" },
        ["pedicure"] = new[] { "pedi", "pedicure", "feet" },
        ["gel"] = new[] { "gel", "gel polish", "shellac" },
        ["acrylic"] = new[] { "acrylic", "acrylics", "full set" },
        ["massage"] = new[] { "massage", "rub" },
        ["facial"] = new[] { "facial", "face" },
        ["wax"] = new[] { "wax", "waxing" },
    };

    public static string Sanitize(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var t = raw.Trim().ToLowerInvariant();
        // Punctuation other than hyphens and apostrophes becomes a space, so "gel, polish!" ends
        // as "Gel Polish".
        t = Regex.Replace(t, @"[^\p{L}\p{N}\s\-']", " ");
        t = Regex.Replace(t, @"\s+", " ").Trim();
        return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(t);
    }

    public static string? MapToCatalog(string spoken, IEnumerable<string> catalog)
    {
        var clean = Sanitize(spoken);
        if (string.IsNullOrWhiteSpace(clean))
        {
            return null;
        }

        var list = catalog.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
        foreach (var name in list)
        {
            if (name.Equals(clean, StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }

            // Substring matching runs both ways inside the same pass, so the first catalog entry
            // wins: an earlier "Gel Manicure" beats a later exact "Gel" for spoken "gel".
            if (name.Contains(clean, StringComparison.OrdinalIgnoreCase) ||
                clean.Contains(name, StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
        }

        foreach (var (canonical, aliases) in Synonyms)
        {
            // "my feet" hits the alias "feet", so the first catalog entry containing "pedicure" is
            // returned.
            if (aliases.Any(a => clean.Contains(a, StringComparison.OrdinalIgnoreCase)))
            {
                var exact = list.FirstOrDefault(c => c.Contains(canonical, StringComparison.OrdinalIgnoreCase));
                if (exact != null)
                {
                    return exact;
                }
            }
        }

        var m = NameMatcher.FindBest(clean, list);
        // A fuzzy match that is not accepted yields null rather than a weak guess.
        if (!m.Accepted)
        {
            return null;
        }

        return m.Name;
    }
}
