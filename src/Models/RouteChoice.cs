namespace SalonCheckin.Models;

/// <summary>
/// None is the default and means no check-in route has been chosen yet.
/// </summary>
public enum RouteChoice
{
    None,
    ByPhone,
    ByName,
    Voice,
    /// <summary>Scan a guest QR on the camera instead of typing or tapping the form.</summary>
    ByQr
}
