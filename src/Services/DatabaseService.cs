/*
 * Stores and reads salon check-in data in a SQLite file under the user's local application data
 * folder. Each public method opens its own short-lived connection from the stored connection
 * string, runs one or two parameterized commands, and maps rows through the shared ReadCustomer,
 * ReadService and ReadTechnician helpers, so no connection or transaction spans two calls.
 * InitializeAsync has to run before the others, because it creates the five tables and adds the
 * QR-related columns to a Customers table that lacks them. Phone numbers are reduced to digits on
 * every write and phone lookup, and timestamps are stored as round-trip text. CreateCheckInAsync
 * links the ids of a customer, service, technician and ticket that the other methods return.
 */
using Microsoft.Data.Sqlite;
using SalonCheckin.Helpers;
using SalonCheckin.Models;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services;

/// <summary>
/// Holds only the file path and connection string; each method builds a fresh SqliteConnection and
/// disposes it, so an instance keeps no open database state between calls.
/// </summary>
public sealed class DatabaseService : IDatabaseService
{
    /// <summary>
    /// Built as "Data Source=&lt;path&gt;" with no other keywords, so the library's defaults apply,
    /// including creating the file on first open.
    /// </summary>
    private readonly string _connectionString;
    private readonly string _dbPath;

    /// <summary>
    /// Creates the folder if it is missing, since SQLite cannot create a file in a directory that
    /// does not exist; CreateDirectory does nothing when the folder is already there. No file or
    /// table is created here.
    /// </summary>
    public DatabaseService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SalonCheckin");
        Directory.CreateDirectory(folder);
        _dbPath = Path.Combine(folder, "saloncheckin.db");
        _connectionString = $"Data Source={_dbPath}";
    }

    /// <summary>
    /// Safe to call more than once: CREATE TABLE IF NOT EXISTS leaves existing tables untouched,
    /// which is why the column check afterwards is still needed for a Customers table that lacks
    /// ClientId, SalonId or Verified.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Open only constructs the connection, so OpenAsync must follow before any command runs.
        await using var conn = Open();
        await conn.OpenAsync();

        // All five statements go in one CommandText and run in a single ExecuteNonQueryAsync.
        // Dates are TEXT in round-trip format, and flags are INTEGER 0 or 1, matching how the Read
        // helpers decode them.
        const string sql = """
CREATE TABLE IF NOT EXISTS Customers (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Phone TEXT NOT NULL,
    PreferredTechnicianId INTEGER NULL,
    CreatedAt TEXT NOT NULL,
    LastVisitAt TEXT NULL,
    ClientId TEXT NULL,
    SalonId TEXT NULL,
    Verified INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Services (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Description TEXT NOT NULL,
    Price REAL NOT NULL,
    DurationMinutes INTEGER NOT NULL,
    PhotoPath TEXT NULL,
    IsActive INTEGER NOT NULL DEFAULT 1,
    SortOrder INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Technicians (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    IsActive INTEGER NOT NULL DEFAULT 1,
    IsAvailable INTEGER NOT NULL DEFAULT 1,
    SkillTags TEXT NOT NULL DEFAULT '',
    EstimatedWaitMinutes INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Tickets (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TicketNumber TEXT NOT NULL,
    BarcodeValue TEXT NOT NULL,
    PrintedAt TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS CheckIns (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CustomerId INTEGER NOT NULL,
    ServiceId INTEGER NOT NULL,
    TechnicianId INTEGER NOT NULL,
    TicketId INTEGER NULL,
    CheckInTime TEXT NOT NULL,
    FOREIGN KEY(CustomerId) REFERENCES Customers(Id),
    FOREIGN KEY(ServiceId) REFERENCES Services(Id),
    FOREIGN KEY(TechnicianId) REFERENCES Technicians(Id),
    FOREIGN KEY(TicketId) REFERENCES Tickets(Id)
);
""";

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync();

        await EnsureCustomerQrColumnsAsync(conn);
    }

    /// <summary>
    /// Verified is added as NOT NULL with DEFAULT 0, which SQLite requires for a NOT NULL column
    /// added by ALTER TABLE; existing rows then read as unverified.
    /// </summary>
    private static async Task EnsureCustomerQrColumnsAsync(SqliteConnection conn)
    {
        await AddColumnIfMissingAsync(conn, "Customers", "ClientId", "TEXT NULL");
        await AddColumnIfMissingAsync(conn, "Customers", "SalonId", "TEXT NULL");
        await AddColumnIfMissingAsync(conn, "Customers", "Verified", "INTEGER NOT NULL DEFAULT 0");
    }

    /// <summary>
    /// Table, column and type are placed into the SQL text directly, because SQLite does not accept
    /// identifiers as parameters; here they are only the fixed literals passed by
    /// EnsureCustomerQrColumnsAsync.
    /// </summary>
    private static async Task AddColumnIfMissingAsync(
        SqliteConnection conn,
        string table,
        string column,
        string typeSql)
    {
        var exists = false;
        await using (var check = conn.CreateCommand())
        {
            check.CommandText = $"PRAGMA table_info({table});";
            await using var reader = await check.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Index 1 of a table_info row is the column name. The comparison ignores case
                // because SQLite treats column names case-insensitively, so "clientid" already
                // counts as present.
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }
        }

        if (exists)
            return;

        await using var alter = conn.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {typeSql};";
        await alter.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns an unopened connection; the caller owns it and disposes it with await using.
    /// </summary>
    private SqliteConnection Open() => new(_connectionString);

    /// <summary>
    /// The SELECT column order must match the indexes used by ReadCustomer. Returns null when no
    /// row has that id.
    /// </summary>
    public async Task<Customer?> GetCustomerByIdAsync(int id)
    {
        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT Id, Name, Phone, PreferredTechnicianId, CreatedAt, LastVisitAt, ClientId, SalonId, Verified
FROM Customers WHERE Id = $id;
""";
        cmd.Parameters.AddWithValue("$id", id);
        await using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadCustomer(reader) : null;
    }

    /// <summary>
    /// The input is reduced to digits first, matching how phones are written, so "555-201-3344" and
    /// "5552013344" find the same row. Phone has no unique constraint, so LIMIT 1 takes whichever
    /// matching row SQLite returns first.
    /// </summary>
    public async Task<Customer?> GetCustomerByPhoneAsync(string phone)
    {
        var normalized = NormalizePhone(phone);
        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT Id, Name, Phone, PreferredTechnicianId, CreatedAt, LastVisitAt, ClientId, SalonId, Verified
FROM Customers WHERE Phone = $p LIMIT 1;
""";
        cmd.Parameters.AddWithValue("$p", normalized);
        await using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadCustomer(reader) : null;
    }

    /// <summary>
    /// The input is trimmed and both sides go through LOWER, so the match ignores case; SQLite's
    /// built-in LOWER folds only ASCII letters.
    /// </summary>
    public async Task<Customer?> GetCustomerByNameAsync(string name)
    {
        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT Id, Name, Phone, PreferredTechnicianId, CreatedAt, LastVisitAt, ClientId, SalonId, Verified
FROM Customers
WHERE LOWER(Name) = LOWER($n)
LIMIT 1;
""";
        cmd.Parameters.AddWithValue("$n", name.Trim());
        await using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadCustomer(reader) : null;
    }

    /// <summary>
    /// The INSERT returns no rows, so ExecuteScalarAsync yields the id from the following SELECT
    /// last_insert_rowid() in the same command. The returned object is built from the inputs rather
    /// than re-read, so LastVisitAt, ClientId and SalonId stay unset and Verified false, as stored.
    /// </summary>
    public async Task<Customer> CreateCustomerAsync(string name, string phone, int? preferredTechnicianId = null)
    {
        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO Customers (Name, Phone, PreferredTechnicianId, CreatedAt, LastVisitAt, ClientId, SalonId, Verified)
VALUES ($n, $p, $pref, $c, NULL, NULL, NULL, 0);
SELECT last_insert_rowid();
""";
        cmd.Parameters.AddWithValue("$n", name.Trim());
        cmd.Parameters.AddWithValue("$p", NormalizePhone(phone));
        // Passes the boxed id or DBNull.Value, so the column gets NULL when no technician is
        // chosen.
        cmd.Parameters.AddWithValue("$pref", preferredTechnicianId.HasValue ? preferredTechnicianId.Value : DBNull.Value);
        // Round-trip "O" text keeps the full precision and the UTC marker; ReadCustomer parses it
        // back with DateTime.Parse.
        cmd.Parameters.AddWithValue("$c", DateTime.UtcNow.ToString("O"));
        var id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        return new Customer
        {
            Id = id,
            Name = name.Trim(),
            Phone = NormalizePhone(phone),
            PreferredTechnicianId = preferredTechnicianId,
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Inserts a customer already marked Verified with its client and salon ids. A single timestamp
    /// fills both CreatedAt and LastVisitAt. No existing row with the same ClientId is looked for.
    /// </summary>
    public async Task<Customer> CreateCustomerFromQrAsync(string clientId, string name, string phone, string salonId)
    {
        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO Customers (Name, Phone, PreferredTechnicianId, CreatedAt, LastVisitAt, ClientId, SalonId, Verified)
VALUES ($n, $p, NULL, $c, $l, $cid, $sid, 1);
SELECT last_insert_rowid();
""";
        var now = DateTime.UtcNow;
        cmd.Parameters.AddWithValue("$n", name.Trim());
        cmd.Parameters.AddWithValue("$p", NormalizePhone(phone));
        cmd.Parameters.AddWithValue("$c", now.ToString("O"));
        cmd.Parameters.AddWithValue("$l", now.ToString("O"));
        cmd.Parameters.AddWithValue("$cid", clientId.Trim());
        cmd.Parameters.AddWithValue("$sid", salonId.Trim());
        var id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        return new Customer
        {
            Id = id,
            ClientId = clientId.Trim(),
            Name = name.Trim(),
            Phone = NormalizePhone(phone),
            SalonId = salonId.Trim(),
            Verified = true,
            CreatedAt = now,
            LastVisitAt = now,
        };
    }

    /// <summary>
    /// An Id of zero or below returns without touching the database. Every listed column is
    /// overwritten from the object, while CreatedAt is left alone. An id with no row updates
    /// nothing and raises no error.
    /// </summary>
    public async Task UpdateCustomerAsync(Customer customer)
    {
        if (customer.Id <= 0) return;
        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
UPDATE Customers
SET Name = $n, Phone = $p, PreferredTechnicianId = $pref, LastVisitAt = $l,
    ClientId = $cid, SalonId = $sid, Verified = $v
WHERE Id = $id;
""";
        cmd.Parameters.AddWithValue("$n", customer.Name);
        cmd.Parameters.AddWithValue("$p", NormalizePhone(customer.Phone));
        cmd.Parameters.AddWithValue("$pref", customer.PreferredTechnicianId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$l", customer.LastVisitAt?.ToString("O") ?? (object)DBNull.Value);
        // Blank or whitespace client and salon ids are stored as NULL rather than as empty text.
        cmd.Parameters.AddWithValue("$cid", string.IsNullOrWhiteSpace(customer.ClientId) ? DBNull.Value : customer.ClientId);
        cmd.Parameters.AddWithValue("$sid", string.IsNullOrWhiteSpace(customer.SalonId) ? DBNull.Value : customer.SalonId);
        cmd.Parameters.AddWithValue("$v", customer.Verified ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", customer.Id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Resolves a customer in a fixed order: by id, then by a 10-digit phone, then by creating one.
    /// For example, Id 0 with phone "(555) 201-3344" normalizes to ten digits; if a row has that
    /// phone, it is returned. Its name is rewritten only when the supplied name differs ignoring
    /// case. If no row matches, a new customer is created, named "Guest" when the supplied name is
    /// blank.
    /// </summary>
    public async Task<Customer> EnsureCustomerAsync(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);
        if (customer.Id > 0)
        {
            // An id that finds no row falls through to the phone lookup instead of failing.
            var existing = await GetCustomerByIdAsync(customer.Id).ConfigureAwait(false);
            if (existing is not null) return existing;
        }

        var phone = NormalizePhone(customer.Phone ?? string.Empty);
        // Only exactly ten digits qualify. "+1 555 201 3344" gives eleven and is skipped, so the
        // input comes back unsaved.
        if (phone.Length == 10)
        {
            var byPhone = await GetCustomerByPhoneAsync(phone).ConfigureAwait(false);
            if (byPhone is not null)
            {
                if (!string.IsNullOrWhiteSpace(customer.Name) &&
                    !string.Equals(byPhone.Name, customer.Name.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    byPhone.Name = customer.Name.Trim();
                    // LastVisitAt moves forward only on this rename path; a matching name returns
                    // the row without an update.
                    byPhone.LastVisitAt = DateTime.UtcNow;
                    await UpdateCustomerAsync(byPhone).ConfigureAwait(false);
                }

                return byPhone;
            }

            return await CreateCustomerAsync(
                string.IsNullOrWhiteSpace(customer.Name) ? "Guest" : customer.Name.Trim(),
                phone,
                customer.PreferredTechnicianId).ConfigureAwait(false);
        }

        // Reached for an unknown id with a phone that is not ten digits: the caller gets its own
        // object back, possibly with Id 0 and nothing stored.
        return customer;
    }

    /// <summary>
    /// Only rows with IsActive = 1, ordered by SortOrder and then Name for ties.
    /// </summary>
    public async Task<IReadOnlyList<ServiceItem>> GetActiveServicesAsync()
    {
        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT Id, Name, Description, Price, DurationMinutes, PhotoPath, IsActive, SortOrder
FROM Services WHERE IsActive = 1 ORDER BY SortOrder, Name;
""";
        var list = new List<ServiceItem>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            list.Add(ReadService(reader));
        return list;
    }

    /// <summary>
    /// No IsActive filter, so inactive services are still found by id.
    /// </summary>
    public async Task<ServiceItem?> GetServiceByIdAsync(int id)
    {
        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT Id, Name, Description, Price, DurationMinutes, PhotoPath, IsActive, SortOrder
FROM Services WHERE Id = $id;
""";
        cmd.Parameters.AddWithValue("$id", id);
        await using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadService(reader) : null;
    }

    /// <summary>
    /// Tries an exact case-insensitive match among active services first, then a substring LIKE.
    /// For example, "gel" with no service named "Gel" can return "Gel Manicure". LIMIT 1 has no
    /// ORDER BY, so with several substring hits the row returned is unspecified. An empty name
    /// makes the pattern '%%', which matches any active service. % and _ in the input act as
    /// wildcards.
    /// </summary>
    public async Task<ServiceItem?> FindServiceByNameAsync(string name)
    {
        await using var conn = Open();
        await conn.OpenAsync();
        var normalized = name.Trim();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT Id, Name, Description, Price, DurationMinutes, PhotoPath, IsActive, SortOrder
FROM Services
WHERE IsActive = 1 AND LOWER(Name) = LOWER($n)
LIMIT 1;
""";
        cmd.Parameters.AddWithValue("$n", normalized);
        // The first reader is closed in this block before the second command runs on the same
        // connection.
        await using (var reader = await cmd.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
                return ReadService(reader);
        }

        await using var cmd2 = conn.CreateCommand();
        cmd2.CommandText = """
SELECT Id, Name, Description, Price, DurationMinutes, PhotoPath, IsActive, SortOrder
FROM Services
WHERE IsActive = 1 AND LOWER(Name) LIKE '%' || LOWER($n) || '%'
LIMIT 1;
""";
        cmd2.Parameters.AddWithValue("$n", normalized);
        await using var reader2 = await cmd2.ExecuteReaderAsync();
        return await reader2.ReadAsync() ? ReadService(reader2) : null;
    }

    /// <summary>
    /// Looks up by exact name across active and inactive services, so an inactive service with the
    /// same name is returned instead of inserting a duplicate.
    /// </summary>
    public async Task<ServiceItem> EnsureServiceAsync(ServiceItem service)
    {
        var existing = await FindServiceByExactNameAsync(service.Name);
        if (existing is not null) return existing;

        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO Services (Name, Description, Price, DurationMinutes, PhotoPath, IsActive, SortOrder)
VALUES ($n, $d, $p, $m, $photo, $active, $o);
SELECT last_insert_rowid();
""";
        cmd.Parameters.AddWithValue("$n", service.Name.Trim());
        cmd.Parameters.AddWithValue("$d", service.Description ?? string.Empty);
        // Price goes to a REAL column as double; ReadService converts it back to decimal, so
        // values that double cannot hold exactly may come back slightly different.
        cmd.Parameters.AddWithValue("$p", (double)service.Price);
        cmd.Parameters.AddWithValue("$m", service.DurationMinutes);
        cmd.Parameters.AddWithValue("$photo", service.PhotoPath ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$active", service.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("$o", service.SortOrder);
        var id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        // SettingsId, the category fields and the upsell lists are copied from the input but have
        // no columns, so a later read of this service leaves them unset.
        return new ServiceItem
        {
            Id = id,
            SettingsId = service.SettingsId,
            Name = service.Name.Trim(),
            Description = service.Description ?? string.Empty,
            Price = service.Price,
            DurationMinutes = service.DurationMinutes,
            PhotoPath = service.PhotoPath,
            IsActive = service.IsActive,
            SortOrder = service.SortOrder,
            CategoryId = service.CategoryId,
            CategoryName = service.CategoryName,
            CategoryIcon = service.CategoryIcon,
            IncludedUpsells = service.IncludedUpsells,
            RecommendedUpsells = service.RecommendedUpsells,
        };
    }

    /// <summary>
    /// IsAvailable DESC lists available technicians (1) before unavailable ones (0), then shorter
    /// estimated waits, then names.
    /// </summary>
    public async Task<IReadOnlyList<Technician>> GetActiveTechniciansAsync()
    {
        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT Id, Name, IsActive, IsAvailable, SkillTags, EstimatedWaitMinutes
FROM Technicians WHERE IsActive = 1 ORDER BY IsAvailable DESC, EstimatedWaitMinutes, Name;
""";
        var list = new List<Technician>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            list.Add(ReadTechnician(reader));
        return list;
    }

    /// <summary>
    /// No IsActive filter, so inactive technicians are still returned by id.
    /// </summary>
    public async Task<Technician?> GetTechnicianByIdAsync(int id)
    {
        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT Id, Name, IsActive, IsAvailable, SkillTags, EstimatedWaitMinutes
FROM Technicians WHERE Id = $id;
""";
        cmd.Parameters.AddWithValue("$id", id);
        await using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadTechnician(reader) : null;
    }

    /// <summary>
    /// Same two-step lookup as FindServiceByNameAsync: an exact case-insensitive match among active
    /// technicians, then the first substring match in unspecified order.
    /// </summary>
    public async Task<Technician?> FindTechnicianByNameAsync(string name)
    {
        await using var conn = Open();
        await conn.OpenAsync();
        var normalized = name.Trim();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT Id, Name, IsActive, IsAvailable, SkillTags, EstimatedWaitMinutes
FROM Technicians
WHERE IsActive = 1 AND LOWER(Name) = LOWER($n)
LIMIT 1;
""";
        cmd.Parameters.AddWithValue("$n", normalized);
        await using (var reader = await cmd.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
                return ReadTechnician(reader);
        }

        await using var cmd2 = conn.CreateCommand();
        cmd2.CommandText = """
SELECT Id, Name, IsActive, IsAvailable, SkillTags, EstimatedWaitMinutes
FROM Technicians
WHERE IsActive = 1 AND LOWER(Name) LIKE '%' || LOWER($n) || '%'
LIMIT 1;
""";
        cmd2.Parameters.AddWithValue("$n", normalized);
        await using var reader2 = await cmd2.ExecuteReaderAsync();
        return await reader2.ReadAsync() ? ReadTechnician(reader2) : null;
    }

    /// <summary>
    /// Returns any technician with the same name, active or not, before inserting. PhotoPath,
    /// SkillCategoryIds, SpeedRating and SettingsId are copied to the result but are not stored.
    /// </summary>
    public async Task<Technician> EnsureTechnicianAsync(Technician technician)
    {
        var existing = await FindTechnicianByExactNameAsync(technician.Name);
        if (existing is not null) return existing;

        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO Technicians (Name, IsActive, IsAvailable, SkillTags, EstimatedWaitMinutes)
VALUES ($n, $a, $av, $t, $w);
SELECT last_insert_rowid();
""";
        cmd.Parameters.AddWithValue("$n", technician.Name.Trim());
        cmd.Parameters.AddWithValue("$a", technician.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("$av", technician.IsAvailable ? 1 : 0);
        cmd.Parameters.AddWithValue("$t", technician.SkillTags ?? string.Empty);
        cmd.Parameters.AddWithValue("$w", technician.EstimatedWaitMinutes);
        var id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        return new Technician
        {
            Id = id,
            SettingsId = technician.SettingsId,
            Name = technician.Name.Trim(),
            PhotoPath = technician.PhotoPath,
            IsActive = technician.IsActive,
            IsAvailable = technician.IsAvailable,
            SkillTags = technician.SkillTags ?? string.Empty,
            SkillCategoryIds = technician.SkillCategoryIds,
            SpeedRating = technician.SpeedRating,
            EstimatedWaitMinutes = technician.EstimatedWaitMinutes,
        };
    }

    /// <summary>
    /// Unlike FindServiceByNameAsync, this lookup has no IsActive filter and no substring fallback,
    /// so the Ensure method matches only whole names.
    /// </summary>
    private async Task<ServiceItem?> FindServiceByExactNameAsync(string name)
    {
        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT Id, Name, Description, Price, DurationMinutes, PhotoPath, IsActive, SortOrder
FROM Services
WHERE LOWER(Name) = LOWER($n)
LIMIT 1;
""";
        cmd.Parameters.AddWithValue("$n", name.Trim());
        await using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadService(reader) : null;
    }

    private async Task<Technician?> FindTechnicianByExactNameAsync(string name)
    {
        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT Id, Name, IsActive, IsAvailable, SkillTags, EstimatedWaitMinutes
FROM Technicians
WHERE LOWER(Name) = LOWER($n)
LIMIT 1;
""";
        cmd.Parameters.AddWithValue("$n", name.Trim());
        await using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadTechnician(reader) : null;
    }

    /// <summary>
    /// Sets availability and wait without checking that the technician exists; an unknown id
    /// changes no rows.
    /// </summary>
    public async Task UpdateTechnicianAvailabilityAsync(int technicianId, bool isAvailable, int waitMinutes)
    {
        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Technicians SET IsAvailable = $a, EstimatedWaitMinutes = $w WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$a", isAvailable ? 1 : 0);
        cmd.Parameters.AddWithValue("$w", waitMinutes);
        cmd.Parameters.AddWithValue("$id", technicianId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Stores the number and barcode exactly as given; the table has no uniqueness constraint on
    /// either.
    /// </summary>
    public async Task<Ticket> CreateTicketAsync(string ticketNumber, string barcodeValue)
    {
        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO Tickets (TicketNumber, BarcodeValue, PrintedAt)
VALUES ($t, $b, $p);
SELECT last_insert_rowid();
""";
        var printed = DateTime.UtcNow;
        cmd.Parameters.AddWithValue("$t", ticketNumber);
        cmd.Parameters.AddWithValue("$b", barcodeValue);
        cmd.Parameters.AddWithValue("$p", printed.ToString("O"));
        var id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        return new Ticket { Id = id, TicketNumber = ticketNumber, BarcodeValue = barcodeValue, PrintedAt = printed };
    }

    /// <summary>
    /// The LIKE pattern "%-dayKey-%" keeps only ticket numbers that contain the day key between
    /// hyphens, and each one is then parsed so that rows merely resembling the pattern are ignored.
    /// The maximum is taken in C#, because the sequence sits inside text, where a text MAX would
    /// rank "9" above "10". Returns 0 when no ticket matches, including on an empty table.
    /// </summary>
    public async Task<int> GetMaxTicketSequenceForDayAsync(string dayKey)
    {
        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT TicketNumber FROM Tickets
WHERE TicketNumber LIKE $prefix;
""";
        cmd.Parameters.AddWithValue("$prefix", $"%-{dayKey}-%");
        var max = 0;
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            if (TryParseTicketSequence(reader.GetString(0), dayKey, out var previous) && previous > max)
                max = previous;
        }

        return max;
    }

    /// <summary>
    /// Blank ticket numbers return false with sequence 0. Otherwise the result and sequence come
    /// from SalonTicketCode.TryParseSequence.
    /// </summary>
    internal static bool TryParseTicketSequence(string ticketNumber, string dayKey, out int sequence)
    {
        sequence = 0;
        if (string.IsNullOrWhiteSpace(ticketNumber))
            return false;

        return SalonTicketCode.TryParseSequence(ticketNumber, dayKey, out sequence);
    }

    /// <summary>
    /// The ticket id is always written here, although the column allows NULL. The returned
    /// CheckInTime is the same value that was stored.
    /// </summary>
    public async Task<CheckIn> CreateCheckInAsync(int customerId, int serviceId, int technicianId, int ticketId)
    {
        await using var conn = Open();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO CheckIns (CustomerId, ServiceId, TechnicianId, TicketId, CheckInTime)
VALUES ($c, $s, $t, $ticket, $time);
SELECT last_insert_rowid();
""";
        var time = DateTime.UtcNow;
        cmd.Parameters.AddWithValue("$c", customerId);
        cmd.Parameters.AddWithValue("$s", serviceId);
        cmd.Parameters.AddWithValue("$t", technicianId);
        cmd.Parameters.AddWithValue("$ticket", ticketId);
        cmd.Parameters.AddWithValue("$time", time.ToString("O"));
        var id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        return new CheckIn
        {
            Id = id,
            CustomerId = customerId,
            ServiceId = serviceId,
            TechnicianId = technicianId,
            TicketId = ticketId,
            CheckInTime = time,
        };
    }

    /// <summary>
    /// Keeps only characters for which char.IsDigit is true, so "(555) 201-3344" becomes
    /// "5552013344". IsDigit also accepts non-ASCII decimal digits. A null argument throws, which
    /// is why EnsureCustomerAsync substitutes an empty string.
    /// </summary>
    private static string NormalizePhone(string phone) =>
        new(phone.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Reads by position, so every customer SELECT must list columns in this order. The FieldCount
    /// checks let a SELECT that ends after LastVisitAt still map. Verified is true only for the
    /// stored value 1.
    /// </summary>
    private static Customer ReadCustomer(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Name = r.GetString(1),
        Phone = r.GetString(2),
        PreferredTechnicianId = r.IsDBNull(3) ? null : r.GetInt32(3),
        CreatedAt = DateTime.Parse(r.GetString(4)),
        LastVisitAt = r.IsDBNull(5) ? null : DateTime.Parse(r.GetString(5)),
        ClientId = r.FieldCount > 6 && !r.IsDBNull(6) ? r.GetString(6) : null,
        SalonId = r.FieldCount > 7 && !r.IsDBNull(7) ? r.GetString(7) : null,
        Verified = r.FieldCount > 8 && !r.IsDBNull(8) && r.GetInt32(8) == 1,
    };

    /// <summary>
    /// Relies on the eight-column order shared by all service SELECTs. Price is read as double and
    /// converted to decimal. IsActive is true only for 1.
    /// </summary>
    private static ServiceItem ReadService(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Name = r.GetString(1),
        Description = r.GetString(2),
        Price = Convert.ToDecimal(r.GetDouble(3)),
        DurationMinutes = r.GetInt32(4),
        PhotoPath = r.IsDBNull(5) ? null : r.GetString(5),
        IsActive = r.GetInt32(6) == 1,
        SortOrder = r.GetInt32(7),
    };

    /// <summary>
    /// Maps the six stored columns; PhotoPath, SpeedRating, SettingsId and SkillCategoryIds have no
    /// columns and keep their defaults.
    /// </summary>
    private static Technician ReadTechnician(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Name = r.GetString(1),
        IsActive = r.GetInt32(2) == 1,
        IsAvailable = r.GetInt32(3) == 1,
        SkillTags = r.GetString(4),
        EstimatedWaitMinutes = r.GetInt32(5),
    };
}
