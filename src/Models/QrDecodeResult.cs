/*
 * Reports a QR decode outcome and always keeps the raw payload; Ok sets Success and the token,
 * while Fail leaves Success false and records an error.
 */
namespace SalonCheckin.Models;

public sealed class QrDecodeResult
{
    public bool Success { get; init; }
    public string RawPayload { get; init; } = string.Empty;
    public CheckInQrToken? Token { get; init; }
    public string? Error { get; init; }

    public static QrDecodeResult Ok(string raw, CheckInQrToken token) => new()
    {
        Success = true,
        RawPayload = raw,
        Token = token
    };

    public static QrDecodeResult Fail(string raw, string error) => new()
    {
        Success = false,
        RawPayload = raw,
        Error = error
    };
}
