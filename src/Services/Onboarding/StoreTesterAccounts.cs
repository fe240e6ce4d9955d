namespace SalonCheckin.Services.Onboarding;

/// <summary>
/// Store-certification tester accounts. None is configured: no salon id, credentials or code is a
/// tester account, so nothing here bypasses sign-in, SMS verification or the subscription.
/// </summary>
public static class StoreTesterAccounts
{
    public static bool IsTesterStore(string? storeId) => false;

    public static bool Matches(string? storeId, string? username, string? phone, string? passcode) => false;

    /// <summary>False: the SMS code request always goes to the cloud.</summary>
    public static bool TryHandleOtpRequest(
        string? storeId,
        string? username,
        string? phone,
        string? passcode,
        out bool ok,
        out string message)
    {
        ok = false;
        message = string.Empty;
        return false;
    }
}
