/*
 * Holds the text and images for the ticket page shown once check-in finishes. ShowTicket copies a
 * CheckInSession and a rendered barcode into these observable properties and locks the page. Clear
 * puts every property back to its starting value and unlocks the page, ready for the next guest.
 */
using System.Linq;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using SalonCheckin.Models;

namespace SalonCheckin.ViewModels;

public partial class TicketPrintViewModel : PageViewModelBase
{
    [ObservableProperty] private string _ticketNumber = string.Empty;
    [ObservableProperty] private string _barcodeValue = string.Empty;
    [ObservableProperty] private string _customerName = string.Empty;
    [ObservableProperty] private string _serviceName = string.Empty;
    [ObservableProperty] private string _serviceMeta = string.Empty;
    [ObservableProperty] private string _upsellSummary = string.Empty;
    [ObservableProperty] private string _technicianName = string.Empty;
    [ObservableProperty] private string _waitMessage = string.Empty;
    [ObservableProperty] private string _totalPrice = string.Empty;
    [ObservableProperty] private BitmapSource? _barcodeImage;
    [ObservableProperty] private string _statusText = "Preparing ticket…";
    /// <summary>
    /// ShowTicket never writes these two properties; only Clear resets them, to false and empty.
    /// </summary>
    [ObservableProperty] private bool _hasAppointment;
    [ObservableProperty] private string _appointmentDetail = string.Empty;
    [ObservableProperty] private bool _hasUpsells;
    /// <summary>
    /// Set to false while a ticket is shown and back to true by Clear.
    /// </summary>
    [ObservableProperty] private bool _isPageEnabled = true;

    public TicketPrintViewModel()
    {
        Title = "Your ticket";
        Subtitle = "Please take your ticket from the printer";
    }

    /// <summary>
    /// Missing parts of the session fall back to defaults rather than throwing: empty strings, a
    /// price and duration of 0, and "None" for the technician.
    /// </summary>
    public void ShowTicket(CheckInSession session, BitmapSource barcode)
    {
        IsPageEnabled = false;
        TicketNumber = session.Ticket?.TicketNumber ?? string.Empty;
        BarcodeValue = session.Ticket?.BarcodeValue ?? string.Empty;
        // Falls back to the name the guest typed when no customer record is attached.
        CustomerName = session.Customer?.Name ?? session.NameInput;
        ServiceName = session.SelectedService?.Name ?? string.Empty;
        decimal servicePrice = session.SelectedService?.Price ?? 0;
        var upsells = session.SelectedUpsells;
        // The ticket total: service price plus all add-ons, e.g. 40.00 +
        // 15.00 = 55.00. TotalPrice displays it.
        decimal ticketTotal = servicePrice + session.UpsellTotal;
        // Base duration plus add-on minutes, e.g. 30 + 15 = 45. ServiceMeta then shows the base
        // price only, not the ticket total.
        int duration = (session.SelectedService?.DurationMinutes ?? 0) + session.UpsellExtraMinutes;
        ServiceMeta = $"{servicePrice:C} · {duration} min";
        HasUpsells = upsells.Count > 0;
        UpsellSummary = HasUpsells
            ? string.Join(" · ", upsells.Select(u => $"{u.Name} ({u.Price:C})"))
            : string.Empty;
        TechnicianName = session.SelectedTechnician?.Name ?? "None";
        // With no technician chosen, no wait estimate is shown.
        WaitMessage = session.SelectedTechnician is null
            ? "Technician assigned at the salon"
            : $"Estimated wait: ~{session.EstimatedWaitMinutes} minutes";
        TotalPrice = ticketTotal.ToString("C");
        BarcodeImage = barcode;
        StatusText = "Printing your ticket… Thank you for visiting!";
    }

    public void Clear()
    {
        IsPageEnabled = true;
        TicketNumber = string.Empty;
        BarcodeValue = string.Empty;
        CustomerName = string.Empty;
        ServiceName = string.Empty;
        ServiceMeta = string.Empty;
        UpsellSummary = string.Empty;
        TechnicianName = string.Empty;
        WaitMessage = string.Empty;
        TotalPrice = string.Empty;
        BarcodeImage = null;
        HasUpsells = false;
        HasAppointment = false;
        AppointmentDetail = string.Empty;
        StatusText = "Preparing ticket…";
    }
}
