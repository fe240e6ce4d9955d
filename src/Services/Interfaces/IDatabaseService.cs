/*
 * Data store contract for customers, services, technicians, tickets and check-ins, with one setup
 * call and find, create and update calls for each kind.
 */
using System.Threading.Tasks;
using SalonCheckin.Models;

namespace SalonCheckin.Services.Interfaces;

public interface IDatabaseService
{
    Task InitializeAsync();

    Task<Customer?> GetCustomerByIdAsync(int id);
    Task<Customer?> GetCustomerByPhoneAsync(string phone);
    Task<Customer?> GetCustomerByNameAsync(string name);
    Task<Customer> CreateCustomerAsync(string name, string phone, int? preferredTechnicianId = null);
    /// <summary>
    /// Creates a customer from scanned QR data, storing the client id and salon id along with the
    /// name and phone.
    /// </summary>
    Task<Customer> CreateCustomerFromQrAsync(string clientId, string name, string phone, string salonId);
    Task UpdateCustomerAsync(Customer customer);
    Task<Customer> EnsureCustomerAsync(Customer customer);

    Task<IReadOnlyList<ServiceItem>> GetActiveServicesAsync();
    Task<ServiceItem?> GetServiceByIdAsync(int id);
    Task<ServiceItem?> FindServiceByNameAsync(string name);
    Task<ServiceItem> EnsureServiceAsync(ServiceItem service);

    Task<IReadOnlyList<Technician>> GetActiveTechniciansAsync();
    Task<Technician?> GetTechnicianByIdAsync(int id);
    Task<Technician?> FindTechnicianByNameAsync(string name);
    Task<Technician> EnsureTechnicianAsync(Technician technician);
    /// <summary>
    /// Sets a technician's availability and wait minutes by id, without loading the whole
    /// technician.
    /// </summary>
    Task UpdateTechnicianAvailabilityAsync(int technicianId, bool isAvailable, int waitMinutes);

    /// <summary>
    /// The caller passes in both the ticket number and the barcode value.
    /// </summary>
    Task<Ticket> CreateTicketAsync(string ticketNumber, string barcodeValue);
    Task<int> GetMaxTicketSequenceForDayAsync(string dayKey);
    /// <summary>
    /// Links customer, service, technician and ticket by their ids into one check-in.
    /// </summary>
    Task<CheckIn> CreateCheckInAsync(int customerId, int serviceId, int technicianId, int ticketId);
}
