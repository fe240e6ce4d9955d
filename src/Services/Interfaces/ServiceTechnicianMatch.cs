using SalonCheckin.Models;

namespace SalonCheckin.Services.Interfaces;

/// <summary>
/// One answer to "who can do these services": the technicians, plus whether
/// any one of them actually covers the whole list.
/// </summary>
public sealed class ServiceTechnicianMatch
{
    public IReadOnlyList<Technician> Technicians { get; init; } = Array.Empty<Technician>();

    /// <summary>
    /// False when no single technician covers every requested service.
    /// </summary>
    public bool CoversEveryService { get; init; } = true;
}
