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
        var phone = TokenValidationService.NormalizePhone(token.Phone);
        if (phone.Length < 7)
            return TokenValidationResult.Fail("Invalid phone in QR token.", token);
        if (string.IsNullOrWhiteSpace(token.ClientId))
            return TokenValidationResult.Fail("Invalid client id in QR token.", token);
        if (TokenValidationService.RejectBadSignatureOrAge(token, options) is { } rejected)
            return rejected;

        cancellationToken.ThrowIfCancellationRequested();
        return await TokenValidationService.ResolveClientFromQrAsync(token, phone, db, options.SalonId);
    }
}
