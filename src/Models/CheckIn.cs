/*
 * Links one customer, service and technician by ID, timestamped in UTC, with an optional ticket
 * ID.
 */
namespace SalonCheckin.Models;

public class CheckIn
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public int ServiceId { get; set; }
    public int TechnicianId { get; set; }
    public DateTime CheckInTime { get; set; } = DateTime.UtcNow;
    public int? TicketId { get; set; }
}
