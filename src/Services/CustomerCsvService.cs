/*
 * Export reads all customers from the database and writes a header row plus one row per customer
 * as UTF-8, with dates as round-trip UTC text. Import picks the text from a .csv or from the
 * customers.csv inside a .zip. It then splits that text with a quote-aware parser into
 * header-keyed rows and maps each row through lists of accepted column names. Finally it hands the
 * resulting customers, together with the replace flag, to the database, whose result is returned.
 * Rows missing a name or phone are dropped before the database sees them.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using SalonCheckin.Models;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services;

/// <summary>
/// One CSV format for both directions. Export writes every known customer in full,
/// preferred tech and visit dates included. Import re-reads it, and also accepts
/// other CSVs: a first row naming a phone column and a name column is enough
/// to add customers.
/// </summary>
public sealed class CustomerCsvService
{
    private readonly IDatabaseService _database;

    public CustomerCsvService(IDatabaseService database)
    {
        _database = database;
    }

    /// <param name="path">The .csv file to write.</param>
    public async Task ExportAsync(string path)
    {
        var customers = await _database.ListCustomersAsync().ConfigureAwait(false);
        // Each header matches the first name Parse looks up for that field, so an exported file
        // re-imports with every column.
        var lines = new List<string>
        {
            CsvLine("Name", "Phone", "Email", "ClientId", "SalonId", "Verified", "PreferredTechnicianId", "CreatedAt", "LastVisitAt"),
        };
        foreach (var c in customers)
        {
            // Null fields become empty cells, and Verified is written through the invariant
            // culture as "True" or "False", which BoolCell accepts again.
            lines.Add(CsvLine(
                c.Name,
                c.Phone,
                c.Email,
                c.ClientId,
                c.SalonId,
                c.Verified,
                c.PreferredTechnicianId,
                c.CreatedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                c.LastVisitAt?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)));
        }

        // Encoding.UTF8 writes a byte order mark; the UTF-8 readers in ReadCustomersCsvAsync strip
        // it again, so the first header still reads as "Name".
        await File.WriteAllLinesAsync(path, lines, Encoding.UTF8).ConfigureAwait(false);
    }

    public async Task<CustomerImportResult> ImportAsync(string path, bool replace)
    {
        // Read failures, such as a zip without customers.csv, propagate to the caller before
        // anything reaches the database.
        var csv = await ReadCustomersCsvAsync(path).ConfigureAwait(false);
        var customers = Parse(csv);
        return await _database.ImportCustomersAsync(customers, replace).ConfigureAwait(false);
    }

    /// <summary>
    /// A zip is read through the customers.csv it holds; any other file is read directly.
    /// </summary>
    private static async Task<string> ReadCustomersCsvAsync(string path)
    {
        // The extension alone decides the branch; file contents are not inspected.
        if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(path);
            // Entries match by file name only, so customers.csv in any folder of the zip is found,
            // and the first match wins.
            var entry = zip.Entries.FirstOrDefault(
                e => e.Name.Equals("customers.csv", StringComparison.OrdinalIgnoreCase));
            if (entry is null)
            {
                throw new InvalidDataException("That zip does not contain customers.csv.");
            }

            using var stream = entry.Open();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return await reader.ReadToEndAsync().ConfigureAwait(false);
        }

        return await File.ReadAllTextAsync(path, Encoding.UTF8).ConfigureAwait(false);
    }

    private static List<Customer> Parse(string text)
    {
        var rows = ParseCsv(text);
        var customers = new List<Customer>();
        foreach (var row in rows)
        {
            var name = Cell(row, "Name", "FullName", "CustomerName", "ClientName", "cust_Name");
            var phone = Cell(row, "Phone", "Mobile", "Tel", "PhoneNumber", "cust_Phone");
            // Rows without both a name and a phone are skipped without being counted here.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(phone))
            {
                continue;
            }

            // A missing or unparsable CreatedAt leaves default(DateTime).
            var createdAt = default(DateTime);
            // RoundtripKind honours the trailing Z written by export, so the value comes back with
            // UTC kind.
            if (DateTime.TryParse(Cell(row, "CreatedAt"), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var created))
            {
                createdAt = created;
            }

            DateTime? lastVisit = null;
            var lastText = Cell(row, "LastVisitAt", "LastVisitUtc", "LastVisit", "Date");
            // Tries the exported round-trip form first, then falls back to month-first US text
            // such as "3/4 2:15 PM" style values from other systems.
            if (DateTime.TryParse(lastText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var last)
                || DateTime.TryParse(lastText, CultureInfo.GetCultureInfo("en-US"),
                    DateTimeStyles.AllowWhiteSpaces, out last))
            {
                lastVisit = last;
            }

            int? techId = null;
            // A blank or non-integer value leaves the preferred technician null.
            if (int.TryParse(Cell(row, "PreferredTechnicianId"), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var tech))
            {
                techId = tech;
            }

            customers.Add(new Customer
            {
                Name = name.Trim(),
                Phone = phone.Trim(),
                Email = Cell(row, "Email"),
                ClientId = Cell(row, "ClientId", "SyncId"),
                SalonId = Cell(row, "SalonId"),
                Verified = BoolCell(row, "Verified"),
                PreferredTechnicianId = techId,
                CreatedAt = createdAt,
                LastVisitAt = lastVisit,
            });
        }

        return customers;
    }

    /// <summary>
    /// Returns the first listed column that exists with a non-blank value, trimmed; names match
    /// case-insensitively because ParseCsv builds its rows with OrdinalIgnoreCase; returns null
    /// when none match.
    /// </summary>
    private static string? Cell(Dictionary<string, string> row, params string[] names)
    {
        foreach (var name in names)
        {
            if (row.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }

    private static bool BoolCell(Dictionary<string, string> row, string name)
    {
        var text = Cell(row, name);
        // Only these exact spellings count as true, so "TRUE" or "y" read as false.
        return text is "1" or "true" or "True" or "yes" or "Yes";
    }

    /// <summary>
    /// Minimal RFC-4180 reader: header row + data rows, '"' quoting with "" escapes,
    /// quoted cells may hold commas and newlines.
    /// </summary>
    private static List<Dictionary<string, string>> ParseCsv(string text)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var cell = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Inside quotes, commas and newlines are literal text, and a doubled quote adds one
            // quote character.
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        cell.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    cell.Append(c);
                }

                continue;
            }

            // A quote outside quoting opens it even mid-cell, so ab"c,d" reads as the single cell
            // abc,d.
            if (c == '"')
            {
                inQuotes = true;
            }
            else if (c == ',')
            {
                record.Add(cell.ToString());
                cell.Clear();
            }
            else if (c == '\n')
            {
                record.Add(cell.ToString());
                cell.Clear();
                records.Add(record);
                record = new List<string>();
            }
            else if (c != '\r')
            {
                cell.Append(c);
            }
        }

        // Keeps a last record that has no trailing newline; a file ending in a newline adds
        // nothing extra.
        if (cell.Length > 0 || record.Count > 0)
        {
            record.Add(cell.ToString());
            records.Add(record);
        }

        if (records.Count == 0)
        {
            return new List<Dictionary<string, string>>();
        }

        var header = records[0];
        var rows = new List<Dictionary<string, string>>();
        for (var i = 1; i < records.Count; i++)
        {
            // Blank lines and rows of only empty cells are skipped.
            if (records[i].All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Short rows leave their missing columns absent and cells beyond the header are
            // ignored; a repeated header name keeps its later column.
            for (var c = 0; c < header.Count && c < records[i].Count; c++)
            {
                row[header[c].Trim()] = records[i][c];
            }

            rows.Add(row);
        }

        return rows;
    }

    private static string CsvLine(params object?[] cells)
    {
        return string.Join(",", cells.Select(CsvEscape));
    }

    /// <summary>
    /// Quotes a value that contains a quote, comma or newline and doubles its inner quotes, so
    /// Smith, "Jo" becomes "Smith, ""Jo""".
    /// </summary>
    private static string CsvEscape(object? value)
    {
        if (value is null)
        {
            return "";
        }

        // The invariant culture keeps numbers and booleans in one fixed format whatever the
        // machine's locale.
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        if (text.Contains('"') || text.Contains(',') || text.Contains('\n'))
        {
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        return text;
    }
}
