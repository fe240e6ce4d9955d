/*
 * Wraps the salon account endpoints of the cloud API behind one private PostAsync, which sends a
 * JSON body to a path under api/saloncheckin relative to the configured base address. Each
 * endpoint method either returns PostAsync's (Ok, Status, Body) triple unchanged or narrows it:
 * activation verification turns status 0 into null and a refusal into an empty string, login keeps
 * the body only on success, and device registration discards the reply. ReadJsonString is a static
 * helper for pulling a token or id out of those reply bodies.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SalonCheckin.Configuration;
using SalonCheckin.Services.Subscription;

namespace SalonCheckin.Services.Onboarding;

/// <summary>
/// Salon account calls of the cloud: SMS codes, owner registration, login and device registration.
/// Replies are (Ok, Status, Body); Status 0 means no connection (or no cloud configured).
/// </summary>
public sealed class CloudRegistrationApiClient
{
    private readonly HttpClient _http;
    private readonly SalonCheckinPosApiOptions _options;

    public CloudRegistrationApiClient(HttpClient http, SalonCheckinPosApiOptions options)
    {
        _http = http;
        _options = options;
        // The trailing slash matters: relative paths such as api/saloncheckin/... keep the base
        // path only when it ends with '/'. Without a base URL no address is set and PostAsync
        // returns before sending.
        if (!string.IsNullOrWhiteSpace(_options.BaseUrl))
            _http.BaseAddress = new Uri(_options.BaseUrl.TrimEnd('/') + "/");
    }

    public Task<(bool Ok, int Status, string? Body)> RequestActivationOtpAsync(string storeId, string deviceId, string phone) =>
        PostAsync($"{Salon(storeId)}/activation/otp", new { storeId, deviceId, phone, productType = CheckinPlanCatalog.ProductType });

    /// <summary>The reply body (with the verification token when the code is right); null without a reply.</summary>
    public async Task<string?> VerifyActivationOtpAsync(string challengeId, string code)
    {
        var (ok, status, body) = await PostAsync(
                $"api/saloncheckin/activation/{Uri.EscapeDataString(challengeId ?? string.Empty)}/verify",
                new { challengeId, code })
            .ConfigureAwait(false);
        // Three outcomes: no reply (status 0) gives null, success gives the body (empty if there
        // is none), and any HTTP error status gives an empty string, so a wrong code can be told
        // apart from a lost connection.
        return status == 0 ? null : ok ? body ?? string.Empty : string.Empty;
    }

    public Task<(bool Ok, int Status, string? Body)> RegisterStoreOwnerAsync(
        string storeId, string username, string phone, string passcode, string salonName, string verificationToken) =>
        PostAsync($"{Salon(storeId)}/owner", new { storeId, username, phone, passcode, salonName, verificationToken });

    /// <summary>The reply body holding the session token; null when the credentials are refused or no reply came.</summary>
    public async Task<string?> LoginAsync(string storeId, string username, string passcode)
    {
        var (ok, _, body) = await PostAsync($"{Salon(storeId)}/login", new { storeId, username, passcode })
            .ConfigureAwait(false);
        // The status is dropped, so a refused login and a lost connection both give null.
        return ok ? body : null;
    }

    public Task<(bool Ok, int Status, string? Body)> RequestPosLoginOtpAsync(string storeId, string phone, string username) =>
        PostAsync($"{Salon(storeId)}/login/otp", new { storeId, phone, username });

    public Task<(bool Ok, int Status, string? Body)> VerifyPosLoginOtpAsync(string storeId, string phone, string code) =>
        PostAsync($"{Salon(storeId)}/login/otp/verify", new { storeId, phone, code });

    /// <summary>
    /// The session token travels as a bearer header; the returned triple is ignored by this
    /// signature.
    /// </summary>
    public Task RegisterDeviceAsync(string authToken, DeviceIdentity identity) =>
        PostAsync(
            $"{Salon(identity.StoreId)}/devices",
            new { deviceId = identity.DeviceId, machineName = identity.MachineName, productType = CheckinPlanCatalog.ProductType },
            authToken);

    /// <summary>The first of <paramref name="names"/> (case-insensitive, top level) holding a non-blank string.</summary>
    public static string? ReadJsonString(string? json, params string[] names)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            // Names are tried in the order given, and each one scans all top-level properties, so
            // an earlier name wins wherever it sits in the object; with names ("token",
            // "accessToken") on {"accessToken":"a","token":"b"} the result is "b".
            foreach (var name in names)
            {
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)
                        && property.Value.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(property.Value.GetString()))
                    {
                        return property.Value.GetString()!.Trim();
                    }
                }
            }
        }
        catch (JsonException)
        {
        }

        // Malformed JSON, a root that is not an object, or no matching non-blank string all end
        // here with null.
        return null;
    }

    /// <summary>
    /// The store id is trimmed and escaped as a single path segment, so a space or slash in it
    /// cannot change the route.
    /// </summary>
    private static string Salon(string? storeId) =>
        $"api/saloncheckin/{Uri.EscapeDataString((storeId ?? string.Empty).Trim())}";

    private async Task<(bool Ok, int Status, string? Body)> PostAsync(string path, object body, string? bearer = null)
    {
        // With no base URL nothing is sent and the call reports status 0, the same as a failed
        // connection.
        if (string.IsNullOrWhiteSpace(_options.BaseUrl))
            return (false, 0, null);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
            if (!string.IsNullOrWhiteSpace(bearer))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);

            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Error statuses still return the reply text alongside the numeric status code.
            return (response.IsSuccessStatusCode, (int)response.StatusCode, text);
        }
        catch (Exception)
        {
            // Any exception from sending or reading, such as a DNS failure, timeout or
            // cancellation, maps to status 0 with no body.
            return (false, 0, null);
        }
    }
}
