/*
 * Wraps one HttpClient to call a remote salon check-in API, scoping every request path to the
 * configured salon id. Each public method first checks IsEnabled and, when the client is disabled,
 * returns a neutral result (nothing, null, an empty list or false) without sending a request. Any
 * exception other than OperationCanceledException is caught and turned into that same neutral
 * result, so callers only see cancellation. The constructor must configure the base address before
 * any relative request path can resolve.
 */
using System.Net.Http.Json;
using SalonCheckin.Configuration;

namespace SalonCheckin.Services;

public sealed class SalonCheckinPosApiClient : ISalonCheckinPosApiClient
{
    private readonly HttpClient _http;
    private readonly SalonCheckinPosApiOptions _options;

    public SalonCheckinPosApiClient(
        HttpClient http,
        SalonCheckinPosApiOptions options)
    {
        _http = http;
        _options = options;

        // When BaseUrl is blank, the client's existing address and timeout are left unchanged, and
        // IsEnabled stays false anyway.
        if (!string.IsNullOrWhiteSpace(_options.BaseUrl))
        {
            _http.BaseAddress = new Uri(_options.BaseUrl.TrimEnd('/') + "/");
            // The configured seconds are kept within 5 to 60, so 2 becomes 5 and 120 becomes 60.
            _http.Timeout = TimeSpan.FromSeconds(Math.Clamp(_options.RequestTimeoutSeconds, 5, 60));
        }
    }

    /// <summary>
    /// Both the base URL and the salon id are required, because every request path embeds the salon
    /// id.
    /// </summary>
    private bool IsEnabled =>
        !string.IsNullOrWhiteSpace(_options.BaseUrl)
        && !string.IsNullOrWhiteSpace(_options.SalonId);

    public async Task PostCheckInEventAsync(
        string clientId,
        string phone,
        string displayName,
        string? ticketId = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsEnabled)
            return;

        var salonId = _options.SalonId.Trim();
        // The timestamp is taken in UTC at send time, not at the moment of the check-in itself.
        var body = new
        {
            salonId,
            customerId = clientId,
            eventType = "CheckIn",
            occurredAt = DateTime.UtcNow,
            phone,
            name = displayName,
            ticketId
        };

        try
        {
            using var response = await _http
                .PostAsJsonAsync(
                    $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/events/checkin",
                    body,
                    cancellationToken)
                .ConfigureAwait(false);
            // Failures are tolerated.
            _ = response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Network or JSON failures are ignored.
        }
    }

    public async Task<TurnAssignResult?> AssignTechnicianAsync(
        string categoryId,
        string serviceId,
        string serviceName,
        decimal price,
        int durationMinutes,
        int? preferredTechnicianId,
        CancellationToken cancellationToken = default)
    {
        if (!IsEnabled)
            return null;

        var salonId = _options.SalonId.Trim();
        var body = new
        {
            categoryId,
            serviceId,
            serviceName,
            price,
            durationMinutes,
            preferredTechnicianId = preferredTechnicianId?.ToString()
        };

        try
        {
            using var response = await _http
                .PostAsJsonAsync(
                    $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/turn/assign",
                    body,
                    cancellationToken)
                .ConfigureAwait(false);
            // A non-success status returns null without reading the body, the same result the
            // caller gets from a failed or disabled call.
            if (!response.IsSuccessStatusCode)
                return null;

            return await response.Content.ReadFromJsonAsync<TurnAssignResult>(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    public async Task<CloudSalonProfileDto?> GetProfileAsync(CancellationToken cancellationToken = default)
    {
        if (!IsEnabled)
            return null;

        var salonId = _options.SalonId.Trim();
        try
        {
            // GetFromJsonAsync throws on a non-success status, and the catch below turns that into
            // null.
            return await _http.GetFromJsonAsync<CloudSalonProfileDto>(
                    $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/profile",
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    public async Task<IReadOnlyList<StaffMobileAccessRowDto>> ListStaffMobileAsync(CancellationToken cancellationToken = default)
    {
        if (!IsEnabled)
            return Array.Empty<StaffMobileAccessRowDto>();

        var salonId = _options.SalonId.Trim();
        try
        {
            var response = await _http.GetFromJsonAsync<StaffMobileListResponseDto>(
                    $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/staff-mobile",
                    cancellationToken)
                .ConfigureAwait(false);
            // A JSON null body or a missing Staff list both come back as an empty list rather than
            // null.
            return response?.Staff ?? new List<StaffMobileAccessRowDto>();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Array.Empty<StaffMobileAccessRowDto>();
        }
    }

    public async Task<bool> SetStaffMobileAccessAsync(
        string phone,
        string name,
        bool revoke,
        CancellationToken cancellationToken = default)
    {
        // A blank phone returns false before any request is made.
        if (!IsEnabled || string.IsNullOrWhiteSpace(phone))
            return false;

        var salonId = _options.SalonId.Trim();
        // The flag selects the final path segment, so one endpoint pair covers both directions.
        var action = revoke ? "revoke" : "restore";
        var body = new
        {
            phone,
            name
        };

        try
        {
            using var response = await _http
                .PostAsJsonAsync(
                    $"api/saloncheckin/{Uri.EscapeDataString(salonId)}/staff-mobile/{action}",
                    body,
                    cancellationToken)
                .ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }
}
