/*
 * Looks up one ticket by a scanned or typed code, first in the JSON check-in records and then in
 * the SQLite Tickets table, and returns the first match or null. All matching goes through
 * SameTicket. It accepts exact text, codes equal after stripping punctuation and a CHECKIN:
 * prefix, codes sharing any generated alias, and a short day-sequence number against a full ticket
 * dated today or yesterday. TryParseTicket splits a compacted code into prefix, six-digit date and
 * three- or four-digit sequence, and both Aliases and MatchesShortAgainstFull build on it. Both of
 * those depend on the local current date, so the same scan can match differently on another day.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SalonCheckin.SalonCheckinApi;

internal sealed class LanTicketDto
{
    public string TicketNumber { get; set; } = string.Empty;
    public string BarcodeValue { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    public string ServicesText { get; set; } = string.Empty;
    public string TechnicianName { get; set; } = string.Empty;
    public string Status { get; set; } = "CheckedIn";
    public decimal TotalPrice { get; set; }
    public DateTime Timestamp { get; set; }
}

/// <summary>Minimal ticket reader for LAN check-in handoff.</summary>
internal static class LanTicketStore
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static LanTicketDto? Find(string code)
    {
        // The code is trimmed once here; blank input returns null without touching disk.
        string scan = (code ?? string.Empty).Trim();
        if (scan.Length == 0) return null;

        string dataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SalonCheckin");
        string dailyPath = Path.Combine(dataRoot, "CheckInRecords.json");
        string dbPath = Path.Combine(dataRoot, "saloncheckin.db");
        // The database is consulted only when the JSON file is missing, has no match or fails to
        // parse.
        return ReadDailyJson(dailyPath, scan) ?? ReadDatabase(dbPath, scan);
    }

    private static LanTicketDto? ReadDailyJson(string path, string scan)
    {
        if (!File.Exists(path)) return null;
        try
        {
            List<DailyRow>? rows = JsonSerializer.Deserialize<List<DailyRow>>(File.ReadAllText(path), Json);
            // Newest record first, so when several records match the same code, the latest one is
            // returned.
            DailyRow? row = rows?
                .OrderByDescending(r => r.Timestamp)
                .FirstOrDefault(r => SameTicket(scan, r.TicketNumber) || SameTicket(scan, r.BarcodeValue));
            if (row == null) return null;
            string services = string.Join(", ",
                new[] { row.SelectedService }.Concat(row.SelectedUpsells ?? new List<string>())
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
            return new LanTicketDto
            {
                TicketNumber = string.IsNullOrWhiteSpace(row.TicketNumber) ? scan.Trim() : row.TicketNumber.Trim(),
                BarcodeValue = row.BarcodeValue ?? string.Empty,
                CustomerName = row.CustomerName ?? "Guest",
                CustomerPhone = Digits(row.CustomerPhone),
                ServiceName = string.IsNullOrWhiteSpace(row.SelectedService) ? services : row.SelectedService,
                ServicesText = services,
                TechnicianName = row.SelectedTechnician ?? string.Empty,
                Status = row.Status ?? "CheckedIn",
                TotalPrice = row.TotalPrice,
                Timestamp = row.Timestamp
            };
        }
        catch
        {
            return null;
        }
    }

    private static LanTicketDto? ReadDatabase(string dbPath, string scan)
    {
        if (!File.Exists(dbPath)) return null;
        {
            using SqliteConnection conn = new($"Data Source={dbPath}");
            conn.Open();
            using SqliteCommand cmd = conn.CreateCommand();
            // Newest ticket first by Id. The LEFT JOINs keep tickets with no check-in, customer,
            // service or technician. Each row is compared in C# with SameTicket, and the loop
            // stops at the first match.
            cmd.CommandText = @"SELECT t.TicketNumber, t.BarcodeValue, c.Name, c.Phone, s.Name, tech.Name, i.CheckInTime
FROM Tickets t
LEFT JOIN CheckIns i ON i.TicketId = t.Id
LEFT JOIN Customers c ON c.Id = i.CustomerId
LEFT JOIN Services s ON s.Id = i.ServiceId
LEFT JOIN Technicians tech ON tech.Id = i.TechnicianId
ORDER BY t.Id DESC";
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
            {
                string ticketNumber = r.IsDBNull(0) ? string.Empty : r.GetString(0);
                string barcode = r.IsDBNull(1) ? string.Empty : r.GetString(1);
                if (!SameTicket(scan, ticketNumber) && !SameTicket(scan, barcode)) continue;
                // Without a parseable check-in time, the ticket is stamped with the current local
                // time.
                DateTime at = DateTime.Now;
                if (!r.IsDBNull(6) && DateTime.TryParse(r.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime parsed))
                    at = parsed;
                return new LanTicketDto
                {
                    TicketNumber = string.IsNullOrWhiteSpace(ticketNumber) ? scan.Trim() : ticketNumber.Trim(),
                    BarcodeValue = barcode,
                    CustomerName = r.IsDBNull(2) ? "Guest" : r.GetString(2),
                    CustomerPhone = Digits(r.IsDBNull(3) ? null : r.GetString(3)),
                    ServiceName = r.IsDBNull(4) ? string.Empty : r.GetString(4),
                    ServicesText = r.IsDBNull(4) ? string.Empty : r.GetString(4),
                    TechnicianName = r.IsDBNull(5) ? string.Empty : r.GetString(5),
                    Status = "CheckedIn",
                    Timestamp = at
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Checks run from cheapest to costliest. A blank side never matches; next come exact
    /// ignore-case text and equal compacted forms, so "checkin:mb-&lt;yyMMdd&gt;-007" and
    /// "MB&lt;yyMMdd&gt;007" match. Then come shared aliases, and last a short number against a
    /// full code in either direction.
    /// </summary>
    internal static bool SameTicket(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;

        if (left.Equals(right, StringComparison.OrdinalIgnoreCase)) return true;

        string l = Compact(left);
        string r = Compact(right);
        if (l.Length == 0 || r.Length == 0) return false;
        if (l.Equals(r, StringComparison.OrdinalIgnoreCase)) return true;

        // Receipt QR and thermal line printers can disagree on MB vs 20-year date.
        if (Aliases(left).Overlaps(Aliases(right)))
            return true;

        // Short receipt shows only day-sequence; QR has full MB-yyMMdd-###.
        return MatchesShortAgainstFull(left, right) || MatchesShortAgainstFull(right, left);
    }

    /// <summary>
    /// Drops a leading CHECKIN: prefix, keeps only letters and digits, and uppercases the result.
    /// </summary>
    private static string Compact(string code)
    {
        string result = (code ?? string.Empty).Trim();
        if (result.StartsWith("CHECKIN:", StringComparison.OrdinalIgnoreCase))
            result = result["CHECKIN:".Length..];
        return new string(result.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// A short sequence is a raw code without a CHECKIN: or T- prefix that does not parse as a full
    /// ticket and holds one to six digits forming a positive number. Thus "#12" and "0007" qualify,
    /// and "0" does not.
    /// </summary>
    private static bool IsShortSequence(string code)
    {
        string raw = (code ?? string.Empty).Trim();
        if (raw.Length == 0) return false;
        if (raw.StartsWith("CHECKIN:", StringComparison.OrdinalIgnoreCase)) return false;
        if (raw.StartsWith("T-", StringComparison.OrdinalIgnoreCase)) return false;

        string compact = Compact(raw);
        if (TryParseTicket(compact, out _, out _, out _)) return false;

        string digits = new(raw.Where(char.IsDigit).ToArray());
        if (digits.Length == 0 || digits.Length > 6) return false;
        if (digits.Length is >= 7 and <= 11) return false; // phone

        return int.TryParse(digits, out int n) && n > 0;
    }

    /// <summary>
    /// Compares a short code's number with a full ticket's sequence, but only when the full
    /// ticket's date is today or yesterday in local time. Typed "12" matches MB-&lt;today&gt;-012,
    /// since leading zeros vanish in parsing, yet not the same code dated two days back. Up to
    /// three typed digits must equal the sequence; with more, a sequence whose text ends with them
    /// is also accepted.
    /// </summary>
    private static bool MatchesShortAgainstFull(string maybeShort, string maybeFull)
    {
        if (!IsShortSequence(maybeShort)) return false;
        string seqDigits = new((maybeShort ?? string.Empty).Where(char.IsDigit).ToArray());
        if (!int.TryParse(seqDigits, out int want) || want <= 0) return false;

        string compact = Compact(maybeFull);
        if (!TryParseTicket(compact, out _, out string date6, out int full)) return false;

        foreach (DateTime day in new[] { DateTime.Today, DateTime.Today.AddDays(-1) })
        {
            if (!date6.Equals(day.ToString("yyMMdd"), StringComparison.Ordinal)) continue;
            if (seqDigits.Length <= 3) return want == full;
            return want == full || full.ToString().EndsWith(seqDigits, StringComparison.Ordinal);
        }

        return false;
    }

    /// <summary>
    /// Collects the spellings one ticket may print as: its compacted form, and for a parsed ticket
    /// the variants under its own prefix and under MB. A short sequence gets MB variants dated
    /// today and yesterday. Two codes match in SameTicket when their sets share any entry.
    /// </summary>
    private static HashSet<string> Aliases(string code)
    {
        HashSet<string> set = new(StringComparer.OrdinalIgnoreCase);
        string compact = Compact(code);
        if (compact.Length > 0) set.Add(compact);

        if (TryParseTicket(compact, out string prefix, out string date6, out int seq))
        {
            AddSequenceAliases(set, prefix, date6, seq);
            if (!prefix.Equals("MB", StringComparison.OrdinalIgnoreCase))
                AddSequenceAliases(set, "MB", date6, seq);
            return set;
        }

        if (IsShortSequence(code))
        {
            string digits = new((code ?? string.Empty).Where(char.IsDigit).ToArray());
            if (int.TryParse(digits, out int n) && n > 0)
            {
                DateTime day = DateTime.Today;
                AddSequenceAliases(set, "MB", day.ToString("yyMMdd"), n);
                AddSequenceAliases(set, "MB", day.AddDays(-1).ToString("yyMMdd"), n);
            }
        }

        return set;
    }

    /// <summary>
    /// For prefix MB, date D and sequence 7, this adds MB-D-007, MBD007, MBD0007, MB20D007 and
    /// MB20D0007, where "20" plus D forms an eight-digit date. Nothing is added when the date is
    /// not six characters long, the sequence is not positive or the prefix is blank.
    /// </summary>
    private static void AddSequenceAliases(HashSet<string> set, string prefix, string date6, int seq)
    {
        if (date6.Length != 6 || seq <= 0 || string.IsNullOrWhiteSpace(prefix)) return;
        string year = "20" + date6;
        set.Add($"{prefix}-{date6}-{seq:D3}");
        set.Add($"{prefix}{date6}{seq:D3}");
        set.Add($"{prefix}{date6}{seq:D4}");
        set.Add($"{prefix}{year}{seq:D3}");
        set.Add($"{prefix}{year}{seq:D4}");
    }

    /// <summary>
    /// Reads a compacted code from the right: the sequence is the last four digits, then the last
    /// three, the six characters before it are the date, and the rest is the prefix, which must not
    /// be empty. Four digits are tried first, so for MB&lt;yyMMdd&gt;007 the four-digit split puts
    /// the letter B in the date part and fails, and the three-digit split then yields sequence 7.
    /// The date must be all digits with a month of 1–12 and a day of 1–31; the year is not checked.
    /// </summary>
    private static bool TryParseTicket(string compact, out string prefix, out string date6, out int seq)
    {
        prefix = string.Empty;
        date6 = string.Empty;
        seq = 0;
        if (string.IsNullOrWhiteSpace(compact) || compact.Length < 11) return false;

        foreach (int seqLen in new[] { 4, 3 })
        {
            if (compact.Length < 8 + seqLen) continue;
            string seqPart = compact[^seqLen..];
            string datePart = compact[(compact.Length - seqLen - 6)..^seqLen];
            string prefPart = compact[..(compact.Length - seqLen - 6)];
            if (prefPart.Length == 0 || !seqPart.All(char.IsDigit)) continue;
            if (!datePart.All(char.IsDigit) || !int.TryParse(seqPart, out int parsedSeq) || parsedSeq <= 0) continue;
            if (datePart.Length != 6) continue;
            int month = int.Parse(datePart.Substring(2, 2));
            int day = int.Parse(datePart.Substring(4, 2));
            if (month is < 1 or > 12 || day is < 1 or > 31) continue;

            prefix = prefPart;
            date6 = datePart;
            seq = parsedSeq;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unlike LanClientStore.PhoneKey, keeps every digit, including a leading country 1.
    /// </summary>
    private static string Digits(string? phone) => new((phone ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// The fields read from one record of the check-in JSON file, matched case-insensitively
    /// through the shared options.
    /// </summary>
    private sealed class DailyRow
    {
        public string? TicketNumber { get; set; }
        public string? BarcodeValue { get; set; }
        public DateTime Timestamp { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerPhone { get; set; }
        public string? SelectedService { get; set; }
        public List<string>? SelectedUpsells { get; set; }
        public string? SelectedTechnician { get; set; }
        public string? Status { get; set; }
        public decimal TotalPrice { get; set; }
    }
}
