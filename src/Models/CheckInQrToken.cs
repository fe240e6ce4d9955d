/*
 * Carries the fields decoded from a check-in QR code, which comes in one of two shapes. The phone
 * shape has a phone, a name and a client ID. The legacy shape is keyed by a numeric customer ID.
 * The shape flags and the resolved timestamp feed PayloadToSign, which rebuilds the pipe-joined
 * string that the Signature must be checked against.
 */
using System.Text.Json.Serialization;

namespace SalonCheckin.Models;

public sealed class CheckInQrToken
{
    /// <summary>Phone QR name payload (client + salon signature).</summary>
    public string Phone { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string ClientId { get; set; } = string.Empty;

    public string SalonId { get; set; } = string.Empty;

    public string Signature { get; set; } = string.Empty;

    /// <summary>Unix seconds UTC — timestamp for name payloadToSign.</summary>
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long Timestamp { get; set; }

    /// <summary>Legacy signed payload customerId|salonId|ts.</summary>
    public int CustomerId { get; set; }

    public long TimestampUnix { get; set; }

    public bool IsPhoneNamePayload => !string.IsNullOrWhiteSpace(Phone);

    public bool IsLegacySigned => CustomerId > 0 && !string.IsNullOrWhiteSpace(Signature);

    /// <summary>
    /// TimestampUnix wins when it is positive; otherwise Timestamp is used, so a payload may carry
    /// either field.
    /// </summary>
    public long ResolvedTimestampUnix => TimestampUnix > 0 ? TimestampUnix : Timestamp;

    public DateTimeOffset TimestampUtc => DateTimeOffset.FromUnixTimeSeconds(ResolvedTimestampUnix);

    /// <summary>Canonical string signed by the phone.</summary>
    public string PayloadToSign
    {
        get
        {
            // Without a client ID or a positive timestamp, even a phone payload falls back to the
            // customerId|salonId|timestamp form; only the phone form trims its parts.
            if (IsPhoneNamePayload && !string.IsNullOrWhiteSpace(ClientId) && ResolvedTimestampUnix > 0)
                return $"{Phone.Trim()}|{Name.Trim()}|{ClientId.Trim()}|{ResolvedTimestampUnix}";

            return $"{CustomerId}|{SalonId}|{ResolvedTimestampUnix}";
        }
    }
}
