/*
 * Calls a point-of-sale HTTP API to find today's appointment for a phone number, read the salon's
 * late-arrival policy and mark an appointment as checked in. Each call creates and disposes its
 * own HttpClient, with the configured timeout clamped to 5–20 seconds. Blank inputs, a missing
 * base URL, non-success statuses and any exception, cancellation included, all end in a neutral
 * result instead of a throw: null, BookingPolicySnapshot.Fallback or false. The lookup tries a
 * POST first and falls back to a GET, and ReadAsync turns both replies into an
 * AppointmentVisitMatch.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using SalonCheckin.Configuration;

namespace SalonCheckin.AppointmentVisitFlow;

internal sealed class AppointmentVisitLookup
{
    private readonly SalonCheckinPosApiOptions _options;
    public AppointmentVisitLookup(SalonCheckinPosApiOptions options) => _options = options;

    public async Task<AppointmentVisitMatch?> FindTodayAsync(string salonId, string phone, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(salonId) || string.IsNullOrWhiteSpace(phone)) return null;
        if (string.IsNullOrWhiteSpace(_options.BaseUrl)) return null;
        // Keeps only the digits, so "(555) 123-4567" becomes "5551234567", which has 10 digits and
        // goes ahead. "12-34" leaves 4 digits and returns null.
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.Length < 7) return null;

        try
        {
            // Uses the same settings as CreateClient. For example, a configured 30 seconds becomes
            // 20 and 2 becomes 5.
            using var http = new HttpClient
            {
                BaseAddress = new Uri(_options.BaseUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(Math.Clamp(_options.RequestTimeoutSeconds, 5, 20))
            };
            // The body carries the cleaned digits, not the raw phone text.
            using var post = await http.PostAsJsonAsync("api/appointments/find-today", new { salonId, phone = digits }, ct).ConfigureAwait(false);
            var match = await ReadAsync(post, ct).ConfigureAwait(false);
            if (match != null) return match;

            // This GET is reached when the POST returned a non-success status, Found false or an
            // empty body. Both path segments are URL-escaped.
            var getPath = $"api/appointments/today/{Uri.EscapeDataString(salonId)}/{Uri.EscapeDataString(digits)}";
            using var get = await http.GetAsync(getPath, ct).ConfigureAwait(false);
            return await ReadAsync(get, ct).ConfigureAwait(false);
        }
        catch { return null; }
    }

    /// <summary>
    /// 取店家的預約遲到政策；取不到時回傳預設值。
    /// </summary>
    public async Task<BookingPolicySnapshot> GetPolicyAsync(string salonId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(salonId) || string.IsNullOrWhiteSpace(_options.BaseUrl))
            return BookingPolicySnapshot.Fallback;
        try
        {
            using var http = CreateClient();
            using var res = await http.GetAsync(
                $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/booking-ready", ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return BookingPolicySnapshot.Fallback;
            var d = await res.Content.ReadFromJsonAsync<ReadyDto>(cancellationToken: ct).ConfigureAwait(false);
            // A reply with Ready set to false is treated the same as a failed call.
            if (d == null || !d.Ready) return BookingPolicySnapshot.Fallback;
            // Fills gaps field by field. With grace 0 and choices [5], the result is grace 15 with
            // choices [5]. With grace 20 and no choices, it is 20 with [10, 15].
            var choices = d.LateHoldChoices is { Length: > 0 }
                ? d.LateHoldChoices
                : new[] { 10, 15 };
            var grace = d.LateGraceMinutes > 0 ? d.LateGraceMinutes : 15;
            return new BookingPolicySnapshot(grace, choices);
        }
        catch { return BookingPolicySnapshot.Fallback; }
    }

    public async Task<bool> CheckInQuietAsync(AppointmentVisitMatch match, string salonId, CancellationToken ct)
    {
        // At least one of the two ids must be present. A blank one is still sent alongside the
        // other.
        if (string.IsNullOrWhiteSpace(match.AppointmentId) && string.IsNullOrWhiteSpace(match.LocalId)) return false;
        if (string.IsNullOrWhiteSpace(_options.BaseUrl)) return false;
        try
        {
            using var http = CreateClient();
            using var res = await http.PostAsJsonAsync("api/appointments/check-in",
                new { appointmentId = match.AppointmentId, localId = match.LocalId, salonId }, ct).ConfigureAwait(false);
            // Only the status code decides the result; the response body is never read.
            return res.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private HttpClient CreateClient() => new()
    {
        BaseAddress = new Uri(_options.BaseUrl.TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromSeconds(Math.Clamp(_options.RequestTimeoutSeconds, 5, 20))
    };

    /// <summary>
    /// Shape of the booking-ready reply. Fields missing from the JSON stay false, 0 or null, and
    /// GetPolicyAsync treats those as not ready or unset.
    /// </summary>
    private sealed class ReadyDto
    {
        public bool Ready { get; set; }
        public int LateGraceMinutes { get; set; }
        public int[]? LateHoldChoices { get; set; }
    }

    private static async Task<AppointmentVisitMatch?> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (!response.IsSuccessStatusCode) return null;
        var dto = await response.Content.ReadFromJsonAsync<TodayDto>(cancellationToken: ct).ConfigureAwait(false);
        if (dto == null || !dto.Found) return null;
        // Null strings become empty, so callers never see null in these fields. StartTime is
        // converted through SalonClock.ToSalon.
        return new AppointmentVisitMatch
        {
            AppointmentId = dto.AppointmentId ?? string.Empty,
            LocalId = dto.LocalId ?? string.Empty,
            StartTime = SalonCheckin.Services.SalonClock.ToSalon(dto.StartTime),
            DurationMinutes = dto.DurationMinutes,
            ServiceName = dto.ServiceName ?? string.Empty,
            TechnicianName = dto.TechnicianName ?? string.Empty,
            CustomerName = dto.CustomerName ?? string.Empty
        };
    }

    /// <summary>
    /// A reply without Found reads as false and counts as no match, even when the other fields are
    /// filled.
    /// </summary>
    private sealed class TodayDto
    {
        public bool Found { get; set; }
        public string? AppointmentId { get; set; }
        public string? LocalId { get; set; }
        public DateTime StartTime { get; set; }
        public int DurationMinutes { get; set; }
        public string? ServiceName { get; set; }
        public string? TechnicianName { get; set; }
        public string? CustomerName { get; set; }
    }
}
