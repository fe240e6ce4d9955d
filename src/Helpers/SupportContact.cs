namespace SalonCheckin.Helpers;

/// <summary>Human-help contact line (phone only on kiosk UI).</summary>
public static class SupportContact
{
    public const string Phone = "555 010 0199";
    /// <summary>
    /// The help line is built at compile time from Phone, so changing Phone also changes the line.
    /// </summary>
    public const string Line = $"Need help? Call {Phone}";
}
