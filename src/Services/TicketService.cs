using System.Globalization;
using SalonCheckin.Helpers;
using SalonCheckin.Models;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services;

/// <summary>
/// Issues the salon day's ticket numbers. Printing and the barcode image are in
/// TicketService.Printing.cs, which needs WPF; this part does not.
/// </summary>
public sealed partial class TicketService
{
    private readonly IDatabaseService _db;
    private readonly ISettingsService _settings;
    private readonly ICheckInStorageService _storage;
    private readonly SemaphoreSlim _numberGate = new(1, 1);

    public TicketService(IDatabaseService db, ISettingsService settings, ICheckInStorageService storage)
    {
        _db = db;
        _settings = settings;
        _storage = storage;
    }

    /// <summary>
    /// The sequence continues after the highest number already stored for the salon day, in the
    /// database or in the day's check-in records; a new day starts at 1.
    /// </summary>
    public async Task<Ticket> GenerateTicketAsync()
    {
        await _numberGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var dayKey = SalonClock.Now.ToString("yyMMdd", CultureInfo.InvariantCulture);
            var stored = Math.Max(
                await _db.GetMaxTicketSequenceForDayAsync(dayKey).ConfigureAwait(false),
                await _storage.GetMaxTicketSequenceForDay(dayKey).ConfigureAwait(false));
            var sequence = stored + 1;
            var salonName = _settings.Current.SalonName;
            return await _db.CreateTicketAsync(
                SalonTicketCode.FormatPrinted(salonName, dayKey, sequence),
                SalonTicketCode.FormatBarcode(salonName, dayKey, sequence)).ConfigureAwait(false);
        }
        finally
        {
            _numberGate.Release();
        }
    }
}
