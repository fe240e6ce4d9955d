/*
 * Reports a token check. Ok carries the customer, the token and whether a server confirmed it.
 * Fail carries an error message and, optionally, the token it rejected.
 */
namespace SalonCheckin.Models;

public sealed class TokenValidationResult
{
    public bool IsValid { get; init; }
    public string? Error { get; init; }
    public Customer? Customer { get; init; }
    public CheckInQrToken? Token { get; init; }
    public bool ValidatedByServer { get; init; }

    public static TokenValidationResult Ok(Customer customer, CheckInQrToken token, bool byServer) => new()
    {
        IsValid = true,
        Customer = customer,
        Token = token,
        ValidatedByServer = byServer
    };

    public static TokenValidationResult Fail(string error, CheckInQrToken? token = null) => new()
    {
        IsValid = false,
        Error = error,
        Token = token
    };
}
