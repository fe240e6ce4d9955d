using SalonCheckin.Configuration;
using SalonCheckin.Models;
using SalonCheckin.Services;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.QrScanner;

/// <summary>
/// Checks a phone/name QR token (phone|name|clientId|ts signed by the client app) on the kiosk, then
/// finds the customer by phone or creates one.
/// </summary>
public static class SimplePhoneNameQrValidator
{
    public static async Task<TokenValidationResult> ValidateAsync(
        CheckInQrToken token,
        IDatabaseService db,
        QrCheckInOptions options,
        CancellationToken cancellationToken = default)
    {
        var phone = new string((token.Phone ?? string.Empty).Where(char.IsDigit).ToArray());
        if (phone.Length < 7)
            return TokenValidationResult.Fail("Invalid phone in QR token.", token);
        if (string.IsNullOrWhiteSpace(token.ClientId))
            return TokenValidationResult.Fail("Invalid client id in QR token.", token);

        var expected = QRScanService.ComputeHmac(token.PayloadToSign, options.SigningSecret);
        if (!TokenValidationService.CryptographicEquals(expected, token.Signature))
            return TokenValidationResult.Fail("Invalid QR signature.", token);

        var ts = token.ResolvedTimestampUnix;
        if (ts <= 0)
            return TokenValidationResult.Fail("QR token missing timestamp.", token);
        var age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(ts);
        if (age < TimeSpan.FromMinutes(-2))
            return TokenValidationResult.Fail("Token timestamp is in the future.", token);
        if (age > TimeSpan.FromMinutes(options.TokenMaxAgeMinutes))
            return TokenValidationResult.Fail("QR code expired. Please refresh it in the mobile app.", token);

        cancellationToken.ThrowIfCancellationRequested();
        return await TokenValidationService.ResolveClientFromQrAsync(token, phone, db, options.SalonId);
    }
}
