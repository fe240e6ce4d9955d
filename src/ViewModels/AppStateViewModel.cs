using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using SalonCheckin.AppointmentVisitFlow;
using SalonCheckin.Models;
using SalonCheckin.State;

namespace SalonCheckin.ViewModels;

/// <summary>
/// The window's DataContext: screen state, the visit's session, and the guest and admin steps.
/// </summary>
public partial class AppStateViewModel : ObservableObject
{
    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isAdminMode;

    [ObservableProperty]
    private bool _isQrOverlayVisible;

    public AppState CurrentState { get; private set; } = AppState.Idle;

    public object? CurrentPage { get; private set; }

    public CheckInSession Session { get; } = new();

    public NameInputViewModel NamePage { get; } = null!;
    public PhoneInputViewModel PhonePage { get; } = null!;
    public BirthdayInputViewModel BirthdayPage { get; } = null!;
    public TicketPrintViewModel TicketPage { get; } = null!;
    public ConfirmationViewModel ConfirmationPage { get; } = null!;
    public SalonInfoViewModel SalonInfoPage { get; } = null!;
    public DailyCheckInsViewModel DailyCheckInsPage { get; } = null!;

    public Task InitializeAsync() => Task.CompletedTask;

    public void TransitionTo(AppState state, bool recordHistory = true, bool addToHistory = true, bool animate = true,
        bool skipVoice = false, bool suppressStatusMessage = false)
    {
    }

    public void GoBack() { }
    public void ResetToWelcomePage() { }

    public void ChoosePhoneRoute() { }
    public void ChooseNameRoute() { }
    public void ChooseQrRoute() { }

    public Task SubmitBirthdayAsync(int month, int day) => Task.CompletedTask;
    public Task SkipBirthdayAsync() => Task.CompletedTask;
    public void GoBackFromBirthday() { }

    public void SelectService(ServiceItem service) { }
    public void OnServiceCategoryOpened() { }
    public void AddUpsell(UpsellService upsell) { }
    public void SkipUpsells() { }
    public void SelectTechnician(Technician technician) { }
    public void SkipTechnician() { }
    public Task ConfirmCheckInAsync() => Task.CompletedTask;

    public void OpenAdminLogin() { }
    public void OpenSettingsDashboard() { }
    public void OpenStaffDailyCheckIns() { }
    public void ExitAdmin() { }
    public void OpenSetupGuide() { }
    public void ReturnFromSetupChild() { }

    public void ApplySalonBranding() { }
    public void ApplyVoiceSettings() { }

    public void RecordUserActivity() { }
    public void OnScannerTextInput(string text) { }
    public void OnScannerKeyDown(Key key) { }
    public void CheckInactivityTimeout() { }
}
