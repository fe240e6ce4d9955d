/*
 * Turns a customer list from a CSV or zip, Excel, SQLite or JSON file, or from a SQL Server or
 * MySQL database, into Customer records and hands them to the database service for import. Every
 * source except CSV and zip is first flattened into case-insensitive column-name-to-text
 * dictionaries. MapRows is the one place those rows become customers: it picks values from several
 * accepted column names, normalises phones to ten digits and parses dates. An empty result throws
 * before ImportCustomersAsync is called, so the local list is only changed when a source produced
 * customers.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using ClosedXML.Excel;
using SalonCheckin.Models;
using SalonCheckin.Services.Interfaces;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace SalonCheckin.Services;

/// <summary>
/// Connection details for PullServerAsync; Engine "mysql" or "mariadb" in any case selects MySQL,
/// and any other value, including null, selects SQL Server.
/// </summary>
public sealed class CheckinCustomerLogin
{
    /// <summary>sqlserver or mysql.</summary>
    public string Engine { get; set; } = "sqlserver";
    public string Server { get; set; } = string.Empty;
    /// <summary>
    /// Zero or less means no explicit port: Open then uses 3306 for MySQL and appends no port for
    /// SQL Server.
    /// </summary>
    public int Port { get; set; }
    public string Database { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// Used exactly as typed, while Open trims Server, Database and Username.
    /// </summary>
    public string Password { get; set; } = string.Empty;
    /// <summary>Customer table, Name or schema.Name.</summary>
    public string CustomerTable { get; set; } = string.Empty;
    /// <summary>SQL Server only.</summary>
    public bool UseWindowsAuth { get; set; }
}

/// <summary>
/// Imports the customer list from a file or pulls it from a SQL Server or MySQL
/// database. Local customers are left as they are when the source has none.
/// </summary>
public sealed class CheckinCustomerTransfer
{
    /// <summary>
    /// Fallback culture for ParseWhen when the invariant parse fails; values it reads without a
    /// time zone are taken as local time and converted to UTC.
    /// </summary>
    private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");
    private readonly IDatabaseService _database;
    private readonly CustomerCsvService _csv;

    public CheckinCustomerTransfer(IDatabaseService database, CustomerCsvService csv)
    {
        _database = database;
        _csv = csv;
    }

    /// <summary>
    /// Picks a reader from the lower-cased extension. .csv and .zip go to the CSV service
    /// unchanged, Excel extensions go to ReadExcel, and .db and .sqlite go to ReadSqlite. Any other
    /// extension, or none, is parsed as JSON. For example, "List.XLSX" becomes ".xlsx" and goes to
    /// ReadExcel.
    /// </summary>
    public async Task<CustomerImportResult> ImportFileAsync(
        string path,
        bool replace,
        CancellationToken cancellationToken = default)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is ".csv" or ".zip")
        {
            return await _csv.ImportAsync(path, replace).ConfigureAwait(false);
        }

        var rows = ext is ".xlsx" or ".xlsm" or ".xls"
            ? ReadExcel(path)
            : ext is ".db" or ".sqlite"
                ? ReadSqlite(path)
                : ReadJson(path);
        // Rows that MapRows dropped for a missing name or a short phone count as absent, so a file
        // holding only such rows also throws here.
        if (rows.Count == 0)
        {
            throw new InvalidDataException("That file has no customers. Local customers were left as they are.");
        }

        return await _database.ImportCustomersAsync(rows, replace).ConfigureAwait(false);
    }

    public async Task<CustomerImportResult> PullServerAsync(
        CheckinCustomerLogin login,
        bool replace,
        CancellationToken cancellationToken = default)
    {
        List<Customer> rows;
        try
        {
            // The connection is disposed when the try block ends, so the import below runs after
            // it is closed.
            await using var conn = Open(login);
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
            rows = await ReadServerAsync(conn, login, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown unwrapped so callers see a cancellation rather than a "Pull failed" error.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is wrapped with the original as the inner exception, including the
            // input errors thrown by Open and SafeTable and JSON parse errors from the payload.
            throw new InvalidOperationException(
                "Pull failed. Local customers were left as they are. " + ex.Message,
                ex);
        }
        if (rows.Count == 0)
        {
            throw new InvalidOperationException(
                "The server has no customers. Local customers were left as they are.");
        }

        return await _database.ImportCustomersAsync(rows, replace).ConfigureAwait(false);
    }

    /// <summary>
    /// Only builds the connection object; the caller opens it.
    /// </summary>
    private static DbConnection Open(CheckinCustomerLogin login)
    {
        if (string.IsNullOrWhiteSpace(login.Server) || string.IsNullOrWhiteSpace(login.Database))
        {
            throw new InvalidOperationException("Enter the server and database name.");
        }

        if (IsMySql(login.Engine))
        {
            // The uint cast is reached only with a positive Port or the 3306 default.
            var mysql = new MySqlConnectionStringBuilder
            {
                Server = login.Server.Trim(),
                Port = (uint)(login.Port > 0 ? login.Port : 3306),
                Database = login.Database.Trim(),
                UserID = login.Username.Trim(),
                Password = login.Password,
            };
            return new MySqlConnection(mysql.ConnectionString);
        }

        // SqlClient takes the port as "server,port", so " db01 " with port 1433 becomes
        // "db01,1433".
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = login.Port > 0 ? $"{login.Server.Trim()},{login.Port}" : login.Server.Trim(),
            InitialCatalog = login.Database.Trim(),
            IntegratedSecurity = login.UseWindowsAuth,
        };
        // With Windows authentication the username and password are not put into the connection
        // string.
        if (!login.UseWindowsAuth)
        {
            builder.UserID = login.Username.Trim();
            builder.Password = login.Password;
        }

        return new SqlConnection(builder.ConnectionString);
    }

    /// <summary>
    /// Chooses the source in a fixed order. On SQL Server, a blank table name or one ending in
    /// tblCustomerData uses the legacy reader, but only if dbo.tblCustomerData exists. Otherwise, a
    /// named table is validated, quoted and read whole. With no name at all, the customers come
    /// from the JSON payload table.
    /// </summary>
    private static async Task<List<Customer>> ReadServerAsync(
        DbConnection conn,
        CheckinCustomerLogin login,
        CancellationToken cancellationToken)
    {
        var requested = Leaf(login.CustomerTable);
        var mysql = IsMySql(login.Engine);
        // Leaf ignores the schema, so "dbo.tblCustomerData" and "tblCustomerData" both count as a
        // request for the legacy table.
        if ((requested.Length == 0 || requested.Equals("tblCustomerData", StringComparison.OrdinalIgnoreCase)) && !mysql)
        {
            if (await ExistsSqlServerAsync(conn, "tblCustomerData", cancellationToken).ConfigureAwait(false))
            {
                return await ReadLegacySqlServerAsync(conn, cancellationToken).ConfigureAwait(false);
            }
        }

        // SafeTable throws for names with other characters or more than two parts; PullServerAsync
        // wraps that error.
        var table = requested.Length > 0
            ? SafeTable(login.CustomerTable)
            : null;
        if (table != null)
        {
            var rows = await ReadTableAsync(conn, Quote(table, mysql), cancellationToken).ConfigureAwait(false);
            return MapRows(rows);
        }

        return await ReadPackageAsync(conn, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads up to 20,000 rows from the legacy customer table. If dbo.tblCustomerDetail exists, it
    /// then finds the latest visit per phone there and moves each customer's LastVisitAt later when
    /// that visit is newer.
    /// </summary>
    private static async Task<List<Customer>> ReadLegacySqlServerAsync(
        DbConnection conn,
        CancellationToken cancellationToken)
    {
        var rows = new List<Dictionary<string, string>>();
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT cust_Phone, cust_Name, cust_Birthday, Date
                FROM dbo.tblCustomerData
                """;
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The keys are ones MapRows looks up, so the legacy columns map without being
                // renamed again there.
                rows.Add(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Phone"] = Text(reader, 0),
                    ["Name"] = Text(reader, 1),
                    ["cust_Birthday"] = Text(reader, 2),
                    ["Date"] = Text(reader, 3),
                });
                // The same 20,000-row limit applies in ReadTableAsync, ReadExcel and MapElements.
                if (rows.Count >= 20000)
                {
                    break;
                }
            }
        }

        var customers = MapRows(rows);
        if (!await ExistsSqlServerAsync(conn, "tblCustomerDetail", cancellationToken).ConfigureAwait(false))
        {
            return customers;
        }

        // Keyed by normalised digits, so "(555) 123-4567" and "1-555-123-4567" both become
        // "5551234567" and meet the customer's phone.
        var lastByPhone = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Phone, Date, TimeIn FROM dbo.tblCustomerDetail";
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var phone = Digits(Text(reader, 0));
                // Date-typed columns give plain day and time text, since round-trip text can't be
                // joined: Date its day alone when TimeIn is there to follow it, TimeIn its time.
                var time = reader.GetValue(2) is DateTime t ? t.ToString("HH:mm:ss", CultureInfo.InvariantCulture) : Text(reader, 2);
                // Date is formatted as yyyy-MM-dd only when a TimeIn text exists to join it. With
                // no time, Text's round-trip form is passed to ParseWhen alone.
                var day = reader.GetValue(1) is DateTime d && time.Length > 0
                    ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : Text(reader, 1);
                var when = ParseWhen(day, time);
                // Rows with a phone under ten digits or an unparsable time are skipped, and only
                // the newest time per phone is kept.
                if (phone.Length >= 10 && when != null)
                {
                    if (!lastByPhone.TryGetValue(phone, out var prev) || when > prev)
                    {
                        lastByPhone[phone] = when.Value;
                    }
                }
            }
        }

        foreach (var c in customers)
        {
            var phone = Digits(c.Phone);
            if (!lastByPhone.TryGetValue(phone, out var last))
            {
                continue;
            }

            // A visit found here only ever moves LastVisitAt later, never earlier.
            if (c.LastVisitAt == null || last > c.LastVisitAt)
            {
                c.LastVisitAt = last;
            }
        }

        return customers;
    }

    /// <summary>
    /// Reads one JSON text from the Payload column of the Slot 1 row. A non-text or blank value
    /// gives an empty list, and so does any DbException, such as a missing table. PullServerAsync
    /// then reports that empty list as "no customers".
    /// </summary>
    private static async Task<List<Customer>> ReadPackageAsync(
        DbConnection conn,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Payload FROM SalonDeskTransfer WHERE Slot = 1";
            var raw = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
            return string.IsNullOrWhiteSpace(raw)
                ? new List<Customer>()
                : ReadJsonText(raw);
        }
        catch (DbException)
        {
            return new List<Customer>();
        }
    }

    /// <summary>
    /// OBJECT_ID with type N'U' matches only user tables. The name is passed as a parameter and
    /// prefixed with dbo, so only that schema is checked.
    /// </summary>
    private static async Task<bool> ExistsSqlServerAsync(
        DbConnection conn,
        string table,
        CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(@name, N'U') IS NULL THEN 0 ELSE 1 END";
        var param = cmd.CreateParameter();
        param.ParameterName = "@name";
        param.Value = "dbo." + table;
        cmd.Parameters.Add(param);
        var result = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(result, CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// The table text arrives already validated and quoted by the caller and is joined into the SQL
    /// as is.
    /// </summary>
    private static async Task<List<Dictionary<string, string>>> ReadTableAsync(
        DbConnection conn,
        string table,
        CancellationToken cancellationToken)
    {
        var rows = new List<Dictionary<string, string>>();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM " + table;
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // Null and binary columns are left out of the row, so Cell treats them as absent
                // and tries its next name.
                if (reader.IsDBNull(i))
                {
                    continue;
                }

                if (reader.GetFieldType(i) == typeof(byte[]))
                {
                    continue;
                }

                row[reader.GetName(i)] = Text(reader, i);
            }

            rows.Add(row);
            if (rows.Count >= 20000)
            {
                break;
            }
        }

        return rows;
    }

    /// <summary>
    /// Reads the sheet named Customers in any case, or else the first sheet. The first used row
    /// gives the column names, and each later row is read by position under them.
    /// </summary>
    private static List<Customer> ReadExcel(string path)
    {
        using var workbook = new XLWorkbook(path);
        var ws = workbook.Worksheets.FirstOrDefault(s =>
                     s.Name.Equals("Customers", StringComparison.OrdinalIgnoreCase))
                 ?? workbook.Worksheet(1);
        var headerRow = ws.FirstRowUsed();
        if (headerRow == null)
        {
            return new List<Customer>();
        }

        var headers = new List<string>();
        foreach (var cell in headerRow.CellsUsed())
        {
            // Blank header cells, which CellsUsed leaves out, hold their place as empty names.
            while (headers.Count < cell.Address.ColumnNumber - 1)
            {
                headers.Add(string.Empty);
            }

            // With headers in columns A and C and B blank, this gives ["Name", "", "Phone"], so
            // index 1 still lines up with column B.
            headers.Add(cell.GetString().Trim());
        }

        var rows = new List<Dictionary<string, string>>();
        // The first used row is the header; its index i matches column i+1.
        foreach (var line in ws.RowsUsed(XLCellsUsedOptions.AllContents).Skip(1))
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // GetFormattedString gives the text as displayed, so a date cell arrives in the
            // sheet's display format for ParseWhen to read.
            for (var i = 0; i < headers.Count; i++)
            {
                // Columns with a blank header are not read.
                if (headers[i].Length == 0)
                {
                    continue;
                }

                row[headers[i]] = line.Cell(i + 1).GetFormattedString().Trim();
            }

            rows.Add(row);
            if (rows.Count >= 20000)
            {
                break;
            }
        }

        return MapRows(rows);
    }

    private static List<Customer> ReadJson(string path)
    {
        return ReadJsonText(File.ReadAllText(path));
    }

    /// <summary>
    /// Accepts a top-level array or an object with a "customers" or "Customers" property; any other
    /// shape gives an empty list. Malformed JSON throws a JsonException to the caller.
    /// </summary>
    private static List<Customer> ReadJsonText(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        JsonElement array;
        if (root.ValueKind == JsonValueKind.Array)
        {
            array = root;
        }
        else if (root.TryGetProperty("customers", out var c) || root.TryGetProperty("Customers", out c))
        {
            array = c;
        }
        else
        {
            return new List<Customer>();
        }

        return MapElements(array);
    }

    /// <summary>
    /// Each element's scalar properties become text under their own names. Nested objects and
    /// arrays are dropped, because MapRows reads only flat values.
    /// </summary>
    private static List<Customer> MapElements(JsonElement array)
    {
        var rows = new List<Dictionary<string, string>>();
        if (array.ValueKind != JsonValueKind.Array)
        {
            return new List<Customer>();
        }

        foreach (var item in array.EnumerateArray())
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in item.EnumerateObject())
            {
                if (p.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                {
                    continue;
                }

                row[p.Name] = p.Value.ToString();
            }

            rows.Add(row);
            if (rows.Count >= 20000)
            {
                break;
            }
        }

        return MapRows(rows);
    }

    /// <summary>
    /// Opens the file read-only and tries the same Slot 1 payload as the server path. A
    /// SqliteException, such as a missing table, or a blank payload falls back to reading the
    /// Customers table.
    /// </summary>
    private static List<Customer> ReadSqlite(string path)
    {
        using var conn = new SqliteConnection(
            new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly }.ToString());
        conn.Open();
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Payload FROM SalonDeskTransfer WHERE Slot = 1";
            var raw = cmd.ExecuteScalar() as string;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                return ReadJsonText(raw);
            }
        }
        catch (SqliteException)
        {
        }

        using var read = conn.CreateCommand();
        read.CommandText = "SELECT * FROM Customers";
        using var reader = read.ExecuteReader();
        var rows = new List<Dictionary<string, string>>();
        while (reader.Read())
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                if (reader.IsDBNull(i))
                {
                    continue;
                }

                // Values are turned into text with the invariant culture, so numbers keep '.'
                // decimals whatever the machine's culture is.
                row[reader.GetName(i)] = Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) ?? string.Empty;
            }

            rows.Add(row);
        }

        return MapRows(rows);
    }

    /// <summary>
    /// For each row, the first non-blank value among the listed names wins. Rows with no name or
    /// fewer than ten phone digits are skipped. LastVisitAt comes from the visit columns, and
    /// CreatedAt falls back to the current UTC time.
    /// </summary>
    internal static List<Customer> MapRows(IEnumerable<Dictionary<string, string>> rows)
    {
        var customers = new List<Customer>();
        foreach (var row in rows)
        {
            var name = Cell(row, "Name", "FullName", "CustomerName", "ClientName", "cust_Name");
            var phone = Digits(Cell(row, "Phone", "Mobile", "Tel", "PhoneNumber", "cust_Phone"));
            if (name.Length == 0 || phone.Length < 10)
            {
                continue;
            }

            var last = ParseWhen(
                Cell(row, "LastVisitUtc", "LastVisitAt", "LastVisit", "Date"),
                null);
            var birthday = ParseWhen(Cell(row, "cust_Birthday", "Birthday"), null);
            // A birthday column whose year is after 2012 is treated as a visit date. For example,
            // a 2015 value replaces a 2014 last visit, and it fills LastVisitAt when no visit was
            // given.
            if (birthday is { Year: > 2012 })
            {
                if (last == null || birthday > last)
                {
                    last = birthday;
                }
            }

            var created = ParseWhen(Cell(row, "CreatedAt", "FirstVisitUtc"), null) ?? DateTime.UtcNow;
            customers.Add(
                new Customer
                {
                    Name = name,
                    Phone = phone,
                    Email = EmptyToNull(Cell(row, "Email")),
                    ClientId = EmptyToNull(Cell(row, "ClientId", "SyncId")),
                    SalonId = EmptyToNull(Cell(row, "SalonId")),
                    LastVisitAt = last,
                    CreatedAt = created,
                });
        }

        return customers;
    }

    /// <summary>
    /// Names are tried in the order given, and the callers' dictionaries ignore case. A
    /// whitespace-only value counts as missing, so the next name is tried.
    /// </summary>
    private static string Cell(Dictionary<string, string> row, params string[] names)
    {
        foreach (var name in names)
        {
            if (row.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v))
            {
                return v.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Keeps digits only and drops a leading 1 from an 11-digit number. A longer number keeps its
    /// last ten digits, so "001 555 123 4567" (13 digits) becomes "5551234567". A shorter number is
    /// returned as is, and MapRows rejects it.
    /// </summary>
    private static string Digits(string phone)
    {
        var digits = new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length == 11 && digits[0] == '1')
        {
            digits = digits[1..];
        }

        return digits.Length <= 10 ? digits : digits[^10..];
    }

    /// <summary>
    /// Joins day and time with a space and tries the invariant culture first. RoundtripKind keeps
    /// the Kind that Text's "o" strings carry, and text with no zone stays Unspecified without
    /// conversion. Only the US-culture fallback treats a value as local time and converts it to
    /// UTC.
    /// </summary>
    private static DateTime? ParseWhen(string day, string? time)
    {
        if (string.IsNullOrWhiteSpace(day) && string.IsNullOrWhiteSpace(time))
        {
            return null;
        }

        var text = string.IsNullOrWhiteSpace(time)
            ? day.Trim()
            : day.Trim() + " " + time.Trim();
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind, out var exact))
        {
            return exact;
        }

        if (DateTime.TryParse(text, Us, DateTimeStyles.AllowWhiteSpaces, out var us))
        {
            if (us.Kind == DateTimeKind.Unspecified)
            {
                us = DateTime.SpecifyKind(us, DateTimeKind.Local);
            }

            return us.ToUniversalTime();
        }

        return null;
    }

    /// <summary>
    /// DateTime values come out in round-trip "o" form so that ParseWhen can read them back with
    /// their Kind. Other values are converted with the invariant culture and trimmed, and DB nulls
    /// become empty.
    /// </summary>
    private static string Text(System.Data.Common.DbDataReader reader, int index)
    {
        if (reader.IsDBNull(index))
        {
            return string.Empty;
        }

        var v = reader.GetValue(index);
        if (v is DateTime dt)
        {
            return dt.ToString("o", CultureInfo.InvariantCulture);
        }

        return Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
    }

    private static string? EmptyToNull(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Trimmed and case-insensitive; null counts as SQL Server.
    /// </summary>
    private static bool IsMySql(string? engine)
    {
        return string.Equals((engine ?? string.Empty).Trim(), "mysql", StringComparison.OrdinalIgnoreCase)
            || string.Equals((engine ?? string.Empty).Trim(), "mariadb", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the last dot-separated part, so "dbo.Clients" gives "Clients", and "." or blank
    /// gives empty.
    /// </summary>
    private static string Leaf(string? requested)
    {
        var text = (requested ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return string.Empty;
        }

        var parts = text.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0 ? string.Empty : parts[^1];
    }

    /// <summary>
    /// Allows one or two parts made only of letters, digits and underscore; char.IsLetterOrDigit
    /// also accepts non-ASCII letters. Returns the parts rejoined with single dots and no spaces,
    /// which is the text ReadTableAsync puts into SQL.
    /// </summary>
    private static string SafeTable(string? name)
    {
        var parts = (name ?? string.Empty).Trim().Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length is < 1 or > 2)
        {
            throw new InvalidOperationException("Table name must be Name or schema.Name.");
        }

        foreach (var p in parts)
        {
            if (p.Length == 0 || p.Any(c => !char.IsLetterOrDigit(c) && c != '_'))
            {
                throw new InvalidOperationException("Table name can only use letters, numbers, and underscore.");
            }
        }

        return string.Join(".", parts);
    }

    /// <summary>
    /// Quotes each part for its engine, so "dbo.Clients" becomes "[dbo].[Clients]" on SQL Server
    /// and "`dbo`.`Clients`" on MySQL.
    /// </summary>
    private static string Quote(string table, bool mysql)
    {
        return string.Join(
            ".",
            table.Split('.').Select(part => mysql ? "`" + part + "`" : "[" + part + "]"));
    }
}
