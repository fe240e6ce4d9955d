/*
 * Checks a scanned check-in QR token and maps it to a local Customer, returning a
 * TokenValidationResult whether it passes or fails. ValidateAsync sends phone-and-name payloads to
 * SimplePhoneNameQrValidator. Legacy signed tokens must first pass RejectBadSignatureOrAge and
 * then go through ValidateLegacyAsync. That method may ask the configured validation endpoint, and
 * falls back to the local database when the options allow it. The successful paths write the last
 * visit, salon and verified flag back to the customer row through IDatabaseService. The options,
 * database and HttpClient are shared by every call, and the client's timeout is set once in the
 * constructor.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SalonCheckin.Configuration;
using SalonCheckin.Models;
using SalonCheckin.QrScanner;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services;

public sealed class TokenValidationService : ITokenValidationService
{
    /// <summary>
    /// Case-insensitive, so a server reply with camelCase keys such as isValid or customerId still
    /// binds to the PascalCase properties of ServerValidationResponse.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Placeholder names — not real client identities (legacy platform label only).</summary>
    private static readonly HashSet<string> PlaceholderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "guest",
        "unknown",
        "customer",
        "n/a",
        "na",
        "none",
        "test",
        "new client",
        "new customer"
    };

    private readonly QrCheckInOptions _options;
    private readonly IDatabaseService _db;
    private readonly HttpClient _http;

    public TokenValidationService(QrCheckInOptions options, IDatabaseService db, HttpClient http)
    {
        _options = options;
        _db = db;
        _http = http;
        // The configured timeout is floored at 3 seconds, so a setting of 0 or 1 becomes 3.
        // HttpClient only lets Timeout change before its first request, so the injected client
        // must not have been used yet.
        _http.Timeout = TimeSpan.FromSeconds(Math.Max(3, options.RequestTimeoutSeconds));
    }

    // ── Public ───────────────────────────────────────────────────

    public async Task<TokenValidationResult> ValidateAsync(CheckInQrToken token, CancellationToken cancellationToken = default)
    {
        // Phone-and-name payloads are checked first and handed off whole, with the same database
        // and options, so none of this class's HMAC or age checks run for them.
        if (token.IsPhoneNamePayload)
            return await SimplePhoneNameQrValidator.ValidateAsync(token, _db, _options, cancellationToken);

        // A token that is neither a phone-and-name payload nor a legacy signed one is rejected
        // here, before any database or network call.
        if (!token.IsLegacySigned)
            return TokenValidationResult.Fail("QR code missing phone or valid check-in data.", token);
        // A non-null result from the shared check is a failure and is returned unchanged; null
        // lets the token go on to the customer lookup.
        if (RejectBadSignatureOrAge(token, _options) is { } rejected)
            return rejected;

        return await ValidateLegacyAsync(token, cancellationToken);
    }

    /// <summary>The signature and age checks every signed QR token passes; null when it passes them.</summary>
    internal static TokenValidationResult? RejectBadSignatureOrAge(CheckInQrToken token, QrCheckInOptions options)
    {
        // The HMAC is recomputed over the token's signed payload with the kiosk secret. A blank
        // secret fails every token, even if the computed value happened to match.
        var expected = QRScanService.ComputeHmac(token.PayloadToSign, options.SigningSecret);
        if (string.IsNullOrWhiteSpace(options.SigningSecret) || !CryptographicEquals(expected, token.Signature))
            return TokenValidationResult.Fail("Invalid QR signature.", token);

        var ts = token.ResolvedTimestampUnix;
        // A timestamp of zero or less counts as missing, so such a token fails before any age is
        // computed.
        if (ts <= 0)
            return TokenValidationResult.Fail("QR token missing timestamp.", token);

        // Age is now minus the token's time, so a token stamped in the future has a negative age.
        // Up to two minutes of clock skew is allowed: a token stamped one minute ahead passes, and
        // one stamped three minutes ahead fails.
        var age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(ts);
        if (age < TimeSpan.FromMinutes(-2))
            return TokenValidationResult.Fail("Token timestamp is in the future.", token);
        // With TokenMaxAgeMinutes set to 10, a token issued 11 minutes ago is reported expired,
        // while one issued 9 minutes ago passes.
        if (age > TimeSpan.FromMinutes(options.TokenMaxAgeMinutes))
            return TokenValidationResult.Fail("QR code expired. Please refresh it in the mobile app.", token);

        return null;
    }

    // ── Enhanced (phone/name/clientId) ───────────────────────────

    private async Task<TokenValidationResult> ValidateEnhancedAsync(
        CheckInQrToken token, CancellationToken cancellationToken)
    {
        var phone = NormalizePhone(token.Phone);
        if (phone.Length < 7)
            return TokenValidationResult.Fail("Invalid phone in QR token.", token);

        if (string.IsNullOrWhiteSpace(token.ClientId))
            return TokenValidationResult.Fail("Invalid client id in QR token.", token);

        if (_options.PreferServerValidation && !string.IsNullOrWhiteSpace(_options.ValidationEndpoint))
        {
            try
            {
                var serverResult = await ValidateEnhancedWithServerAsync(token, cancellationToken);
                if (serverResult.IsValid) return serverResult;
                if (!_options.AllowOfflineFallback) return serverResult;
            }
            catch
            {
                if (!_options.AllowOfflineFallback)
                    return TokenValidationResult.Fail("Unable to reach validation server.", token);
            }
        }

        return await ResolveClientFromQrAsync(token, phone, _db, _options.SalonId);
    }

    // ── Legacy signed JSON ───────────────────────────────────────

    private async Task<TokenValidationResult> ValidateLegacyAsync(
        CheckInQrToken token, CancellationToken cancellationToken)
    {
        // Legacy tokens identify the customer by a positive numeric id. Zero or a negative id
        // fails before the salon or server checks.
        if (token.CustomerId <= 0)
            return TokenValidationResult.Fail("Invalid customer id in token.", token);

        // The salon ids are compared ignoring case. A token issued for another salon fails here,
        // before any network or database call.
        if (!string.Equals(token.SalonId, _options.SalonId, StringComparison.OrdinalIgnoreCase))
            return TokenValidationResult.Fail($"Token salon '{token.SalonId}' does not match this kiosk.", token);

        // The server is tried only when the preference is on and an endpoint is set; otherwise the
        // local database alone decides.
        if (_options.PreferServerValidation && !string.IsNullOrWhiteSpace(_options.ValidationEndpoint))
        {
            try
            {
                var serverResult = await ValidateLegacyWithServerAsync(token, cancellationToken);
                // A server success returns at once. A server refusal is final unless
                // AllowOfflineFallback is on; in that case control falls through to the local
                // lookup below.
                if (serverResult.IsValid) return serverResult;
                if (!_options.AllowOfflineFallback) return serverResult;
            }
            catch
            {
                // Any exception from the round-trip, such as a timeout or a connection failure,
                // gives a generic failure when fallback is off and leads to the local lookup when
                // it is on.
                if (!_options.AllowOfflineFallback)
                    return TokenValidationResult.Fail("Unable to reach validation server.", token);
            }
        }

        // The local fallback only finds customers already stored under the token's id; it never
        // creates one, unlike the server path.
        var customer = await _db.GetCustomerByIdAsync(token.CustomerId);
        if (customer is null)
        {
            return TokenValidationResult.Fail(
                $"Customer #{token.CustomerId} not found locally. Connect to the salon server or use phone check-in.",
                token);
        }

        // The visit time is stamped and a blank SalonId is filled with this kiosk's salon. A
        // SalonId that is already set is kept, and the result is marked as not confirmed by the
        // server.
        customer.LastVisitAt = DateTime.UtcNow;
        if (string.IsNullOrWhiteSpace(customer.SalonId))
            customer.SalonId = _options.SalonId;
        await _db.UpdateCustomerAsync(customer);

        return TokenValidationResult.Ok(customer, token, byServer: false);
    }

    // ── Server round-trips ─────────────────────────────────────

    private async Task<TokenValidationResult> ValidateEnhancedWithServerAsync(CheckInQrToken token, CancellationToken ct)
    {
        var payload = new
        {
            phone = token.Phone,
            name = token.Name,
            clientId = token.ClientId,
            ts = token.ResolvedTimestampUnix.ToString(System.Globalization.CultureInfo.InvariantCulture),
            sig = token.Signature,
            salonId = _options.SalonId
        };

        using var response = await _http.PostAsJsonAsync(_options.ValidationEndpoint, payload, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            return TokenValidationResult.Fail(
                string.IsNullOrWhiteSpace(body) ? $"Server rejected token ({(int)response.StatusCode})." : body,
                token);
        }

        var result = await response.Content.ReadFromJsonAsync<ServerValidationResponse>(JsonOptions, ct);
        if (result is null || !result.IsValid)
            return TokenValidationResult.Fail(result?.Error ?? "Server validation failed.", token);

        var phone = NormalizePhone(result.Phone ?? token.Phone);
        var name = !string.IsNullOrWhiteSpace(result.Name) ? result.Name! : token.Name;
        var clientId = !string.IsNullOrWhiteSpace(result.ClientId) ? result.ClientId! : token.ClientId;

        // Merge server identity (name/phone) onto the token before resolution so
        // a brand-new server-known client still maps onto a customer record.
        var merged = new CheckInQrToken
        {
            Phone = phone,
            Name = name,
            ClientId = clientId,
            TimestampUnix = token.ResolvedTimestampUnix,
            Signature = token.Signature
        };

        var resolved = await ResolveClientFromQrAsync(merged, phone, _db, _options.SalonId);
        if (!resolved.IsValid || resolved.Customer is null)
            return resolved;

        // Honour server prefs (preferred technician) when present.
        if (result.PreferredTechnicianId.HasValue)
        {
            resolved.Customer.PreferredTechnicianId = result.PreferredTechnicianId;
            await _db.UpdateCustomerAsync(resolved.Customer);
        }

        return TokenValidationResult.Ok(resolved.Customer, token, byServer: true);
    }

    private async Task<TokenValidationResult> ValidateLegacyWithServerAsync(CheckInQrToken token, CancellationToken ct)
    {
        // The token's own customer id, salon id, timestamp and signature are posted, with ts sent
        // as a number.
        var payload = new
        {
            customerId = token.CustomerId,
            salonId = token.SalonId,
            ts = token.ResolvedTimestampUnix,
            sig = token.Signature
        };

        // A non-success status reports the response body as the error text. When the body is
        // blank, the error gives the status code instead, for example "Server rejected token
        // (403)."
        using var response = await _http.PostAsJsonAsync(_options.ValidationEndpoint, payload, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            return TokenValidationResult.Fail(
                string.IsNullOrWhiteSpace(body) ? $"Server rejected token ({(int)response.StatusCode})." : body,
                token);
        }

        // A null body, or one with IsValid false, fails with the server's Error text, or with a
        // generic message when the server gave none.
        var result = await response.Content.ReadFromJsonAsync<ServerValidationResponse>(JsonOptions, ct);
        if (result is null || !result.IsValid)
            return TokenValidationResult.Fail(result?.Error ?? "Server validation failed.", token);

        // The candidate record prefers the server's id and falls back to the token's. A missing
        // name becomes "Customer N" with the token's id, a form that IsMissingOrPlaceholder treats
        // as a placeholder.
        var customer = new Customer
        {
            Id = result.CustomerId > 0 ? result.CustomerId : token.CustomerId,
            Name = result.Name ?? $"Customer {token.CustomerId}",
            Phone = result.Phone ?? string.Empty,
            PreferredTechnicianId = result.PreferredTechnicianId,
            SalonId = _options.SalonId,
            Verified = true,
            LastVisitAt = DateTime.UtcNow
        };

        // The id is matched first. The phone is only tried when the server returned one, so no
        // lookup by an empty phone is made.
        var existing = await _db.GetCustomerByIdAsync(customer.Id);
        if (existing is null && !string.IsNullOrWhiteSpace(customer.Phone))
            existing = await _db.GetCustomerByPhoneAsync(customer.Phone);

        if (existing is not null)
        {
            // The name is overwritten only when the server actually sent one, so the "Customer N"
            // fallback never replaces a stored name. The phone likewise changes only when it is
            // non-blank.
            if (!string.IsNullOrWhiteSpace(result.Name))
                existing.Name = customer.Name;
            if (!string.IsNullOrWhiteSpace(customer.Phone))
                existing.Phone = customer.Phone;
            // A null technician from the server keeps the stored preference instead of clearing
            // it. The salon, verified flag and visit time are reset on every match.
            existing.PreferredTechnicianId = customer.PreferredTechnicianId ?? existing.PreferredTechnicianId;
            existing.SalonId = _options.SalonId;
            existing.Verified = true;
            existing.LastVisitAt = DateTime.UtcNow;
            await _db.UpdateCustomerAsync(existing);
            customer = existing;
        }
        else
        {
            // No match means a new row. When the server sent no phone, the phone is seeded as qr
            // plus the token id, for example qr42 for customer 42. The created record then gets
            // the salon, the verified flag and the token id as ClientId, and is saved a second
            // time.
            customer = await _db.CreateCustomerAsync(
                customer.Name,
                string.IsNullOrWhiteSpace(customer.Phone) ? $"qr{token.CustomerId}" : customer.Phone,
                customer.PreferredTechnicianId);
            customer.SalonId = _options.SalonId;
            customer.Verified = true;
            customer.ClientId = token.CustomerId.ToString();
            await _db.UpdateCustomerAsync(customer);
        }

        return TokenValidationResult.Ok(customer, token, byServer: true);
    }

    // ── QR identity → customer ──────────────────────────────────

    /// <summary>
    /// Resolve the QR's (phone + name + clientId) to a local <see cref="Customer"/>
    /// by looking the phone up in the local store; creates a new customer when none exists.
    /// </summary>
    internal static async Task<TokenValidationResult> ResolveClientFromQrAsync(
        CheckInQrToken token, string phone, IDatabaseService db, string salonId)
    {
        // The QR name is trimmed once and used both for the placeholder test and as the name that
        // gets stored.
        var qrName = (token.Name ?? string.Empty).Trim();

        // The lookup uses the phone passed in, not token.Phone, so the caller decides how it is
        // normalised.
        var existing = await db.GetCustomerByPhoneAsync(phone);
        if (existing is not null)
        {
            // Returning client. Promote a real QR name onto the row only when our record
            // is a placeholder ("Customer 7", "Guest", "qr-…") and the QR carries something
            // actually meaningful — never override a deliberately set real name.
            if (IsMissingOrPlaceholder(existing.Name) && !IsMissingOrPlaceholder(qrName))
                existing.Name = qrName;

            // Stamp the ClientId only when the row doesn't already have one (don't reassign).
            if (string.IsNullOrWhiteSpace(existing.ClientId) && !string.IsNullOrWhiteSpace(token.ClientId))
                existing.ClientId = token.ClientId.Trim();

            // The row is moved to the given salon whenever its salon differs, ignoring case.
            // Verified is then set and the visit time stamped, and one update writes all the
            // changes.
            if (!string.Equals(existing.SalonId, salonId, StringComparison.OrdinalIgnoreCase))
                existing.SalonId = salonId;

            if (!existing.Verified) existing.Verified = true;
            existing.LastVisitAt = DateTime.UtcNow;

            await db.UpdateCustomerAsync(existing);
            return TokenValidationResult.Ok(existing, token, byServer: false);
        }

        // Brand-new client. Use the QR name (or a friendly "Guest" placeholder when absent),
        // never a machine-shaped "Customer N" or "qr{…}".
        var seedName = IsMissingOrPlaceholder(qrName) ? "Guest" : qrName;
        // token.ClientId is trimmed without a null check, so callers must supply a non-null
        // ClientId. A missing or placeholder QR name has already been replaced with Guest.
        var created = await db.CreateCustomerFromQrAsync(
            token.ClientId.Trim(), seedName, phone, salonId);

        return TokenValidationResult.Ok(created, token, byServer: false);
    }

    /// <summary>
    /// Returns True when <paramref name="name"/> carries no real identity, i.e. null,
    /// empty, one of the well-known placeholder strings, or a machine-shaped stand-in.
    /// </summary>
    internal static bool IsMissingOrPlaceholder(string? name)
    {
        // A null or whitespace-only name counts as missing. Other names are tested after trimming,
        // so " Guest " matches the set.
        if (string.IsNullOrWhiteSpace(name)) return true;
        var trimmed = name.Trim();
        if (PlaceholderNames.Contains(trimmed)) return true;
        // Common machine-shaped placeholders produced by older clients: "Customer 71", "qr7".
        if (trimmed.StartsWith("Customer ", StringComparison.OrdinalIgnoreCase)) return true;
        // Any name that starts with qr, ignoring case, counts when it is 12 characters or fewer:
        // qr7 and QR12345678 match, but qr-abcdef-1234 (14 characters) does not.
        if (trimmed.StartsWith("qr", StringComparison.OrdinalIgnoreCase) && trimmed.Length <= 12) return true;
        return false;
    }

    // ── Helpers ──────────────────────────────────────────────────

    internal static string NormalizePhone(string? phone)
        => new((phone ?? string.Empty).Where(char.IsDigit).ToArray());

    private static bool CryptographicEquals(string a, string b)
    {
        // Null or empty on either side never compares equal. Both sides are lowercased first, so
        // signatures that differ only in letter case match. A length difference returns early, and
        // equal-length byte arrays go to FixedTimeEquals, whose running time does not depend on
        // where they differ.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        var aBytes = Encoding.UTF8.GetBytes(a.ToLowerInvariant());
        var bBytes = Encoding.UTF8.GetBytes(b.ToLowerInvariant());
        if (aBytes.Length != bBytes.Length) return false;
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }

    /// <summary>
    /// The shape of the validation endpoint's JSON reply. Absent fields keep their defaults, so a
    /// missing customerId reads as 0 and the token's id is used instead.
    /// </summary>
    private sealed class ServerValidationResponse
    {
        public bool IsValid { get; set; }
        public string? Error { get; set; }
        public int CustomerId { get; set; }
        public string? ClientId { get; set; }
        public string? Name { get; set; }
        public string? Phone { get; set; }
        public int? PreferredTechnicianId { get; set; }
    }
}
