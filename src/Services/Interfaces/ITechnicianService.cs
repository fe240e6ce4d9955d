/*
 * Technician lookups: available lists, lists for a service, spoken-name matching, preferred
 * resolution, and a recommendation for a service from a given list.
 */
using System.Threading.Tasks;
using SalonCheckin.Models;

namespace SalonCheckin.Services.Interfaces;

public interface ITechnicianService
{
    Task<IReadOnlyList<Technician>> GetAvailableTechniciansAsync(int? preferredTechnicianId = null);
    Task<IReadOnlyList<Technician>> GetForServiceAsync(ServiceItem service, int? preferredTechnicianId = null);
    Task<Technician?> FindBySpokenNameAsync(string spoken);
    /// <summary>
    /// The only synchronous member; it picks from a list already loaded instead of querying.
    /// </summary>
    Technician? GetPreferredOrFirstAvailable(IReadOnlyList<Technician> technicians, int? preferredId);
    Task<Technician?> ResolvePreferredAsync(int? preferredTechnicianId);
    Task<Technician?> RecommendForServiceAsync(ServiceItem service, IReadOnlyList<Technician> technicians);
}
