using System.Net;
using System.Net.Sockets;
using System.Text;
using SalonCheckin.Models.Settings;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Tests.Cloud;

/// <summary>A cloud server on 127.0.0.1 answering each request with the handler's (status, JSON).</summary>
internal sealed class LocalCloudServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<string, string, string, Task<(int Status, string Json)>> _handler;

    /// <summary>
    /// Wraps a synchronous handler in a completed task so both kinds of handler share one loop.
    /// </summary>
    public LocalCloudServer(Func<string, string, string, (int Status, string Json)> handler)
        : this((method, path, body) => Task.FromResult(handler(method, path, body)))
    {
    }

    public LocalCloudServer(Func<string, string, string, Task<(int Status, string Json)>> handler)
    {
        _handler = handler;
        // HttpListener prefixes must end in a slash.
        BaseUrl = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string BaseUrl { get; }

    /// <summary>"METHOD /path?query" of each request, with its body.</summary>
    public List<(string Request, string Body)> Requests { get; } = new();

    public static int FreePort()
    {
        // Port 0 lets the OS pick an unused loopback port, which is read back before the probe
        // stops.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
                return;
            }

            // Each request runs on its own task, so a slow handler does not hold up later
            // requests.
            _ = Task.Run(async () =>
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var body = await reader.ReadToEndAsync();
                var path = context.Request.Url!.PathAndQuery;
                // Requests is a plain List added to from concurrent tasks, hence the lock; the
                // request is recorded before the handler runs, even if the reply later fails.
                lock (Requests) Requests.Add(($"{context.Request.HttpMethod} {path}", body));
                try
                {
                    var (status, json) = await _handler(context.Request.HttpMethod, path, body);
                    var bytes = Encoding.UTF8.GetBytes(json);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The client gave up (timeout tests).
                }
            });
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>Settings held in memory, with the settings file path in a fresh temporary folder.</summary>
internal sealed class MemorySettingsService : ISettingsService
{
    public MemorySettingsService(KioskSettings? settings = null)
    {
        Current = settings ?? new KioskSettings();
        // A GUID-named folder per instance keeps tests from sharing a settings file.
        var folder = Path.Combine(Path.GetTempPath(), "saloncheckin-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        SettingsFilePath = Path.Combine(folder, "Settings.json");
    }

    public KioskSettings Current { get; }
    public string SettingsFilePath { get; }
    public event EventHandler? SettingsChanged;
    public KioskSettings LoadSettings() => Current;
    /// <summary>
    /// Nothing is written to disk; saving only raises SettingsChanged.
    /// </summary>
    public void SaveSettings() => SettingsChanged?.Invoke(this, EventArgs.Empty);
    public void UpdateSetting(Action<KioskSettings> update)
    {
        update(Current);
        SaveSettings();
    }

    /// <summary>
    /// Per-item edits, deletes and error logging throw NotSupportedException, so a test that
    /// reaches them fails.
    /// </summary>
    public void UpdateCategory(CategoryDefinition category) => throw new NotSupportedException();
    public void UpdateService(ServiceDefinition service) => throw new NotSupportedException();
    public void UpdateUpsell(UpsellDefinition upsell) => throw new NotSupportedException();
    public void UpdateTechnician(TechnicianDefinition technician) => throw new NotSupportedException();
    public void DeleteCategory(string id) => throw new NotSupportedException();
    public void DeleteService(string id) => throw new NotSupportedException();
    public void DeleteUpsell(string id) => throw new NotSupportedException();
    public void DeleteTechnician(string id) => throw new NotSupportedException();
    public void AppendErrorLog(string message) => throw new NotSupportedException();
    public void ClearErrorLogs() => throw new NotSupportedException();
}
