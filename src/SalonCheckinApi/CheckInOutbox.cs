/*
 * Check-in events that carry a ticket id are written as JSON under the user's local application
 * data folder, named from the sanitized ticket id, so a later Save for the same ticket replaces
 * the earlier event. FlushAsync lets one flush run at a time through a one-slot semaphore. It
 * reads each stored file back into PendingFile, rebuilds the payload with ToPayload and posts it
 * through the POS client. Files that can't be read, parse to null or lack a ticket id are skipped
 * and left on disk. Save takes no lock, so it can run while a flush is in progress.
 */
using System.IO;
using System.Text.Json;

namespace SalonCheckin.SalonCheckinApi;

/// <summary>
/// Keeps check-in events on disk, one JSON file per ticket, and re-posts them
/// on flush; a file is deleted once the POS accepts its event.
/// </summary>
public static class CheckInOutbox
{
    /// <summary>
    /// No naming policy is set, so files are written with the C# property names; case-insensitive
    /// matching lets reads still bind if a file's casing differs.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Serializes whole flushes so that two overlapping calls can't post the same file twice; Save
    /// never waits on it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// The on-disk shape of one event, mirroring CheckInEventPayload field for field, with its
    /// service lines held as PendingLine.
    /// </summary>
    private sealed class PendingFile
    {
        public string? Phone { get; set; }
        public string? DisplayName { get; set; }
        public string ClientId { get; set; } = string.Empty;
        public string? TicketId { get; set; }
        public string? TechnicianName { get; set; }
        public string? ServiceName { get; set; }
        public decimal Price { get; set; }
        public List<PendingLine> TicketServices { get; set; } = new();

        /// <summary>
        /// Copies every stored field back and rebuilds each service line, so the posted event
        /// carries what Save captured.
        /// </summary>
        public Services.CheckInEventPayload ToPayload() => new()
        {
            ClientId = ClientId,
            Phone = Phone!,
            DisplayName = DisplayName,
            TicketId = TicketId,
            TechnicianName = TechnicianName,
            ServiceName = ServiceName,
            Price = Price,
            TicketServices = TicketServices.Select(line => new Services.CheckInServiceLinePayload
            {
                Name = line.Name,
                Description = line.Description,
                Price = line.Price,
                IsUpsell = line.IsUpsell,
                DurationMinutes = line.DurationMinutes,
            }).ToList(),
        };
    }

    private sealed class PendingLine
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public decimal Price { get; set; }
        public bool IsUpsell { get; set; }
        public int DurationMinutes { get; set; }
    }

    /// <summary>
    /// Recomputed on each access rather than cached; Save creates it on demand and FlushAsync
    /// returns early when it is absent.
    /// </summary>
    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SalonCheckin",
        "pending-checkins");

    public static void Save(Services.CheckInEventPayload payload)
    {
        // The file name is built from the ticket id, so events without one are not kept at all.
        if (string.IsNullOrWhiteSpace(payload.TicketId))
        {
            return;
        }

        // Any failure while creating the folder, serializing or writing is swallowed, so Save
        // never throws to its caller and the event is simply not stored.
        try
        {
            Directory.CreateDirectory(Folder);
            var file = new PendingFile
            {
                ClientId = payload.ClientId,
                Phone = payload.Phone,
                DisplayName = payload.DisplayName,
                TicketId = payload.TicketId,
                TechnicianName = payload.TechnicianName,
                ServiceName = payload.ServiceName,
                Price = payload.Price,
                TicketServices = payload.TicketServices.Select(line => new PendingLine
                {
                    Name = line.Name,
                    Description = line.Description,
                    Price = line.Price,
                    IsUpsell = line.IsUpsell,
                    DurationMinutes = line.DurationMinutes,
                }).ToList(),
            };

            // Writing over an existing file for the same ticket keeps only the newest event for
            // it.
            File.WriteAllText(Path.Combine(Folder, Safe(payload.TicketId!) + ".json"), JsonSerializer.Serialize(file, Json));
        }
        catch
        {
        }
    }

    public static async Task FlushAsync(Services.ISalonCheckinPosApiClient client, CancellationToken cancellationToken = default)
    {
        // Returns before taking the gate when nothing has ever been saved.
        if (!Directory.Exists(Folder))
        {
            return;
        }

        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The file list is taken once at the start, so files Save creates during the loop wait
            // for the next flush.
            foreach (var file in Directory.GetFiles(Folder, "*.json"))
            {
                // Cancellation between files ends the flush with an exception; the finally block
                // still releases the gate.
                cancellationToken.ThrowIfCancellationRequested();
                PendingFile? item;
                string text;
                try
                {
                    // The text is kept so it can be compared with the file again just before
                    // deleting it.
                    text = await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false);
                    item = JsonSerializer.Deserialize<PendingFile>(text, Json);
                }
                catch
                {
                    continue;
                }

                if (item is null || string.IsNullOrWhiteSpace(item.TicketId))
                {
                    continue;
                }

                // Files are kept whenever the POS does not accept, so they are posted again next
                // flush. A file that Save rewrote while its older event was being posted is kept too,
                // so the newer event goes out on the next flush.
                if (await client.PostCheckInEventAsync(item.ToPayload(), cancellationToken).ConfigureAwait(false))
                {
                    // A failure while re-reading or deleting is swallowed and leaves the file in
                    // place for the next flush.
                    try { if (File.ReadAllText(file) == text) File.Delete(file); } catch { }
                }
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Trims the id and turns every character other than a letter, digit, '-' or '_' into '_', so "
    /// A/12 " becomes "A_12"; an empty result falls back to "ticket".
    /// </summary>
    private static string Safe(string ticketId)
    {
        var safe = new string(ticketId.Trim().Select(ch =>
            char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_').ToArray());
        return safe.Length > 0 ? safe : "ticket";
    }
}
