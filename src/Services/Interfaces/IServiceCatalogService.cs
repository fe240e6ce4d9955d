/*
 * Service catalogue lookups: all services, categories, services within a category id, and a
 * service or category matched from spoken text. The spoken-text matches may return null.
 */
using System.Threading.Tasks;
using SalonCheckin.Models;
using SalonCheckin.Models.Settings;

namespace SalonCheckin.Services.Interfaces;

public interface IServiceCatalogService
{
    Task<IReadOnlyList<ServiceItem>> GetServicesAsync();
    Task<IReadOnlyList<CategoryDefinition>> GetCategoriesAsync();
    Task<IReadOnlyList<ServiceItem>> GetServicesByCategoryAsync(string categoryId);
    Task<ServiceItem?> FindBySpokenNameAsync(string spoken);
    Task<CategoryDefinition?> FindCategoryBySpokenNameAsync(string spoken);
}
