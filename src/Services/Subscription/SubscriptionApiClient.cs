using SalonCheckin.Configuration;

namespace SalonCheckin.Services.Subscription;

/// <summary>
/// Reads the salon's check-in subscription from the cloud. A silent no-op (null) when BaseUrl is
/// blank; network errors, timeouts and non-success replies are null too.
/// </summary>
public sealed class SubscriptionApiClient
{
    private readonly HttpClient _http;
    private readonly SalonCheckinPosApiOptions _options;

    public SubscriptionApiClient(HttpClient http, SalonCheckinPosApiOptions options)
    {
        _http = http;
        _options = options;

        if (!string.IsNullOrWhiteSpace(_options.BaseUrl))
        {
            _http.BaseAddress = new Uri(_options.BaseUrl.TrimEnd('/') + "/");
            // Startup waits for this call, so it uses the configured timeout (5..60 s), not 100 s.
            _http.Timeout = TimeSpan.FromSeconds(Math.Clamp(_options.RequestTimeoutSeconds, 5, 60));
        }
    }

    /// <summary>The raw JSON reply (one subscription or an array of them), or null.</summary>
    public async Task<string?> GetCheckinSubscriptionJsonAsync(string salonId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_options.BaseUrl) || string.IsNullOrWhiteSpace(salonId))
            return null;

        try
        {
            using var response = await _http.GetAsync(
                    $"api/saloncheckin/{Uri.EscapeDataString(salonId.Trim())}/subscription?productType={CheckinPlanCatalog.ProductType}",
                    cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;

            return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Includes the client timeout, which surfaces as a cancellation of its own.
            return null;
        }
    }
}
