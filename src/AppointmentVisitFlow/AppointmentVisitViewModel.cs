/*
 * Backs the appointment screen in two modes. ShowFound fills it from a matched booking, and
 * ShowAsk clears the booking fields and asks whether the guest has one. Each mode sets every bound
 * field, so switching from one to the other leaves no values from the earlier mode. Both buttons
 * pass the answer to the shared appointment override instead of acting on it here.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.ViewModels;

namespace SalonCheckin.AppointmentVisitFlow;

public partial class AppointmentVisitViewModel : PageViewModelBase
{
    [ObservableProperty]
    private string guestName = string.Empty;

    [ObservableProperty]
    private string timeText = string.Empty;

    [ObservableProperty]
    private string serviceText = string.Empty;

    [ObservableProperty]
    private string technicianText = string.Empty;

    [ObservableProperty]
    private string policyHint = string.Empty;

    [ObservableProperty]
    private bool hasPolicyHint;

    [ObservableProperty]
    private bool hasMatch;

    [ObservableProperty]
    private string prompt = string.Empty;

    [ObservableProperty]
    private string acceptLabel = "Yes";

    [ObservableProperty]
    private string declineLabel = "No";

    public AppointmentVisitViewModel()
    {
        Title = "Appointment";
        Subtitle = "One step before you confirm";
    }

    /// <summary>
    /// Copies the match's time, service, technician and policy hint into the bound fields. It also
    /// swaps the title, subtitle and button labels to confirm-this-booking wording.
    /// </summary>
    public void ShowFound(string guestName, AppointmentVisitMatch match)
    {
        HasMatch = true;
        GuestName = guestName;
        TimeText = match.TimeLabel;
        ServiceText = match.ServiceName;
        TechnicianText = match.TechnicianName;
        PolicyHint = match.PolicyHint;
        // Uses the same blank test as the prompt below, so the hint is shown exactly when the
        // prompt leads with it.
        HasPolicyHint = !string.IsNullOrWhiteSpace(match.PolicyHint);
        Title = "Your appointment";
        Subtitle = "Please check this is your booking";
        AcceptLabel = "Yes, that's me";
        DeclineLabel = "That's not me";
        // With a policy hint, the spoken prompt starts with that hint and offers no as the way to
        // pick a service. Without one, it names the time taken from TimeText.
        Prompt = string.IsNullOrWhiteSpace(match.PolicyHint)
            ? $"We found your {TimeText} appointment. Say yes if this is you, or no if it isn't."
            : $"{match.PolicyHint} Say yes if this is you, or no to pick a service.";
    }

    /// <summary>
    /// Clears every booking field and sets HasMatch false, so the page shows a plain yes or no
    /// question with no leftover booking.
    /// </summary>
    public void ShowAsk(string guestName)
    {
        HasMatch = false;
        GuestName = guestName;
        TimeText = string.Empty;
        ServiceText = string.Empty;
        TechnicianText = string.Empty;
        PolicyHint = string.Empty;
        HasPolicyHint = false;
        Title = "Appointment";
        Subtitle = "Do you have an appointment today?";
        AcceptLabel = "Yes, I have one";
        DeclineLabel = "No, I don't";
        Prompt = "Do you have an appointment today? You can say yes, no, I have an appointment, or I don't have an appointment.";
    }

    /// <summary>
    /// The toolkit generates AcceptCommand and DeclineCommand from these methods. Both only forward
    /// to the override singleton.
    /// </summary>
    [RelayCommand]
    private void Accept() => AppointmentVisitOverride.Instance.AcceptFromScreen();

    [RelayCommand]
    private void Decline() => AppointmentVisitOverride.Instance.DeclineFromScreen();
}
