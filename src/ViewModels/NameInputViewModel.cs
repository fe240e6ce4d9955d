using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Models;
using SalonCheckin.PhoneDetection;
using SalonCheckin.State;

namespace SalonCheckin.ViewModels;

public partial class NameInputViewModel : PageViewModelBase
{
    [ObservableProperty]
    private string? _fullName;

    public NameInputViewModel()
    {
        Title = "Your name";
        Subtitle = "Type your name, then tap Continue";
    }

    public void SetName(string name) => FullName = name;

    public void Clear() => FullName = string.Empty;

    [RelayCommand]
    private async Task SubmitAsync()
    {
        if (App is null) return;
        var name = FullName?.Trim() ?? string.Empty;

        // On the phone route this page is the phone flow's name step, which takes the name itself;
        // a lookup there would rerun the phone search and ask for the name again.
        if (App.Session.Route == RouteChoice.ByPhone)
        {
            await PhoneDetectionOverride.Instance.HandleNameSubmitAsync(name);
            return;
        }

        // NameDetectionOverride takes over CustomerLookup on the name route.
        App.Session.NameInput = name;
        App.TransitionTo(AppState.CustomerLookup);
    }

    [RelayCommand]
    private void Back() => App?.GoBack();
}
