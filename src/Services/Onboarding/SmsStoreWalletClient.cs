/*
 * Fetches the salon's SMS credit counters with one authenticated GET and turns every failure into
 * null. The constructor fixes the base address and timeout once, and each call reads the salon id
 * from the same options.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using SalonCheckin.Configuration;

namespace SalonCheckin.Services.Onboarding;

public sealed class SmsWallet
{
    public int CreditsRemaining { get; set; }
    public int TotalPurchased { get; set; }
    public int TotalSent { get; set; }
}

/// <summary>The salon's SMS credit balance. Has its own HttpClient with the configured timeout.</summary>
public sealed class SmsStoreWalletClient
{
    private readonly HttpClient _http = new();
    private readonly SalonCheckinPosApiOptions _options;

    public SmsStoreWalletClient(SalonCheckinPosApiOptions options)
    {
        _options = options;
        if (!string.IsNullOrWhiteSpace(_options.BaseUrl))
        {
            _http.BaseAddress = new Uri(_options.BaseUrl.TrimEnd('/') + "/");
            // The configured timeout is clamped to 5–60 seconds, so 0 becomes 5 and 120 becomes
            // 60; without a base URL the HttpClient default timeout stays.
            _http.Timeout = TimeSpan.FromSeconds(Math.Clamp(_options.RequestTimeoutSeconds, 5, 60));
        }
    }

    /// <summary>Null when no cloud or salon is configured, or the wallet cannot be read.</summary>
    public async Task<SmsWallet?> GetWalletAsync(string authToken)
    {
        if (string.IsNullOrWhiteSpace(_options.BaseUrl) || string.IsNullOrWhiteSpace(_options.SalonId))
            return null;

        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                $"api/saloncheckin/{Uri.EscapeDataString(_options.SalonId.Trim())}/sms/wallet");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            // Any non-success status, such as a refused token, gives null rather than an
            // exception.
            if (!response.IsSuccessStatusCode)
                return null;

            // Counters missing from the reply stay 0; a literal JSON null body gives null.
            return await response.Content.ReadFromJsonAsync<SmsWallet>().ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
