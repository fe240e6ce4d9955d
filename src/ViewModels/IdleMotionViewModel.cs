using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.ViewModels;

public partial class IdleMotionViewModel : PageViewModelBase
{
    private readonly ISettingsService _settings;

    [ObservableProperty]
    private string _brand = string.Empty;

    public IdleMotionViewModel(ISettingsService settings)
    {
        _settings = settings;
        Title = "Welcome";
        Subtitle = "Tap anywhere to check in";
    }

    /// <summary>The salon name is read again each time, so a rename in admin shows here.</summary>
    public override void OnPageActivated() => Brand = _settings.Current.SalonName;

    [RelayCommand]
    private void Wake() => App?.WakeUp();
}
