namespace SalonCheckin.QrScanner;

/// <summary>
/// Placeholders for scanner-tool samples — replaced by each shopper's salon + phone in Settings.
/// </summary>
public static class SimplePhoneNameQrDefaults
{
    /// <summary>
    /// These are sample values only and must not be treated as a real guest.
    /// </summary>
    public const string DemoPhone = "5551234567";
    public const string DemoName = "Jane Doe";
}
