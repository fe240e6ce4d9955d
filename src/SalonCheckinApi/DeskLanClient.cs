/*
 * Connects the kiosk to a desk app on the local network, pushing check-ins to it and reading the
 * salon profile, while tracking whether the desk answered recently. Start loads the stored address
 * and pin; every request then goes through SendAsync, which first asks EnsureDeskAsync. That gate
 * trusts a success for 15 seconds and refuses everything for 30 seconds after a failure. Otherwise
 * it listens briefly for a UDP beacon when the address or pin is missing or a failure has
 * occurred, then checks the desk's health endpoint for the expected salon and saves a confirmed
 * address and pin to settings.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SalonCheckin.Models;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.SalonCheckinApi;

/// <summary>
/// Talks to Salon Desk over the LAN when it's reachable, and reports failure when it isn't.
///
/// Two ways in:
///   • Salon Desk's address and pin stored in the kiosk settings.
///   • Discovery: Salon Desk sends a small UDP beacon and we listen briefly for it.
/// When Salon Desk is off, callers fall back to their own queueing.
/// </summary>
public sealed class DeskLanClient
{
    public static DeskLanClient Instance { get; } = new();

    public const int BeaconPort = 52845;
    /// <summary>
    /// The 2-second timeout covers the health check and every request; a timeout counts as a
    /// failure and marks the desk down.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(2) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private string _baseUrl = string.Empty;   // "http://192.168.0.4:28253"
    private string _pin = string.Empty;
    private ISettingsService? _settings;
    /// <summary>
    /// Up window: until this time the desk counts as reachable without a health check; MinValue
    /// means none.
    /// </summary>
    private DateTime _upUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Down window: every call is refused until this time. A passing health check resets it to
    /// MinValue, so any other value also means a failure since then, which makes EnsureDeskAsync
    /// listen for a beacon again.
    /// </summary>
    private DateTime _downUntilUtc = DateTime.MinValue;

    private DeskLanClient() { }

    public void Start(ISettingsService settings)
    {
        _settings = settings;
        // The trailing slash is trimmed because every path appended later starts with "/".
        _baseUrl = (settings.Current.DeskLanUrl ?? string.Empty).Trim().TrimEnd('/');
        _pin     = (settings.Current.DeskLanPin ?? string.Empty).Trim();
    }

    /// <summary>
    /// Writes the address and pin only when they differ from settings, comparing the address
    /// case-insensitively and the pin exactly; before Start it does nothing.
    /// </summary>
    private void Remember()
    {
        var settings = _settings;
        if (settings == null) return;
        if (string.Equals(settings.Current.DeskLanUrl, _baseUrl, StringComparison.OrdinalIgnoreCase)
            && string.Equals(settings.Current.DeskLanPin, _pin, StringComparison.Ordinal))
        {
            return;
        }

        settings.UpdateSetting(s =>
        {
            s.DeskLanUrl = _baseUrl;
            s.DeskLanPin = _pin;
        });
    }

    /// <summary>Fetch the salon profile from Salon Desk. Null when Desk is off or unreachable.</summary>
    public async Task<CloudSalonProfileDto?> GetProfileAsync(string salonId, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, "/local/profile", salonId, body: null, cancellationToken).ConfigureAwait(false);
        if (response is null || !response.IsSuccessStatusCode) return null;
        return await response.Content.ReadFromJsonAsync<CloudSalonProfileDto>(Json, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Send a check-in to Salon Desk so it sees it instantly. False means nothing listening or an
    /// error is in the way.</summary>
    public async Task<bool> PostCheckInAsync(CheckInEventPayload payload, string salonId, CancellationToken cancellationToken)
    {
        // A check-in without a ticket id is dropped without contacting the desk.
        if (payload is null || string.IsNullOrWhiteSpace(payload.TicketId)) return false;
        var body = JsonSerializer.Serialize(new
        {
            salonId,
            customerPhone = payload.ClientId,
            type = "CheckIn",
            at = DateTime.UtcNow,
            phone = payload.Phone,
            name = payload.DisplayName,
            ticketId = payload.TicketId,
            technician = payload.TechnicianName,
            serviceName = payload.ServiceName,
            price = payload.Price,
            ticketServices = payload.TicketServices.Select(line => new
            {
                name = line.Name,
                description = line.Description,
                price = line.Price,
                isUpsell = line.IsUpsell,
                durationMinutes = line.DurationMinutes,
            })
        }, Json);
        using var response = await SendAsync(HttpMethod.Post, "/local/events/checkin", salonId, body, cancellationToken).ConfigureAwait(false);
        return response is not null && response.IsSuccessStatusCode;
    }

    private async Task<HttpResponseMessage?> SendAsync(HttpMethod method, string path, string salonId, string? body, CancellationToken cancellationToken)
    {
        // Null from here means no request was sent: the desk is in its down window or could not be
        // confirmed.
        if (!await EnsureDeskAsync(salonId, cancellationToken).ConfigureAwait(false)) return null;
        try
        {
            // The pin travels both in the query string and in the X-Lan-Pin header.
            var url = $"{_baseUrl}{path}?salonId={Uri.EscapeDataString(salonId)}&pin={Uri.EscapeDataString(_pin)}";
            using var request = new HttpRequestMessage(method, url);
            request.Headers.TryAddWithoutValidation("X-Lan-Pin", _pin);
            if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                // Each success extends the up window by 15 seconds; the response goes to the
                // caller, who disposes it.
                _upUntilUtc = DateTime.UtcNow.AddSeconds(15);
                return response;
            }
            response.Dispose();
            // Only 401 and 403 mark the desk down, which also forces rediscovery once the 30
            // seconds pass; other error statuses return null and leave both windows as they were.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                _downUntilUtc = DateTime.UtcNow.AddSeconds(30);
                _upUntilUtc = DateTime.MinValue;
            }
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _downUntilUtc = DateTime.UtcNow.AddSeconds(30);
            _upUntilUtc = DateTime.MinValue;
            return null;
        }
    }

    private async Task<bool> EnsureDeskAsync(string salonId, CancellationToken cancellationToken)
    {
        var expected = (salonId ?? string.Empty).Trim();
        // A blank salon id can never match a desk, so it fails without touching any state.
        if (expected.Length == 0) return false;

        var now = DateTime.UtcNow;
        if (now < _downUntilUtc) return false;
        if (now < _upUntilUtc && _baseUrl.Length > 0 && _pin.Length > 0) return true;

        // Also after a failure (the desk was marked down), so a desk that moved or changed its pin is
        // found again by its beacon; with none heard the stored address is kept.
        if (_baseUrl.Length == 0 || _pin.Length == 0 || _downUntilUtc != DateTime.MinValue)
            await DiscoverAsync(expected, cancellationToken).ConfigureAwait(false);

        // Still no address or pin after listening: refuse for 30 seconds rather than listen again
        // on every call.
        if (_baseUrl.Length == 0 || _pin.Length == 0)
        {
            _downUntilUtc = DateTime.UtcNow.AddSeconds(30);
            return false;
        }

        try
        {
            // The health check carries no pin; it only shows that a desk answers at this address.
            using var health = await _http.GetAsync(_baseUrl + "/local/health", cancellationToken).ConfigureAwait(false);
            if (!health.IsSuccessStatusCode)
            {
                _downUntilUtc = DateTime.UtcNow.AddSeconds(30);
                return false;
            }

            var info = await health.Content.ReadFromJsonAsync<DeskHealth>(Json, cancellationToken).ConfigureAwait(false);
            var healthSalonId = (info?.SalonId ?? string.Empty).Trim();
            // An unreadable body or another salon's id clears the address and pin, so the next
            // attempt must discover again; a desk reporting no salon id is accepted. Expected "a1"
            // and health "A1" match.
            if (info == null || (healthSalonId.Length > 0 && !string.Equals(healthSalonId, expected, StringComparison.OrdinalIgnoreCase)))
            {
                _baseUrl = string.Empty;
                _pin = string.Empty;
                _downUntilUtc = DateTime.UtcNow.AddSeconds(30);
                return false;
            }

            _upUntilUtc = DateTime.UtcNow.AddSeconds(15);
            _downUntilUtc = DateTime.MinValue;
            Remember();
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _downUntilUtc = DateTime.UtcNow.AddSeconds(30);
            return false;
        }
    }

    private async Task DiscoverAsync(string salonId, CancellationToken cancellationToken)
    {
        UdpClient? udp = null;
        try
        {
            // Shared, so two calls discovering at once can both listen for the beacon.
            udp = new UdpClient { ExclusiveAddressUse = false };
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, BeaconPort));
            // 700 milliseconds is the budget for the whole listen, not per packet; each receive
            // gets only what remains.
            var until = DateTime.UtcNow.AddMilliseconds(700);
            while (DateTime.UtcNow < until && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var wait = until - DateTime.UtcNow;
                    if (wait <= TimeSpan.Zero) return;
                    // The receive ends at whichever comes first, the caller's cancellation or the
                    // rest of the budget.
                    using var recvTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    recvTimeout.CancelAfter(wait);
                    var message = await udp.ReceiveAsync(recvTimeout.Token).ConfigureAwait(false);
                    var beacon = JsonSerializer.Deserialize<DeskBeacon>(Encoding.UTF8.GetString(message.Buffer), Json);
                    var beaconSalonId = (beacon?.SalonId ?? string.Empty).Trim();
                    // A beacon counts only if it names the app "salon-desk" and carries a positive
                    // port and a non-blank pin; other packets are skipped and listening continues.
                    if (beacon == null || !string.Equals(beacon.App, "salon-desk", StringComparison.OrdinalIgnoreCase)
                        || beacon.Port <= 0 || string.IsNullOrWhiteSpace(beacon.Pin)) continue;
                    // A beacon without a salon id is accepted; one naming another salon is
                    // ignored.
                    if (beaconSalonId.Length > 0 && !string.Equals(beaconSalonId, salonId, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The host comes from the packet's sender address and only the port from the
                    // beacon; the pair is saved before any health check confirms it.
                    _baseUrl = $"http://{message.RemoteEndPoint.Address}:{beacon.Port}";
                    _pin = beacon.Pin.Trim();
                    Remember();
                    return;
                }
                catch (OperationCanceledException) { return; }
                catch (JsonException) { /* not a beacon → keep listening */ }
                catch { return; }
            }
        }
        catch { /* no beacon heard → stay on the stored address */ }
        finally { udp?.Dispose(); }
    }

    /// <summary>
    /// Holds only the field the health check compares.
    /// </summary>
    private sealed class DeskHealth { public string? SalonId { get; set; } }
    private sealed class DeskBeacon { public string? App { get; set; } public string? SalonId { get; set; } public int Port { get; set; } public string? Pin { get; set; } }
}
