/*
 * Builds and parses ticket numbers made of a letter prefix, a yyMMdd day and a day sequence. The
 * printed and barcode forms share the prefix from PrefixFromBusinessName. TryParseSequence reads
 * either form back, trying the dashed layout first and then TryParse on the letters and digits
 * alone.
 */
namespace SalonCheckin.Helpers;

/// <summary>
/// Ticket numbers: {SalonAbbrev}-yyMMdd-{seq3} displayed on paper; no hyphens and a 4-digit sequence in the barcode.
/// Abbrev = first two letters of BusinessName (uppercase), one letter + "X", else legacy "MB".
/// Example: Sunny Nails → SU-260429-001 (print), SU2604290001 (barcode).
/// </summary>
public static class SalonTicketCode
{
    public const string LegacyPrefix = "MB";

    /// <summary>
    /// Only letters count. "Sunny Nails" gives SU, "Z 9" gives ZX, and a name with no letters gives
    /// MB.
    /// </summary>
    public static string PrefixFromBusinessName(string? businessName)
    {
        var letters = (businessName ?? string.Empty)
            .Where(char.IsLetter)
            .Take(2)
            .ToArray();
        if (letters.Length >= 2)
        {
            return $"{char.ToUpperInvariant(letters[0])}{char.ToUpperInvariant(letters[1])}";
        }

        if (letters.Length == 1)
        {
            return $"{char.ToUpperInvariant(letters[0])}X";
        }

        return LegacyPrefix;
    }

    /// <summary>
    /// D3 and D4 only pad, so sequence 1234 stays 1234 in both forms.
    /// </summary>
    public static string FormatPrinted(string businessName, string date6, int seq) =>
        $"{PrefixFromBusinessName(businessName)}-{date6}-{seq:D3}";

    public static string FormatBarcode(string businessName, string date6, int seq) =>
        $"{PrefixFromBusinessName(businessName)}{date6}{seq:D4}";

    /// <summary>Extracts day sequence from printed ticket number for the expected yyMMdd day key.</summary>
    public static bool TryParseSequence(string? ticketNumber, string? dayKey, out int sequence)
    {
        sequence = 0;
        if (string.IsNullOrWhiteSpace(ticketNumber) || string.IsNullOrWhiteSpace(dayKey))
        {
            return false;
        }

        var trimmed = ticketNumber.Trim();
        var tokens = trimmed.Split('-', StringSplitOptions.RemoveEmptyEntries);
        // Tokens are read from the end, so extra hyphens in the prefix still parse. The sequence
        // must be positive.
        if (tokens.Length >= 3 &&
            string.Equals(tokens[^2], dayKey, StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(tokens[^1], out sequence) &&
            sequence > 0)
        {
            return true;
        }

        // Example: "SU2604290001" with day key "260429" has no dashes, so it falls through here,
        // and TryParse yields sequence 1.
        var compact = new string(trimmed.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (!TryParse(compact, out _, out var date6, out sequence))
        {
            return false;
        }

        return string.Equals(date6, dayKey, StringComparison.Ordinal);
    }

    public static bool TryParse(string? compact, out string prefix, out string date6, out int seq)
    {
        prefix = string.Empty;
        date6 = string.Empty;
        seq = 0;
        // The 8 + width checks below leave at least two prefix characters, so "S260429001", with
        // length 10, is rejected.
        if (string.IsNullOrWhiteSpace(compact) || compact.Length < 8 + 3)
        {
            return false;
        }

        // Width 4 is tried first. "SU260429001" is too short for width 4 and splits at width 3
        // into SU, 260429 and 001.
        foreach (var width in new[] { 4, 3 })
        {
            if (compact.Length < 8 + width)
            {
                continue;
            }

            var seqPart = compact[^width..];
            var datePart = compact[^(width + 6)..^width];
            var prefixPart = compact[..^(width + 6)];
            if (string.IsNullOrEmpty(prefixPart) ||
                !seqPart.All(char.IsDigit) ||
                !datePart.All(char.IsDigit) ||
                !int.TryParse(seqPart, out var n) ||
                n <= 0 ||
                datePart.Length != 6)
            {
                continue;
            }

            var month = int.Parse(datePart[2..4]);
            var day = int.Parse(datePart[4..6]);
            // Only the 1–12 and 1–31 ranges are checked; the yy digits accept any value.
            if (month < 1 || month > 12 || day < 1 || day > 31)
            {
                continue;
            }

            prefix = prefixPart;
            date6 = datePart;
            seq = n;
            return true;
        }

        return false;
    }
}
