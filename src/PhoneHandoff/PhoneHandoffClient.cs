/*
 * Hands a kiosk check-in over to a phone through the POS API, then polls for handoffs ready to
 * print and acknowledges them. ClaimAsync normalizes the phone, looks up today's appointment and
 * posts the customer, ticket and the menus the phone may choose from. ClaimAsync and ReadyAsync
 * both identify the kiosk by its machine name. The public methods swallow exceptions, reporting
 * failure as false, an empty list or nothing.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using SalonCheckin.AppointmentVisitFlow;
using SalonCheckin.Configuration;
using SalonCheckin.Models;

namespace SalonCheckin.PhoneHandoff;

public sealed class PhoneHandoffClient
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly SalonCheckinPosApiOptions _options;
    private readonly AppointmentVisitLookup _appointments;

    public PhoneHandoffClient(SalonCheckinPosApiOptions options)
    {
        _options = options;
        _appointments = new AppointmentVisitLookup(options);
    }

    public async Task<bool> HasAppointmentTodayAsync(string salonId, string phone, CancellationToken cancellationToken = default)
    {
        // Checked on normalized digits: "555-1234" gives 7 and passes, anything shorter returns
        // false without a lookup.
        if (string.IsNullOrWhiteSpace(salonId) || Digits(phone).Length < 7)
        {
            return false;
        }

        try
        {
            // A null match means no appointment today; a lookup that throws also yields false, so
            // errors look the same as having none.
            return await _appointments.FindTodayAsync(salonId, Digits(phone), cancellationToken).ConfigureAwait(false) != null;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> ClaimAsync(
        string salonId,
        Customer customer,
        IReadOnlyList<ServiceItem> services,
        IReadOnlyList<Technician> technicians,
        string ticketNumber,
        string barcodeValue,
        CancellationToken cancellationToken = default)
    {
        // With no base address or salon there is nothing to post to, so the claim is refused
        // before any lookup.
        if (string.IsNullOrWhiteSpace(_options.BaseUrl) || string.IsNullOrWhiteSpace(salonId))
        {
            return false;
        }

        var phone = Digits(customer.Phone);
        if (phone.Length < 7 || string.IsNullOrWhiteSpace(customer.Name))
        {
            return false;
        }

        AppointmentVisitMatch? appointment = null;
        // A failed lookup does not stop the claim; it goes out with HasAppointment false and no
        // appointment fields.
        try
        {
            appointment = await _appointments.FindTodayAsync(salonId, phone, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            appointment = null;
        }

        // Only active, named services and active, available, named technicians are sent, with
        // upsells from the UpsellService catalog limited to active ones; the appointment start is
        // null when no appointment was found.
        var body = new
        {
            PhoneE164 = phone,
            Name = customer.Name.Trim(),
            KioskId = Environment.MachineName,
            TicketNumber = ticketNumber,
            BarcodeValue = barcodeValue,
            ClaimedAtUtc = DateTime.UtcNow,
            HasAppointment = appointment != null,
            AppointmentStartUtc = appointment?.StartTime == default ? (DateTime?)null : appointment!.StartTime.ToUniversalTime(),
            ServiceName = appointment?.ServiceName,
            TechnicianName = appointment?.TechnicianName,
            Services = services.Where(s => s.IsActive && !string.IsNullOrWhiteSpace(s.Name))
                .Select(s => new { s.Name, s.Price, s.DurationMinutes, Category = s.CategoryName, s.Description }),
            Upsells = UpsellService.Catalog.Where(u => u.Active).Select(u => new { u.Name, u.Price, ExtraMinutes = u.ExtraMinutes }),
            Technicians = technicians.Where(t => t.IsActive && t.IsAvailable && !string.IsNullOrWhiteSpace(t.Name))
                .Select(t => new { t.Name, WaitMinutes = t.EstimatedWaitMinutes })
        };
        try
        {
            // A new client per call, disposed on return, so each request reads BaseUrl and the
            // timeout from the options at that moment.
            using var http = Create();
            using var response = await http.PostAsJsonAsync($"api/saloncheckin/{Uri.EscapeDataString(salonId)}/phone-handoff", body, cancellationToken).ConfigureAwait(false);
            // Success rests on the status code alone; the response body is not read.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<IReadOnlyList<PhoneHandoffReady>> ReadyAsync(string salonId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_options.BaseUrl) || string.IsNullOrWhiteSpace(salonId))
        {
            return Array.Empty<PhoneHandoffReady>();
        }

        try
        {
            using var http = Create();
            // This kioskId is the same value ClaimAsync sends as KioskId, so the request asks for
            // handoffs claimed from this machine.
            using var response = await http.GetAsync($"api/saloncheckin/{Uri.EscapeDataString(salonId)}/phone-handoff/ready?kioskId={Uri.EscapeDataString(Environment.MachineName)}", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return Array.Empty<PhoneHandoffReady>();
            }
            return await response.Content.ReadFromJsonAsync<List<PhoneHandoffReady>>(Json, cancellationToken).ConfigureAwait(false) ?? [];
        }
        catch
        {
            return Array.Empty<PhoneHandoffReady>();
        }
    }

    /// <summary>
    /// The response status is ignored and errors are swallowed, so the caller cannot tell whether
    /// the server recorded the print.
    /// </summary>
    public async Task MarkPrintedAsync(string id, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_options.BaseUrl) || string.IsNullOrWhiteSpace(id))
        {
            return;
        }
        try
        {
            using var http = Create();
            using var _ = await http.PostAsync($"api/saloncheckin/phone-handoff/{Uri.EscapeDataString(id)}/printed", null, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The timeout is clamped to 5–20 seconds: a configured 30 becomes 20, 0 becomes 5, 10 stays
    /// 10.
    /// </summary>
    private HttpClient Create() => new()
    {
        BaseAddress = new Uri(_options.BaseUrl.TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromSeconds(Math.Clamp(_options.RequestTimeoutSeconds, 5, 20))
    };

    private static string Digits(string phone)
    {
        var raw = new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
        // Keeps digits and drops a leading 1 from an 11-digit number: "+1 (555) 123-4567" gives
        // "15551234567", then "5551234567"; 10 or 12 digits come back unchanged.
        return raw.Length == 11 && raw.StartsWith('1') ? raw[1..] : raw;
    }
}

/// <summary>
/// One entry from the ready endpoint; property names match case-insensitively through the Json
/// options.
/// </summary>
public sealed class PhoneHandoffReady
{
    public string Id { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool HasAppointment { get; set; }
    public DateTime? AppointmentStartUtc { get; set; }
    public string ServiceName { get; set; } = string.Empty;
    public string TechnicianName { get; set; } = string.Empty;
    public decimal ServicePrice { get; set; }
    public int DurationMinutes { get; set; }
    public string TicketNumber { get; set; } = string.Empty;
    public string BarcodeValue { get; set; } = string.Empty;
    public List<PhoneHandoffUpsellReady> SelectedUpsells { get; set; } = [];
}

public sealed class PhoneHandoffUpsellReady
{
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public int ExtraMinutes { get; set; }
}
