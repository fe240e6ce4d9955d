/*
 * Data for one check-in event sent to the POS: the client, the ticket, technician, headline
 * service and price, plus the individual service lines. CheckInOutbox copies each of these fields
 * into its own disk format and back, so a field added here must also be added there to survive a
 * save and flush.
 */
namespace SalonCheckin.Services;

public sealed class CheckInEventPayload
{
    public string Phone { get; init; } = default!;
    public string? DisplayName { get; init; }
    public string? TicketId { get; init; }
    public string? TechnicianName { get; init; }
    public string? ServiceName { get; init; }
    public decimal Price { get; init; }
    public string ClientId { get; init; } = String.Empty;
    public IReadOnlyList<CheckInServiceLinePayload> TicketServices { get; init; } = Array.Empty<CheckInServiceLinePayload>();
}

public sealed class CheckInServiceLinePayload
{
    public string Name { get; init; } = String.Empty;
    public string Description { get; init; } = String.Empty;
    public decimal Price { get; init; }
    public bool IsUpsell { get; init; }
    public int DurationMinutes { get; init; }
}
