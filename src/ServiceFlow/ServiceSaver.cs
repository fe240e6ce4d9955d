/*
 * Builds a check-in record from the session and saves it, or updates today's matching record. The
 * save stops if no ticket number or record id can be resolved. A record matched first by id, then
 * by ticket number, keeps its id and timestamp and fills in a missing name or phone. If loading or
 * updating throws, the record is saved as new.
 */
using SalonCheckin.Models;
using SalonCheckin.Services;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.VoiceSanitizer;
using SalonCheckin.ViewModels;
using SalonCheckin.TicketFlow;

namespace SalonCheckin.ServiceFlow;

public static class ServiceSaver
{
    public static async Task SaveAsync(AppStateViewModel app, ICheckInStorageService storage, string? preferredRecordId = null)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(storage);

        // This call is awaited before ActiveTicketNumber and ActiveRecordId are read, and those
        // values take precedence over the session's ticket.
        await TicketFlowOverride.Instance.EnsureTicketAsync();
        var ticketNumber = TicketFlowOverride.Instance.ActiveTicketNumber ?? app.Session.Ticket?.TicketNumber;
        if (string.IsNullOrWhiteSpace(ticketNumber))
            return;

        // An explicit preferredRecordId wins over the active id. A blank result stops the save.
        var recordId = preferredRecordId ?? TicketFlowOverride.Instance.ActiveRecordId;
        if (string.IsNullOrWhiteSpace(recordId))
            return;

        var selectedService = app.Session.SelectedService;
        var selectedUpsells = app.Session.SelectedUpsells ?? new List<UpsellService>();
        // For example, a 30.00 service with upsells of 5.00 and 10.00 gives TotalPrice 45.00 and
        // UpsellRevenue 15.00. Duration is the service minutes plus each upsell's ExtraMinutes.
        var upsellTotal = selectedUpsells.Sum(u => u.Price);
        var servicePrice = selectedService?.Price ?? 0m;

        var customerName = ResolveName(app);
        var customerPhone = ResolvePhone(app);

        var record = new CheckInRecord
        {
            Id = recordId,
            TicketNumber = ticketNumber,
            BarcodeValue = app.Session.Ticket?.BarcodeValue ?? ticketNumber,
            Timestamp = SalonClock.Now,
            CustomerName = string.IsNullOrWhiteSpace(customerName) ? "Walk-in" : customerName,
            CustomerPhone = customerPhone,
            SelectedService = selectedService?.Name ?? string.Empty,
            Category = selectedService is not null ? UpsellService.InferServiceCategory(selectedService) : string.Empty,
            SelectedUpsells = selectedUpsells.Select(u => u.Name).ToList(),
            SelectedTechnician = app.Session.SelectedTechnician?.Name ?? string.Empty,
            TotalPrice = servicePrice + upsellTotal,
            UpsellRevenue = upsellTotal,
            TotalDuration = (selectedService?.DurationMinutes ?? 0) + selectedUpsells.Sum(u => u.ExtraMinutes),
            EstimatedWaitMinutes = app.Session.EstimatedWaitMinutes,
            Status = "CheckedIn"
        };

        // Cập nhật record cũ (cùng Id hoặc cùng số ticket) nếu đã có, giữ tên/SĐT khách cũ.
        try
        {
            var existing = await storage.LoadRecords(SalonClock.Today);
            // The id match is tried first. The ticket match ignores case, so "a12" matches "A12".
            var prior = existing.FirstOrDefault(r => r.Id == recordId)
                        ?? existing.FirstOrDefault(r => string.Equals(r.TicketNumber, ticketNumber, StringComparison.OrdinalIgnoreCase));
            if (prior is not null)
            {
                record.Id = prior.Id;
                record.Timestamp = prior.Timestamp;

                // Giữ tên/SĐT từ record cũ nếu record mới thiếu thông tin.
                if (string.IsNullOrWhiteSpace(record.CustomerName) || record.CustomerName == "Walk-in")
                {
                    if (!string.IsNullOrWhiteSpace(prior.CustomerName)) record.CustomerName = prior.CustomerName;
                }
                if (string.IsNullOrWhiteSpace(record.CustomerPhone) && !string.IsNullOrWhiteSpace(prior.CustomerPhone))
                    record.CustomerPhone = prior.CustomerPhone;

                await storage.UpdateRecord(record);
                return;
            }
        }
        catch { /* fallthrough to save */ }

        // This line is reached when no prior record matches, and also after a failed load or
        // update.
        await storage.SaveRecord(record);
    }

    /// <summary>
    /// Typed input beats the customer's stored name, but only if it passes the person-name check.
    /// An empty result becomes "Walk-in" in the record.
    /// </summary>
    private static string ResolveName(AppStateViewModel app)
    {
        if (NameSanitizer.IsValidPersonName(app.Session.NameInput))
            return NameSanitizer.Sanitize(app.Session.NameInput);
        if (app.Session.Customer is not null && NameSanitizer.IsValidPersonName(app.Session.Customer.Name))
            return NameSanitizer.Sanitize(app.Session.Customer.Name);
        return string.Empty;
    }

    /// <summary>
    /// Valid typed input is sanitized. Otherwise the stored phone, or else the raw input, is
    /// reduced to digits, so "(555) 123-4567" gives "5551234567" and null gives "".
    /// </summary>
    private static string ResolvePhone(AppStateViewModel app)
    {
        if (PhoneSanitizer.IsValid(app.Session.PhoneInput))
            return PhoneSanitizer.SanitizeValid(app.Session.PhoneInput);
        if (!string.IsNullOrWhiteSpace(app.Session.Customer?.Phone))
            return new string((app.Session.Customer.Phone ?? string.Empty).Where(char.IsDigit).ToArray());
        return new string((app.Session.PhoneInput ?? string.Empty).Where(char.IsDigit).ToArray());
    }
}
