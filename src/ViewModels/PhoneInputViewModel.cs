using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Models;
using SalonCheckin.NameDetection;
using SalonCheckin.State;
using SalonCheckin.VoiceSanitizer;

namespace SalonCheckin.ViewModels;

public partial class PhoneInputViewModel : PageViewModelBase
{
    [ObservableProperty]
    private string? _phoneNumber;

    public PhoneInputViewModel()
    {
        Title = "Your phone number";
        Subtitle = "Type your 10-digit number, then tap Continue";
    }

    public void SetPhone(string phone) => PhoneNumber = phone;

    public void Clear() => PhoneNumber = string.Empty;

    [RelayCommand]
    private async Task SubmitAsync()
    {
        if (App is null) return;

        // On the name route this page is the name flow's optional phone step, which takes the
        // typed number itself; an empty box counts as skipping it. A lookup would restart that flow.
        if (App.Session.Route == RouteChoice.ByName)
        {
            await NameDetectionOverride.Instance.HandleOptionalPhoneSubmitAsync(
                string.IsNullOrWhiteSpace(PhoneNumber) ? "skip" : PhoneNumber);
            return;
        }

        // PhoneDetectionOverride takes over CustomerLookup on the phone route; the other flows
        // (ticket, appointment, input checks) also start from it.
        App.Session.PhoneInput = PhoneSanitizer.Sanitize(PhoneNumber);
        App.TransitionTo(AppState.CustomerLookup);
    }

    [RelayCommand]
    private void Back() => App?.GoBack();
}
