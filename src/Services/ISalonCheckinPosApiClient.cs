/*
 * Client contract for a salon back end. It covers reporting check-ins, requesting a technician
 * turn assignment, reading the cloud profile, and granting or revoking staff mobile access.
 */
namespace SalonCheckin.Services;

/// <summary>Legacy reporting hook — check-in events are stored locally when reporting is configured.</summary>
public interface ISalonCheckinPosApiClient
{
    Task PostCheckInEventAsync(
        string clientId,
        string phone,
        string displayName,
        string? ticketId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends the full service details with an optional preferred technician id. The result is
    /// nullable, so callers must handle getting no assignment.
    /// </summary>
    Task<TurnAssignResult?> AssignTechnicianAsync(
        string categoryId,
        string serviceId,
        string serviceName,
        decimal price,
        int durationMinutes,
        int? preferredTechnicianId,
        CancellationToken cancellationToken = default);

    Task<CloudSalonProfileDto?> GetProfileAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StaffMobileAccessRowDto>> ListStaffMobileAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The revoke flag chooses between granting and removing access for the given phone, and the
    /// bool result reports the outcome.
    /// </summary>
    Task<bool> SetStaffMobileAccessAsync(
        string phone,
        string name,
        bool revoke,
        CancellationToken cancellationToken = default);
}
