/*
 * Runs a minimal HTTP/1.1 server on a raw TcpListener and keeps the status texts the kiosk shows
 * about it. Start reads the current settings, closes any earlier listener and opens a new one. Its
 * accept loop hands each connection to ServeAsync, which reads the request head, lets Answer route
 * it and check the PIN, then writes the JSON result and closes the connection. _sync guards the
 * listener, its cancellation source and the port. RefreshAdvertisedUrls runs after each Start or
 * Stop to rebuild DeskUrl and OtherDeskUrls from the network interfaces.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.SalonCheckinApi;

/// <summary>
/// Small HTTP server on <c>LanPort</c> that the front-desk app on the salon network pulls from:
/// <c>GET /local/health</c> (salon id, no PIN), <c>GET /local/tickets/{code}</c> (a scanned ticket)
/// and <c>GET /local/clients</c> (the client directory). A non-blank <c>LanPin</c> must come as
/// header <c>X-Lan-Pin</c> or query <c>pin</c>. Plain TCP, so Windows needs no URL reservation.
/// </summary>
public sealed class LanClientHost
{
    public static LanClientHost Instance { get; } = new();

    /// <summary>
    /// Used when the saved LanPort is zero or negative.
    /// </summary>
    private const int DefaultPort = 5283;
    /// <summary>
    /// A request head that has not ended within 16 KiB is answered with 400.
    /// </summary>
    private const int MaxHeadBytes = 16 * 1024;
    /// <summary>
    /// Web defaults write camelCase property names in the JSON bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly object _sync = new();
    private ISettingsService? _settings;
    private TcpListener? _listener;
    private CancellationTokenSource? _stop;
    private int _port = DefaultPort;

    private LanClientHost()
    {
    }

    /// <summary>http://&lt;LanIp&gt;:&lt;port&gt; while listening; blank otherwise.</summary>
    public string DeskUrl { get; private set; } = string.Empty;

    public string LanIp { get; private set; } = string.Empty;

    /// <summary>URLs on the kiosk's other network addresses, comma-separated.</summary>
    public string OtherDeskUrls { get; private set; } = string.Empty;

    public string ListenHint { get; private set; } = "LAN pull has not started.";

    public void Start(ISettingsService settings)
    {
        lock (_sync)
        {
            _settings = settings;
            // The old listener is closed before a new port is read, so a restart on a different
            // port releases the previous one.
            StopListener();
            var current = settings.Current;
            _port = current.LanPort > 0 ? current.LanPort : DefaultPort;
            if (!current.LanEnabled)
            {
                ListenHint = "LAN pull is off.";
            }
            else
            {
                try
                {
                    var listener = new TcpListener(IPAddress.Any, _port);
                    listener.Start();
                    _listener = listener;
                    // Each listener gets its own cancellation source, and the loop captures the
                    // listener and token as locals. A later Start therefore replaces the fields
                    // without handing the old loop the new listener.
                    _stop = new CancellationTokenSource();
                    var token = _stop.Token;
                    _ = Task.Run(() => AcceptLoopAsync(listener, token));
                    ListenHint = $"Listening on port {_port}.";
                }
                catch (SocketException ex)
                {
                    // On failure _listener stays null, so RefreshAdvertisedUrls leaves DeskUrl
                    // blank.
                    ListenHint = $"Port {_port} could not be opened ({ex.SocketErrorCode}). Close the program using it or choose another port.";
                }
            }
        }

        // Called outside the lock because RefreshAdvertisedUrls takes _sync itself after querying
        // the interfaces.
        RefreshAdvertisedUrls();
    }

    public void Stop()
    {
        lock (_sync)
        {
            StopListener();
            ListenHint = "LAN pull stopped.";
        }

        RefreshAdvertisedUrls();
    }

    /// <summary>Starts again with the saved port, PIN and on/off switch.</summary>
    public void Restart()
    {
        // Before any Start there are no settings, and Restart does nothing.
        var settings = _settings;
        if (settings is not null)
            Start(settings);
    }

    public void RefreshAdvertisedUrls()
    {
        var addresses = FindLanAddresses();
        bool listening;
        int port;
        lock (_sync)
        {
            listening = _listener is not null;
            port = _port;
        }

        // The first address is used as LanIp, so an interface with a gateway is preferred; the
        // remaining addresses go into OtherDeskUrls with the same port.
        LanIp = addresses.FirstOrDefault() ?? string.Empty;
        DeskUrl = listening && LanIp.Length > 0 ? $"http://{LanIp}:{port}" : string.Empty;
        OtherDeskUrls = listening
            ? string.Join(", ", addresses.Skip(1).Select(ip => $"http://{ip}:{port}"))
            : string.Empty;
        // Only this case overwrites the hint; otherwise the text set by Start or Stop stays.
        if (listening && LanIp.Length == 0)
            ListenHint = $"Listening on port {port}, but this PC has no network address yet.";
    }

    private void StopListener()
    {
        // Cancelling makes the pending accept throw so the loop returns, and stopping the listener
        // frees the port for the next Start.
        _stop?.Cancel();
        _stop?.Dispose();
        _stop = null;
        _listener?.Stop();
        _listener = null;
    }

    /// <summary>IPv4 addresses of working interfaces, those with a gateway first.</summary>
    private static List<string> FindLanAddresses()
    {
        try
        {
            // OrderByDescending on a bool puts interfaces with an IPv4 gateway first. Link-local
            // 169.254.x.x addresses are dropped because they are self-assigned when no network
            // address was obtained.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetIPProperties())
                .OrderByDescending(p => p.GatewayAddresses.Any(g =>
                    g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
                .SelectMany(p => p.UnicastAddresses.Select(u => u.Address))
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork
                            && !IPAddress.IsLoopback(a)
                            && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                .Select(a => a.ToString())
                .Distinct()
                .ToList();
        }
        catch (NetworkInformationException)
        {
            return new List<string>();
        }
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Any exception here, whether from cancellation or the listener being stopped,
                // ends the loop.
                client = await listener.AcceptTcpClientAsync(stop).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return;
            }

            // Each connection is served on its own task, so a slow client does not hold up later
            // accepts.
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    /// <summary>One request per connection.</summary>
    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                // One 10-second limit covers reading the head and writing both parts of the
                // response.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var stream = client.GetStream();
                var head = await ReadHeadAsync(stream, timeout.Token).ConfigureAwait(false);
                // head is null when the client closes early or the 16 KiB limit is reached, which
                // gives a 400.
                var (status, body) = head is null ? (400, new { error = "Bad request" }) : Answer(head);
                var json = JsonSerializer.SerializeToUtf8Bytes(body, Json);
                // Content-Length plus Connection: close lets the client read exactly one response,
                // matching the one-request-per-connection rule.
                var header = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {status} {Reason(status)}\r\nContent-Type: application/json; charset=utf-8\r\n" +
                    $"Content-Length: {json.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(header, timeout.Token).ConfigureAwait(false);
                await stream.WriteAsync(json, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A client that hangs up or stalls only loses its own request.
            }
        }
    }

    private (int Status, object Body) Answer(string head)
    {
        var lines = head.Split("\r\n");
        // For "GET /local/clients/?pin=x HTTP/1.1" the target is "/local/clients/?pin=x", the path
        // becomes "/local/clients" after the slash is trimmed, and the query holds pin = x.
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length < 2)
            return (400, new { error = "Bad request" });

        var target = requestLine[1];
        var queryAt = target.IndexOf('?');
        var path = (queryAt < 0 ? target : target[..queryAt]).TrimEnd('/');
        var query = ParseQuery(queryAt < 0 ? string.Empty : target[(queryAt + 1)..]);
        var settings = _settings?.Current;
        var salonId = (settings?.SalonId ?? string.Empty).Trim();

        // The method is checked before the path, so even a POST to the health path gets 405.
        if (!string.Equals(requestLine[0], "GET", StringComparison.OrdinalIgnoreCase))
            return (405, new { error = "Only GET is served" });

        // Health is answered before the PIN check, so the desk app can find the kiosk without
        // knowing the PIN.
        if (string.Equals(path, "/local/health", StringComparison.OrdinalIgnoreCase))
            return (200, new { app = "salon-checkin", salonId });

        var expectedPin = (settings?.LanPin ?? string.Empty).Trim();
        if (expectedPin.Length > 0)
        {
            // Splitting on the first colon keeps any colons that are in the value. A matching
            // header wins over the query, and the PIN comparison is case-sensitive.
            var pinHeader = lines.Skip(1)
                .Select(l => l.Split(':', 2))
                .FirstOrDefault(p => p.Length == 2 && string.Equals(p[0].Trim(), "X-Lan-Pin", StringComparison.OrdinalIgnoreCase));
            var pin = pinHeader?[1].Trim() ?? (query.TryGetValue("pin", out var q) ? q.Trim() : string.Empty);
            if (!string.Equals(pin, expectedPin, StringComparison.Ordinal))
                return (401, new { error = "Wrong or missing LAN PIN" });
        }

        const string ticketsPrefix = "/local/tickets/";
        if (path.StartsWith(ticketsPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // The code is URL-decoded, so an escaped character such as %20 reaches the lookup as a
            // space.
            var code = Uri.UnescapeDataString(path[ticketsPrefix.Length..]);
            LanTicketDto? ticket;
            // A database that can't be read is reported as such, not as a ticket not found.
            try { ticket = LanTicketStore.Find(code); }
            catch (Exception ex) { return (500, new { error = "Ticket lookup failed: " + ex.Message }); }
            return ticket is null ? (404, new { error = "Ticket not found" }) : (200, ticket);
        }

        if (string.Equals(path, "/local/clients", StringComparison.OrdinalIgnoreCase))
            return (200, LanClientStore.Read(salonId));

        return (404, new { error = "Not found" });
    }

    private static async Task<string?> ReadHeadAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        // The whole buffer is decoded again after each read so a blank line split across two reads
        // is still found. Any request body after the head is ignored.
        var buffer = new byte[MaxHeadBytes];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken).ConfigureAwait(false);
            if (read == 0)
                return null;

            length += read;
            var text = Encoding.ASCII.GetString(buffer, 0, length);
            var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0)
                return text[..end];
        }

        return null;
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            // '+' becomes a space only in values, not in keys, and a repeated key keeps its last
            // value.
            values[Uri.UnescapeDataString(parts[0])] = parts.Length == 2 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : string.Empty;
        }

        return values;
    }

    /// <summary>
    /// Any status not listed, such as the 500 from a failed ticket lookup, gets the reason "Error".
    /// </summary>
    private static string Reason(int status) => status switch
    {
        200 => "OK",
        400 => "Bad Request",
        401 => "Unauthorized",
        404 => "Not Found",
        405 => "Method Not Allowed",
        _ => "Error"
    };
}
