/*
 * Turns a CheckInSession into the display strings, flags and upsell list for the final review page
 * before check-in is confirmed. RefreshFromSession copies the session's current values into
 * observable properties and should run again whenever the session may have changed. The commands
 * read no session state themselves and hand confirmation and navigation back to App.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Models;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace SalonCheckin.ViewModels;

public partial class ConfirmationViewModel : PageViewModelBase
{
    public ConfirmationViewModel()
    {
        Title = "Confirm your visit";
        Subtitle = "Review, change anything, then confirm";
    }

    [ObservableProperty] private string _customerName = string.Empty;
    [ObservableProperty] private string _customerPhone = string.Empty;
    [ObservableProperty] private string _serviceName = string.Empty;
    [ObservableProperty] private string _servicePrice = string.Empty;
    [ObservableProperty] private string _serviceDuration = string.Empty;
    [ObservableProperty] private string _upsellSummary = "No upgrades";
    [ObservableProperty] private string _technicianName = string.Empty;
    [ObservableProperty] private string _estimatedWait = string.Empty;
    [ObservableProperty] private string _ticketPreview = "Will be assigned on confirm";
    [ObservableProperty] private string _totalPrice = string.Empty;
    [ObservableProperty] private bool _hasUpsells;
    [ObservableProperty] private bool _canChangeUpsells;

    public ObservableCollection<UpsellService> Upsells { get; } = new();

    public void RefreshFromSession(CheckInSession session)
    {
        // A matched customer record takes precedence over what was typed. The typed name and phone
        // are used only when no customer was found.
        CustomerName = session.Customer?.Name ?? session.NameInput;
        CustomerPhone = FormatPhone(session.Customer?.Phone ?? session.PhoneInput);
        ServiceName = session.SelectedService?.Name ?? "—";

        // A missing service counts as a zero price. The total then reflects upsells alone.
        var basePrice = session.SelectedService?.Price ?? 0m;
        var upsellTotal = session.UpsellTotal;
        ServicePrice = basePrice.ToString("C");
        TotalPrice = (basePrice + upsellTotal).ToString("C");

        var baseMins = session.SelectedService?.DurationMinutes ?? 0;
        var totalMins = baseMins + session.UpsellExtraMinutes;
        // Base 45 with 15 extra minutes shows "45 + 15 min". Base 45 with no extras shows "45
        // min". A zero total shows a dash.
        ServiceDuration = totalMins > 0 ? (session.UpsellExtraMinutes > 0 ? $"{baseMins} + {session.UpsellExtraMinutes} min" : $"{totalMins} min") : "—";

        // The list is cleared first so that repeated refreshes do not duplicate entries.
        Upsells.Clear();
        foreach (var upsell in session.SelectedUpsells)
        {
            Upsells.Add(upsell);
        }

        HasUpsells = Upsells.Count > 0;
        // Changing upgrades is offered only when the chosen service has recommended upsells.
        CanChangeUpsells = session.SelectedService != null &&
                           UpsellService.GetRecommendedFor(session.SelectedService).Count > 0;
        UpsellSummary = HasUpsells
            ? string.Join(" · ", Upsells.Select(u => $"{u.Name} ({u.Price:C})"))
            : "No upgrades added";

        TechnicianName = string.IsNullOrWhiteSpace(session.SelectedTechnician?.Name)
            ? "None"
            : session.SelectedTechnician.Name;
        // With no technician chosen, no wait estimate is shown.
        EstimatedWait = session.SelectedTechnician == null
            ? "Assigned at the salon"
            : $"~{session.EstimatedWaitMinutes} min wait";
        TicketPreview = session.Ticket?.TicketNumber ?? "Assigned at print";
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // Without an App reference, confirming does nothing.
        if (App == null) return;
        await App.ConfirmCheckInAsync();
    }

    [RelayCommand]
    private void Back()
    {
        App?.GoBack();
    }

    [RelayCommand]
    private void ChangeService()
    {
        App?.TransitionTo(State.AppState.ServiceSelection, recordHistory: false);
    }

    [RelayCommand]
    private void ChangeUpsells()
    {
        // The command checks the flag again, so it does nothing if invoked while upgrades are
        // unavailable.
        if (!CanChangeUpsells)
        {
            return;
        }

        App?.TransitionTo(State.AppState.UpsellSelection, recordHistory: false);
    }

    [RelayCommand]
    private void ChangeTechnician()
    {
        App?.TransitionTo(State.AppState.TechnicianSelection, recordHistory: false);
    }

    private static string FormatPhone(string phone)
    {
        // Non-digits are stripped, so "555.123.4567" becomes "(555) 123-4567". Any other digit
        // count returns the input unchanged, and null becomes empty.
        var digits = new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length == 10)
        {
            return $"({digits[..3]}) {digits[3..6]}-{digits[6..]}";
        }

        return phone ?? string.Empty;
    }
}
