/*
 * Builds a per-phone client directory by merging three optional local sources under the user's
 * local application data folder: the SQLite customer and check-in tables, a JSON list of check-in
 * records, and a JSON birthday map. Read normalizes every phone with PhoneKey and passes one
 * shared dictionary through the three readers in that fixed order. GetOrAdd keeps the first
 * non-blank name seen, and Touch folds each visit into counts, first and last visit times, and
 * first-seen favorites. Each reader skips a missing file and swallows its own errors, so one bad
 * source leaves the rows already gathered in place. The merged rows are then sorted and summarized
 * into top-eight service and technician tallies.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SalonCheckin.SalonCheckinApi;

/// <summary>
/// Result of LanClientStore.Read: the sorted client rows plus the most common favorite services and
/// technicians across them.
/// </summary>
internal sealed class LanClientDirectoryDto
{
    public string SalonId { get; set; } = string.Empty;
    public List<LanClientRowDto> Clients { get; set; } = new();
    public List<LanNameCountDto> TopServices { get; set; } = new();
    public List<LanNameCountDto> TopTechnicians { get; set; } = new();
}

internal sealed class LanClientRowDto
{
    public string Phone { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int? BirthdayMonth { get; set; }
    public int? BirthdayDay { get; set; }
    /// <summary>
    /// Defaults to true, and none of the readers in this class set it to false.
    /// </summary>
    public bool SmsOptIn { get; set; } = true;
    /// <summary>
    /// Raised once per Touch call. It therefore counts a customer row with a parseable last-visit
    /// time plus every check-in row and JSON record for the same phone.
    /// </summary>
    public int VisitCount { get; set; }
    public DateTime? FirstVisitUtc { get; set; }
    public DateTime? LastVisitUtc { get; set; }
    public string? LastTechnician { get; set; }
    public string? LastServices { get; set; }
    /// <summary>
    /// The first service seen for the phone, not the most frequent one: Touch fills it only while
    /// it is still blank.
    /// </summary>
    public string? FavoriteService { get; set; }
    public string? FavoriteTechnician { get; set; }
}

internal sealed class LanNameCountDto
{
    public string Name { get; set; } = string.Empty;
    public int Count { get; set; }
}

/// <summary>Phone-number CRM reader for the LAN pad (SQLite history + daily JSON + local birthdays).</summary>
internal static class LanClientStore
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static LanClientDirectoryDto Read(string salonId)
    {
        string dataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SalonCheckin");
        string dbPath = Path.Combine(dataRoot, "saloncheckin.db");
        string dailyPath = Path.Combine(dataRoot, "CheckInRecords.json");
        string birthdayPath = Path.Combine(dataRoot, "ClientBirthdays.json");

        Dictionary<string, LanClientRowDto> byPhone = new(StringComparer.OrdinalIgnoreCase);
        // Order matters here. The database runs first, so its names and favorites win over those
        // from the JSON files, because later calls never overwrite a non-blank name or favorite.
        ReadCustomersAndCheckIns(dbPath, byPhone);
        ReadDailyJson(dailyPath, byPhone);
        ReadBirthdays(birthdayPath, byPhone);

        // Most recent visit comes first. Clients with no known visit sort last through
        // DateTime.MinValue, and ties are broken by name.
        List<LanClientRowDto> clients = byPhone.Values
            .OrderByDescending(c => c.LastVisitUtc ?? DateTime.MinValue)
            .ThenBy(c => c.Name)
            .ToList();

        return new LanClientDirectoryDto
        {
            SalonId = salonId,
            Clients = clients,
            TopServices = Top(clients, c => c.FavoriteService),
            TopTechnicians = Top(clients, c => c.FavoriteTechnician)
        };
    }

    /// <summary>
    /// Counts non-blank, trimmed names case-insensitively and keeps the eight largest groups. The
    /// group key is the first spelling met, so "Gel", "gel " and "GEL" give one entry "Gel" with
    /// Count 3. Ties keep input order because OrderByDescending is a stable sort.
    /// </summary>
    private static List<LanNameCountDto> Top(IEnumerable<LanClientRowDto> rows, Func<LanClientRowDto, string?> pick) =>
        rows.Select(pick)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!.Trim())
            .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .Take(8)
            .Select(g => new LanNameCountDto { Name = g.Key, Count = g.Count() })
            .ToList();

    private static void ReadCustomersAndCheckIns(string dbPath, Dictionary<string, LanClientRowDto> byPhone)
    {
        // A missing database is not an error; the directory is then built from the JSON sources
        // alone.
        if (!File.Exists(dbPath)) return;
        try
        {
            using SqliteConnection conn = new($"Data Source={dbPath}");
            conn.Open();

            using SqliteCommand customers = conn.CreateCommand();
            customers.CommandText = "SELECT Name, Phone, LastVisitAt FROM Customers";
            using (SqliteDataReader r = customers.ExecuteReader())
            {
                while (r.Read())
                {
                    string phone = PhoneKey(r.IsDBNull(1) ? null : r.GetString(1));
                    // Fewer than seven digits after normalization counts as no usable phone, and
                    // the row is skipped.
                    if (phone.Length < 7) continue;
                    LanClientRowDto row = GetOrAdd(byPhone, phone, r.IsDBNull(0) ? string.Empty : r.GetString(0));
                    // LastVisitAt is stored as text. AssumeLocal reads a value without an offset
                    // as local time. An unparseable value still leaves the client listed, but adds
                    // no visit.
                    if (!r.IsDBNull(2) && DateTime.TryParse(r.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime last))
                        Touch(row, last, null, null);
                }
            }

            using SqliteCommand hist = conn.CreateCommand();
            // Each check-in row is one visit. The LEFT JOINs keep check-ins whose service or
            // technician is missing, which yields nulls that Touch ignores.
            hist.CommandText = @"SELECT c.Name, c.Phone, i.CheckInTime, s.Name, t.Name
FROM CheckIns i
JOIN Customers c ON c.Id = i.CustomerId
LEFT JOIN Services s ON s.Id = i.ServiceId
LEFT JOIN Technicians t ON t.Id = i.TechnicianId";
            using SqliteDataReader h = hist.ExecuteReader();
            while (h.Read())
            {
                string phone = PhoneKey(h.IsDBNull(1) ? null : h.GetString(1));
                if (phone.Length < 7) continue;
                LanClientRowDto row = GetOrAdd(byPhone, phone, h.IsDBNull(0) ? string.Empty : h.GetString(0));
                DateTime? at = null;
                if (!h.IsDBNull(2) && DateTime.TryParse(h.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime t))
                    at = t;
                Touch(row, at, h.FieldCount > 3 && !h.IsDBNull(3) ? h.GetString(3) : null, h.FieldCount > 4 && !h.IsDBNull(4) ? h.GetString(4) : null);
            }
        }
        catch
        {
            // best-effort CRM
        }
    }

    private static void ReadDailyJson(string path, Dictionary<string, LanClientRowDto> byPhone)
    {
        if (!File.Exists(path)) return;
        try
        {
            List<DailyRow>? rows = JsonSerializer.Deserialize<List<DailyRow>>(File.ReadAllText(path), Json);
            if (rows == null) return;
            foreach (DailyRow r in rows)
            {
                string phone = PhoneKey(r.CustomerPhone);
                if (phone.Length < 7) continue;
                LanClientRowDto row = GetOrAdd(byPhone, phone, r.CustomerName ?? string.Empty);
                // Joins the main service and its upsells into one comma list and drops blanks. For
                // example, service "Manicure" with upsells "" and "Paraffin" gives "Manicure,
                // Paraffin", and Touch then takes "Manicure" as the favorite if none is set yet.
                string services = string.Join(", ", new[] { r.SelectedService }.Concat(r.SelectedUpsells ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)));
                // Timestamp is not nullable, so a record without one deserializes to
                // DateTime.MinValue and is touched with that time.
                Touch(row, r.Timestamp, services, r.SelectedTechnician);
            }
        }
        catch
        {
        }
    }

    private static void ReadBirthdays(string path, Dictionary<string, LanClientRowDto> byPhone)
    {
        if (!File.Exists(path)) return;
        try
        {
            Dictionary<string, string>? map = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path), Json);
            if (map == null) return;
            foreach ((string key, string value) in map)
            {
                // Only keys of the form phone:<number> are used. The value must be two integers
                // joined by one hyphen, read as month then day, so "3-14" gives month 3 and day
                // 14. Neither range is checked.
                if (!key.StartsWith("phone:", StringComparison.OrdinalIgnoreCase)) continue;
                string phone = PhoneKey(key["phone:".Length..]);
                if (phone.Length < 7) continue;
                string[] parts = (value ?? string.Empty).Split('-');
                if (parts.Length != 2 || !int.TryParse(parts[0], out int m) || !int.TryParse(parts[1], out int d)) continue;
                // Birthdays are read last, so a phone known only from this file yields a row with
                // no name and no visits.
                LanClientRowDto row = GetOrAdd(byPhone, phone, string.Empty);
                row.BirthdayMonth = m;
                row.BirthdayDay = d;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the row for an already-normalized phone, creating it on first sight. A name fills
    /// the row only while its name is blank, so the first non-blank name wins.
    /// </summary>
    private static LanClientRowDto GetOrAdd(Dictionary<string, LanClientRowDto> byPhone, string phone, string name)
    {
        if (!byPhone.TryGetValue(phone, out LanClientRowDto? row))
        {
            row = new LanClientRowDto { Phone = phone, SmsOptIn = true };
            byPhone[phone] = row;
        }

        if (string.IsNullOrWhiteSpace(row.Name) && !string.IsNullOrWhiteSpace(name))
            row.Name = name.Trim();
        return row;
    }

    /// <summary>
    /// Folds one visit into the row, and VisitCount rises even when the time is null. Services and
    /// technician update the last-visit fields only when the visit is at or after the current last,
    /// so with equal times the later call wins. Favorites are set once, from the first non-blank
    /// values, and the service favorite is the text before the first comma.
    /// </summary>
    private static void Touch(LanClientRowDto row, DateTime? at, string? services, string? tech)
    {
        row.VisitCount++;
        if (at is { } visit)
        {
            if (row.FirstVisitUtc == null || visit < row.FirstVisitUtc)
                row.FirstVisitUtc = visit;
            if (row.LastVisitUtc == null || visit >= row.LastVisitUtc)
            {
                row.LastVisitUtc = visit;
                if (!string.IsNullOrWhiteSpace(services)) row.LastServices = services.Trim();
                if (!string.IsNullOrWhiteSpace(tech)) row.LastTechnician = tech.Trim();
            }
        }

        if (!string.IsNullOrWhiteSpace(services)
            && string.IsNullOrWhiteSpace(row.FavoriteService))
            row.FavoriteService = services.Split(',')[0].Trim();

        if (!string.IsNullOrWhiteSpace(tech)
            && string.IsNullOrWhiteSpace(row.FavoriteTechnician))
            row.FavoriteTechnician = tech.Trim();
    }

    /// <summary>
    /// Strips non-digits, drops a leading 1 from an 11-digit number, then keeps the last ten
    /// digits. For example, "+1 (555) 010-0199" becomes "15550100199" and then "5550100199". A
    /// 12-digit string keeps its last ten, shorter input returns its digits unchanged, and null
    /// gives an empty string.
    /// </summary>
    internal static string PhoneKey(string? phone)
    {
        string digits = new((phone ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length == 11 && digits[0] == '1') digits = digits[1..];
        return digits.Length >= 10 ? digits[^10..] : digits;
    }

    /// <summary>
    /// The fields read from one record of the check-in JSON file, matched case-insensitively
    /// through the shared options.
    /// </summary>
    private sealed class DailyRow
    {
        public string? CustomerName { get; set; }
        public string? CustomerPhone { get; set; }
        public DateTime Timestamp { get; set; }
        public string? SelectedService { get; set; }
        public List<string>? SelectedUpsells { get; set; }
        public string? SelectedTechnician { get; set; }
    }
}
