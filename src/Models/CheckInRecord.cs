/*
 * Describes a kiosk check-in as serialized for the reception board and reports: ticket, customer,
 * service, add-ons, technician, wait estimate and a status string from CheckInStatuses. The Id
 * defaults to a new GUID written as 32 hex digits without hyphens, and Timestamp defaults to
 * SalonClock.Now. The display properties are marked JsonIgnore, so only the raw values are stored.
 */
using System.Text.Json.Serialization;
using SalonCheckin.Services;

namespace SalonCheckin.Models;

public class CheckInRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string TicketNumber { get; set; } = string.Empty;
    public string BarcodeValue { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; } = SalonClock.Now;

    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;

    public string SelectedService { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public decimal TotalPrice { get; set; }

    public List<string> SelectedUpsells { get; set; } = new();
    public decimal UpsellRevenue { get; set; }
    public int TotalDuration { get; set; }

    public string SelectedTechnician { get; set; } = string.Empty;
    public int EstimatedWaitMinutes { get; set; }

    /// <summary>CheckedIn, Completed, or Cancelled.</summary>
    public string Status { get; set; } = CheckInStatuses.CheckedIn;

    // UI bindings
    [JsonIgnore] public string UpsellsDisplay => SelectedUpsells.Count > 0 ? string.Join(", ", SelectedUpsells) : "—";
    /// <summary>
    /// Formats with the current culture's currency symbol and decimal rules.
    /// </summary>
    [JsonIgnore] public string PriceDisplay => TotalPrice.ToString("C");
    [JsonIgnore] public string TimeDisplay => SalonClock.Format(Timestamp, "t");
}

/// <summary>Reception-board / report status values.</summary>
public static class CheckInStatuses
{
    public const string CheckedIn = "CheckedIn";
    public const string Completed = "Completed";
    public const string Cancelled = "Cancelled";

    /// <summary>
    /// Holds the three status constants in one array.
    /// </summary>
    public static readonly string[] All = { CheckedIn, Completed, Cancelled };
}
