using SalonCheckin.Models;

namespace SalonCheckin.Services;

/// <summary>Permanent local rotation — cloud optional, offline always works.</summary>
public interface ILocalTurnEngine
{
    /// <summary>
    /// Returns null when no technician can be recommended.
    /// </summary>
    Task<Technician?> RecommendAsync(ServiceItem service, IReadOnlyList<Technician> technicians);
}
