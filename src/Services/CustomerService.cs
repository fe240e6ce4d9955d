/*
 * Finds and records customers by phone digits only, using the database service for storage.
 * GetOrCreateAsync keeps only the digits of the phone and looks up with at least seven of them. A
 * match gets its name merged through ClientNameGuard, its phone set to the bare digits and its
 * last visit stamped before it is saved. Without a match, a short phone gives an unsaved "Walk-in"
 * customer, and a longer one creates a stored customer named "Guest" unless the given name is
 * usable.
 */
using System.Linq;
using SalonCheckin.Helpers;
using SalonCheckin.Models;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services;

public sealed class CustomerService : ICustomerService
{
    private readonly IDatabaseService _db;

    public CustomerService(IDatabaseService db) => _db = db;

    public Task<Customer?> LookupByPhoneAsync(string phone) => _db.GetCustomerByPhoneAsync(phone);

    public Task<Customer?> LookupByNameAsync(string name)
    {
        // Phone-only recognition — name lookup disabled to avoid false matches
        return Task.FromResult<Customer?>(null);
    }

    public async Task<Customer?> GetOrCreateAsync(string name, string phone)
    {
        Customer? existing = null;
        // A null phone counts as empty; for example, "(555) 010-2030" becomes "5550102030", which
        // has ten digits and so is looked up.
        var digits = new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length >= 7)
        {
            existing = await _db.GetCustomerByPhoneAsync(digits);
        }

        if (existing is not null)
        {
            existing.Name = ClientNameGuard.Resolve(existing.Name, name);
            if (digits.Length >= 7 && existing.Phone != digits)
            {
                existing.Phone = digits;
            }

            existing.LastVisitAt = DateTime.UtcNow;
            await _db.UpdateCustomerAsync(existing);
            return existing;
        }

        // The customer returned here is never stored, and its Id 0 marks that.
        if (digits.Length < 7)
        {
            return new Customer
            {
                Id = 0,
                Name = ClientNameGuard.IsUsable(name) ? name.Trim() : "Walk-in",
                Phone = string.Empty,
                CreatedAt = DateTime.UtcNow
            };
        }

        return await _db.CreateCustomerAsync(
            ClientNameGuard.IsUsable(name) ? name.Trim() : "Guest",
            digits,
            null);
    }

    public async Task SetPreferredTechnicianAsync(int customerId, int technicianId)
    {
        // An unknown customer Id is ignored silently and nothing is saved.
        var c = await _db.GetCustomerByIdAsync(customerId);
        if (c is null)
        {
            return;
        }

        c.PreferredTechnicianId = technicianId;
        c.LastVisitAt = DateTime.UtcNow;
        await _db.UpdateCustomerAsync(c);
    }
}
