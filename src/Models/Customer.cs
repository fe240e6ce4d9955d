/*
 * Stores a customer profile: name, phone, optional client and salon IDs, a verified flag,
 * preferred technician and last visit; CreatedAt defaults to UTC now.
 */
namespace SalonCheckin.Models;

public class Customer
{
    public int Id { get; set; }
    public string? ClientId { get; set; }
    public string? SalonId { get; set; }
    public bool Verified { get; set; }
    public int? PreferredTechnicianId { get; set; }
    public DateTime? LastVisitAt { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
