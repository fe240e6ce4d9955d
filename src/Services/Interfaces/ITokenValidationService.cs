/*
 * Validates a QR check-in token asynchronously with cancellation and returns a validation result.
 */
using System.Threading;
using System.Threading.Tasks;
using SalonCheckin.Models;

namespace SalonCheckin.Services.Interfaces;

public interface ITokenValidationService
{
    Task<TokenValidationResult> ValidateAsync(CheckInQrToken token, CancellationToken cancellationToken = default);
}
