/*
 * Printed ticket record; PrintedAt defaults to the UTC time the object is created.
 */
namespace SalonCheckin.Models;

public class Ticket
{
    public int Id { get; set; }
    public string TicketNumber { get; set; } = string.Empty;
    public string BarcodeValue { get; set; } = string.Empty;
    public DateTime PrintedAt { get; set; } = DateTime.UtcNow;
    public List<UpsellService> SelectedUpsells { get; set; } = new();
}
