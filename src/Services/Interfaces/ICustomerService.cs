/*
 * Customer lookup by phone or by name, get-or-create from name and phone, and saving a preferred
 * technician by id.
 */
using System.Threading.Tasks;
using SalonCheckin.Models;

namespace SalonCheckin.Services.Interfaces;

public interface ICustomerService
{
    Task<Customer?> LookupByPhoneAsync(string phone);
    Task<Customer?> LookupByNameAsync(string name);
    Task<Customer> GetOrCreateAsync(string name, string phone);
    Task SetPreferredTechnicianAsync(int customerId, int technicianId);
}
