/*
 * Keeps check-in records as one JSON array in a file under the local application data folder, and
 * every public call rereads and rewrites the whole file under one lock. A save first matches by
 * Id, then by ticket on the same salon day, and then compacts the list so each salon day and
 * ticket keeps a single row, chosen by a completeness score. Loading also compacts, writes back
 * only when rows were dropped, and then returns the requested salon day, newest first. The lock
 * belongs to the instance, so it only serializes calls made through the same service object.
 */
using System.IO;
using System.Text.Json;
using SalonCheckin.Helpers;
using SalonCheckin.Models;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services;

public sealed class CheckInStorageService : ICheckInStorageService
{
    private readonly string _filePath;
    private readonly object _sync = new();
    /// <summary>
    /// Reads and writes share these options, so the camelCase property names written to the file
    /// are the same ones expected when reading it back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public CheckInStorageService()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SalonCheckin");
        // The folder is created up front so the first write cannot fail on a missing directory;
        // the call does nothing when the folder already exists.
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "CheckInRecords.json");
    }

    public Task<IReadOnlyList<CheckInRecord>> LoadRecords(DateTime date)
    {
        lock (_sync)
        {
            var all = ReadAllUnlocked();
            // The file is rewritten only when compaction removed rows, so a plain load does not
            // touch the file otherwise.
            if (CompactDuplicateTicketsUnlocked(all))
            {
                WriteAllUnlocked(all);
            }

            // Queue day always uses Salon's clock — never trust host system timezone.
            var day = SalonClock.ToSalon(date).Date;
            return Task.FromResult<IReadOnlyList<CheckInRecord>>(
                all.Where(r => SalonClock.ToSalon(r.Timestamp).Date == day)
                   .OrderByDescending(r => r.Timestamp)
                   .ToList());
        }
    }

    public Task SaveRecord(CheckInRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        lock (_sync)
        {
            var all = ReadAllUnlocked();

            // A blank Id gets a fresh GUID in the "N" format, which is 32 hex digits with no
            // hyphens.
            if (string.IsNullOrWhiteSpace(record.Id))
            {
                record.Id = Guid.NewGuid().ToString("N");
            }

            // An exact, case-sensitive Id match replaces that row in place, keeping the caller's
            // Timestamp.
            var existingById = all.FindIndex(r => r.Id == record.Id);
            if (existingById >= 0)
            {
                all[existingById] = record;
            }
            else
            {
                // With no Id match, a non-blank ticket equal to an existing one ignoring case on
                // the same salon day counts as the same check-in.
                var dup = all.FindIndex(r =>
                    !string.IsNullOrWhiteSpace(record.TicketNumber) &&
                    string.Equals(r.TicketNumber, record.TicketNumber, StringComparison.OrdinalIgnoreCase) &&
                    SalonClock.ToSalon(r.Timestamp).Date == SalonClock.ToSalon(record.Timestamp).Date);

                if (dup >= 0)
                {
                    // The new data takes over the existing row's Id and, unless it is the default,
                    // its first Timestamp, so the row keeps its place in the newest-first order.
                    record.Id = all[dup].Id;
                    if (all[dup].Timestamp != default)
                    {
                        record.Timestamp = all[dup].Timestamp;
                    }

                    all[dup] = record;
                }
                else
                {
                    all.Add(record);
                }
            }

            // The result is ignored because the file is written anyway; the record just saved can
            // itself be dropped if another row with its day and ticket scores higher.
            CompactDuplicateTicketsUnlocked(all);
            WriteAllUnlocked(all);
        }

        return Task.CompletedTask;
    }

    public Task UpdateRecord(CheckInRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        lock (_sync)
        {
            var all = ReadAllUnlocked();
            // Unlike SaveRecord, this neither assigns an Id nor merges by ticket, so an unknown Id
            // throws and nothing is written.
            var index = all.FindIndex(r => r.Id == record.Id);
            if (index < 0)
            {
                throw new InvalidOperationException($"Check-in record '{record.Id}' was not found.");
            }

            all[index] = record;
            CompactDuplicateTicketsUnlocked(all);
            WriteAllUnlocked(all);
        }

        return Task.CompletedTask;
    }

    public Task DeleteRecord(CheckInRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        lock (_sync)
        {
            var all = ReadAllUnlocked();
            // Removes every row with that Id; when none match, the unchanged list is still written
            // back.
            all.RemoveAll(r => r.Id == record.Id);
            WriteAllUnlocked(all);
        }

        return Task.CompletedTask;
    }

    public Task<int> GetMaxTicketSequenceForDay(string dayKey)
    {
        if (string.IsNullOrWhiteSpace(dayKey))
        {
            return Task.FromResult(0);
        }

        var max = 0;
        foreach (var record in ReadAll())
        {
            // Rows without a ticket, or whose ticket does not parse for this day key, are skipped,
            // so a day with no match gives 0.
            if (SalonTicketCode.TryParseSequence(record.TicketNumber, dayKey, out var seq) && seq > max)
            {
                max = seq;
            }
        }

        return Task.FromResult(max);
    }

    /// <summary>
    /// Keep one row per ticket per day — highest score, newest timestamp (no A032 twins).
    /// </summary>
    private static bool CompactDuplicateTicketsUnlocked(List<CheckInRecord> all)
    {
        if (all.Count < 2)
        {
            return false;
        }

        var keepIds = all
            .GroupBy(r =>
            {
                var day = SalonClock.ToSalon(r.Timestamp).Date.ToString("yyyyMMdd");
                // A blank ticket falls back to the row's own Id, so rows without tickets never
                // collapse into one another.
                var ticket = string.IsNullOrWhiteSpace(r.TicketNumber) ? r.Id : r.TicketNumber.Trim();
                return $"{day}|{ticket}";
            }, StringComparer.OrdinalIgnoreCase)
            .Select(g => g
                .OrderByDescending(ScoreRecord)
                .ThenByDescending(r => r.Timestamp)
                .First().Id)
            .ToHashSet(StringComparer.Ordinal);

        var before = all.Count;
        // Removal is by Id, so rows that share an Id are kept or dropped together.
        all.RemoveAll(r => !keepIds.Contains(r.Id));
        return all.Count != before;
    }

    private static int ScoreRecord(CheckInRecord r)
    {
        // Weights are service 4, technician 2, real name 2, phone 1 and price 1, for a maximum of
        // 10; for example, service plus phone with the name "Walk-in" scores 5, while service plus
        // technician scores 6 and wins.
        var score = 0;
        if (!string.IsNullOrWhiteSpace(r.SelectedService))
        {
            score += 4;
        }

        if (!string.IsNullOrWhiteSpace(r.SelectedTechnician))
        {
            score += 2;
        }

        if (!string.IsNullOrWhiteSpace(r.CustomerPhone))
        {
            score++;
        }

        if (!string.IsNullOrWhiteSpace(r.CustomerName) &&
            !r.CustomerName.Equals("Walk-in", StringComparison.OrdinalIgnoreCase) &&
            !r.CustomerName.Equals("Guest", StringComparison.OrdinalIgnoreCase) &&
            !r.CustomerName.Equals("Confirm", StringComparison.OrdinalIgnoreCase) &&
            !r.CustomerName.Equals("Here", StringComparison.OrdinalIgnoreCase))
        {
            score += 2;
        }

        if (r.TotalPrice > 0)
        {
            score++;
        }

        return score;
    }

    private List<CheckInRecord> ReadAll()
    {
        // The lock is re-entrant, so this wrapper is only needed for callers that do not already
        // hold it.
        lock (_sync)
        {
            return ReadAllUnlocked();
        }
    }

    private List<CheckInRecord> ReadAllUnlocked()
    {
        // A missing, empty or unreadable file all count as no records, and the next write replaces
        // whatever was there; an unreadable file is first copied aside, so its history is kept.
        try
        {
            if (!File.Exists(_filePath))
            {
                return [];
            }

            var json = File.ReadAllText(_filePath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return [];
            }

            return JsonSerializer.Deserialize<List<CheckInRecord>>(json, JsonOptions) ?? [];
        }
        catch
        {
            File.Copy(_filePath, _filePath + ".bad", overwrite: true);
            return [];
        }
    }

    private void WriteAllUnlocked(List<CheckInRecord> records)
    {
        var json = JsonSerializer.Serialize(records, JsonOptions);
        // Replaces the entire file with the full list on every write.
        File.WriteAllText(_filePath, json);
    }
}
