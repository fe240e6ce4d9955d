/*
 * Hands out ticket numbers from a counter stored as JSON under local application data and restarts
 * the count for each salon day. The lock serializes callers within the process around load,
 * increment and save. A missing or unreadable file counts as a fresh state starting from 0. A
 * failed save is ignored, so the next call starts from the last stored count.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using SalonCheckin.Helpers;
using SalonCheckin.Services;

namespace SalonCheckin.TicketFlow;

/// <summary>
/// Issues ticket numbers from a per-day sequence and derives their barcode values.
/// </summary>
public static class TicketGenerator
{
    private static readonly object Sync = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SalonCheckin");
    private static readonly string SequencePath = Path.Combine(Folder, "TicketSequence.json");

    public static string Next(string? businessName = null)
    {
        var now = SalonClock.Now;
        // Six digits giving two each for year, month and day, taken from the salon clock.
        var dayKey = now.ToString("yyMMdd", CultureInfo.InvariantCulture);
        lock (Sync)
        {
            Directory.CreateDirectory(Folder);
            var state = LoadUnlocked();
            // A new day resets the count, so the first ticket of the day is sequence 1.
            if (!string.Equals(state.DayKey, dayKey, StringComparison.Ordinal))
            {
                state.DayKey = dayKey;
                state.Sequence = 0;
            }

            state.Sequence++;
            SaveUnlocked(state);
            return SalonTicketCode.FormatPrinted(businessName, dayKey, state.Sequence);
        }
    }

    public static string ToBarcode(string ticketNumber) =>
        new((ticketNumber ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());

    private static SequenceState LoadUnlocked()
    {
        try
        {
            if (!File.Exists(SequencePath))
                return new SequenceState();
            // A file holding JSON null also yields a fresh state.
            return JsonSerializer.Deserialize<SequenceState>(File.ReadAllText(SequencePath), JsonOptions)
                   ?? new SequenceState();
        }
        catch
        {
            return new SequenceState();
        }
    }

    private static void SaveUnlocked(SequenceState state)
    {
        try
        {
            File.WriteAllText(SequencePath, JsonSerializer.Serialize(state, JsonOptions));
        }
        catch
        {
        }
    }

    private sealed class SequenceState
    {
        /// <summary>
        /// Starts empty, so it never matches a real day key and the first call resets the sequence.
        /// </summary>
        public string DayKey { get; set; } = string.Empty;
        public int Sequence { get; set; }
    }
}
