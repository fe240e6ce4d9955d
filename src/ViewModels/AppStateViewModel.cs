using System.Text;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.AppointmentVisitFlow;
using SalonCheckin.BirthdayFlow;
using SalonCheckin.Models;
using SalonCheckin.NameDetection;
using SalonCheckin.PhoneDetection;
using SalonCheckin.ServiceFlow;
using SalonCheckin.Services;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.Services.Onboarding;
using SalonCheckin.Services.Subscription;
using SalonCheckin.SpeechEngine;
using SalonCheckin.State;
using SalonCheckin.TicketFlow;

namespace SalonCheckin.ViewModels;

/// <summary>
/// The window's DataContext: screen state, the visit's session, and the guest and admin steps.
/// Every state change goes through <see cref="TransitionTo"/>, which raises CurrentState for each
/// call (also for the same state) so the feature modules can react.
/// </summary>
public partial class AppStateViewModel : ObservableObject
{
    private readonly ISettingsService _settings;
    private readonly INavigationService _navigation;
    private readonly IInactivityService _inactivity;
    private readonly IMotionService _motion;
    private readonly IQRScanService _qr;
    private readonly ITokenValidationService _tokens;
    private readonly ITicketService _tickets;
    private readonly ICheckInStorageService _storage;
    private readonly IServiceCatalogService _catalog;
    private readonly ITechnicianService _technicianService;
    private readonly IAppToastService _toast;
    private readonly IPcPowerService _power;
    private readonly FirstRunOnboardingStore _firstRun;
    private readonly SpeechViewModel _speech;
    private readonly MotionViewModel _motionWiring;

    private readonly IdleMotionViewModel _idle;
    private readonly WelcomeViewModel _welcome;
    private readonly ServiceSelectionViewModel _services;
    private readonly UpsellSelectionViewModel _upsells;
    private readonly TechnicianSelectionViewModel _technicians;
    private readonly AdminLoginViewModel _adminLogin;
    private readonly SettingsDashboardViewModel _dashboard;
    private readonly CloudRegisterViewModel _cloudRegister;
    private readonly SetupGuideViewModel _setupGuide;
    private readonly CategoryManagementViewModel _categoryManagement;
    private readonly ServiceManagementViewModel _serviceManagement;
    private readonly UpsellManagementViewModel _upsellManagement;
    private readonly TechnicianManagementViewModel _technicianManagement;
    private readonly VoiceSettingsViewModel _voiceSettings;
    private readonly QrSettingsViewModel _qrSettings;
    private readonly DiagnosticsViewModel _diagnostics;
    private readonly SystemSettingsViewModel _systemSettings;

    private readonly StringBuilder _scanBuffer = new();
    private int _transitionCount;
    private bool _setupChildFromGuide;
    private bool _confirming;
    private bool _qrBusy;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isAdminMode;

    [ObservableProperty]
    private bool _isQrOverlayVisible;

    [ObservableProperty]
    private bool _isPowerWarningVisible;

    [ObservableProperty]
    private string _powerWarningText = string.Empty;

    public AppStateViewModel(
        ISettingsService settings,
        INavigationService navigation,
        IInactivityService inactivity,
        IMotionService motion,
        IQRScanService qr,
        ITokenValidationService tokens,
        ITicketService tickets,
        ICheckInStorageService storage,
        IServiceCatalogService catalog,
        ITechnicianService technicianService,
        IAppToastService toast,
        IPcPowerService power,
        FirstRunOnboardingStore firstRun,
        SpeechViewModel speech,
        MotionViewModel motionWiring,
        IdleMotionViewModel idle,
        WelcomeViewModel welcome,
        PhoneInputViewModel phonePage,
        NameInputViewModel namePage,
        BirthdayInputViewModel birthdayPage,
        ServiceSelectionViewModel services,
        UpsellSelectionViewModel upsells,
        TechnicianSelectionViewModel technicians,
        ConfirmationViewModel confirmationPage,
        TicketPrintViewModel ticketPage,
        AdminLoginViewModel adminLogin,
        SettingsDashboardViewModel dashboard,
        SalonInfoViewModel salonInfoPage,
        CloudRegisterViewModel cloudRegister,
        SetupGuideViewModel setupGuide,
        DailyCheckInsViewModel dailyCheckInsPage,
        CategoryManagementViewModel categoryManagement,
        ServiceManagementViewModel serviceManagement,
        UpsellManagementViewModel upsellManagement,
        TechnicianManagementViewModel technicianManagement,
        VoiceSettingsViewModel voiceSettings,
        QrSettingsViewModel qrSettings,
        DiagnosticsViewModel diagnostics,
        SystemSettingsViewModel systemSettings)
    {
        _settings = settings;
        _navigation = navigation;
        _inactivity = inactivity;
        _motion = motion;
        _qr = qr;
        _tokens = tokens;
        _tickets = tickets;
        _storage = storage;
        _catalog = catalog;
        _technicianService = technicianService;
        _toast = toast;
        _power = power;
        _firstRun = firstRun;
        _speech = speech;
        _motionWiring = motionWiring;
        _idle = idle;
        _welcome = welcome;
        PhonePage = phonePage;
        NamePage = namePage;
        BirthdayPage = birthdayPage;
        _services = services;
        _upsells = upsells;
        _technicians = technicians;
        ConfirmationPage = confirmationPage;
        TicketPage = ticketPage;
        _adminLogin = adminLogin;
        _dashboard = dashboard;
        SalonInfoPage = salonInfoPage;
        _cloudRegister = cloudRegister;
        _setupGuide = setupGuide;
        DailyCheckInsPage = dailyCheckInsPage;
        _categoryManagement = categoryManagement;
        _serviceManagement = serviceManagement;
        _upsellManagement = upsellManagement;
        _technicianManagement = technicianManagement;
        _voiceSettings = voiceSettings;
        _qrSettings = qrSettings;
        _diagnostics = diagnostics;
        _systemSettings = systemSettings;

        // Pages can't take this view-model in their constructors (it builds them), so it attaches
        // itself to each one.
        PageViewModelBase[] pages =
        [
            _idle, _welcome, PhonePage, NamePage, BirthdayPage, _services, _upsells, _technicians,
            ConfirmationPage, TicketPage, _adminLogin, _dashboard, SalonInfoPage, _cloudRegister, _setupGuide,
            DailyCheckInsPage, _categoryManagement, _serviceManagement, _upsellManagement, _technicianManagement,
            _voiceSettings, _qrSettings, _diagnostics, _systemSettings
        ];
        foreach (var page in pages)
            page.Attach(this);
    }

    public AppState CurrentState { get; private set; } = AppState.Idle;

    /// <summary>The page view-model the window shows; transient states keep the previous page.</summary>
    public PageViewModelBase? CurrentPage { get; private set; }

    /// <summary>The visit in progress; reset when the kiosk returns to the start.</summary>
    public CheckInSession Session { get; } = new();

    public NameInputViewModel NamePage { get; }
    public PhoneInputViewModel PhonePage { get; }
    public BirthdayInputViewModel BirthdayPage { get; }
    public TicketPrintViewModel TicketPage { get; }
    public ConfirmationViewModel ConfirmationPage { get; }
    public SalonInfoViewModel SalonInfoPage { get; }
    public DailyCheckInsViewModel DailyCheckInsPage { get; }

    public Task InitializeAsync()
    {
        ApplySalonBranding();
        ApplyVoiceSettings();

        _speech.IntentRecognized += (_, intent) => OnUi(() => HandleIntent(intent));
        _speech.BargeInDetected += (_, _) => _speech.Interrupt();
        _speech.SpeechError += (_, _) => OnUi(() =>
        {
            if (!IsAdminMode && CurrentState != AppState.Idle)
                StatusMessage = _speech.LastError;
        });
        _toast.ToastRequested += message => OnUi(() => StatusMessage = message);
        _power.WarningChanged += (_, _) => OnUi(() =>
        {
            IsPowerWarningVisible = _power.IsWarningVisible;
            PowerWarningText = $"{_power.WarningTitle} {_power.WarningBody}".Trim();
        });
        _power.Start();
        _motionWiring.Start(this);

        // A first run opens the cloud registration as a staff session (no PIN yet); otherwise the
        // kiosk waits on the idle screen for motion or a tap.
        if (_firstRun.IsFirstRunSession)
        {
            IsAdminMode = true;
            TransitionTo(AppState.CloudRegister, false);
        }
        else
        {
            TransitionTo(AppState.Idle, false);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Moves to <paramref name="state"/>: picks and activates its page, raises CurrentState (also
    /// for the same state), and speaks the state's prompt unless the session or caller skips voice.
    /// <paramref name="recordHistory"/> and <paramref name="addToHistory"/> both mean "GoBack may
    /// return to the page being left". <paramref name="animate"/> has no effect on this window.
    /// </summary>
    public void TransitionTo(AppState state, bool recordHistory = true, bool addToHistory = true, bool animate = true,
        bool skipVoice = false, bool suppressStatusMessage = false)
    {
        if (Redirected(() => TransitionTo(state, recordHistory, addToHistory, animate, skipVoice, suppressStatusMessage)))
            return;

        var record = recordHistory && addToHistory && state != CurrentState && HasPage(CurrentState);
        _navigation.NavigateTo(state, record);
        Enter(state, skipVoice, suppressStatusMessage);
    }

    /// <summary>Back to the page before; transient states are never in the history.</summary>
    [RelayCommand]
    public void GoBack()
    {
        if (Redirected(GoBack))
            return;
        if (!_navigation.CanGoBack)
            return;
        _navigation.GoBack();
        Enter(_navigation.CurrentState, skipVoice: false, suppressStatusMessage: false);
    }

    /// <summary>
    /// Ends the visit: every module resets on <see cref="AppState.Reset"/>, then the session and
    /// the pages are cleared and the kiosk waits on the idle screen.
    /// </summary>
    public void ResetToWelcomePage()
    {
        if (Redirected(ResetToWelcomePage))
            return;

        _scanBuffer.Clear();
        TransitionTo(AppState.Reset, false);
        Session.Reset();
        NamePage.Clear();
        PhonePage.Clear();
        BirthdayPage.Reset();
        TicketPage.Clear();
        _navigation.ClearHistory();
        _speech.ResetStateMachine();
        _motion.RearmAfterSession();
        StatusMessage = string.Empty;
        TransitionTo(AppState.Idle, false);
    }

    // ─── Routes ─────────────────────────────────────────────────────

    public void ChoosePhoneRoute()
    {
        Session.Route = RouteChoice.ByPhone;
        TransitionTo(AppState.InputPhone);
    }

    public void ChooseNameRoute()
    {
        Session.Route = RouteChoice.ByName;
        TransitionTo(AppState.InputName);
    }

    /// <summary>Shows the scan overlay; the scan itself arrives through the scanner input.</summary>
    public void ChooseQrRoute()
    {
        if (Redirected(ChooseQrRoute))
            return;
        Session.Route = RouteChoice.ByQr;
        _scanBuffer.Clear();
        TransitionTo(AppState.Listening);
        IsQrOverlayVisible = true;
        StatusMessage = "Hold your QR code up to the scanner.";
    }

    // ─── Check-in steps ─────────────────────────────────────────────

    public async Task SubmitBirthdayAsync(int month, int day)
    {
        RecordUserActivity();
        // The phone and name pipelines own the birthday step while they run it.
        if (PhoneDetectionOverride.IsHandling && !PhoneDetectionOverride.PipelineComplete)
        {
            await PhoneDetectionOverride.Instance.HandleBirthdaySubmitAsync(month, day);
            return;
        }

        if (NameDetectionOverride.IsHandling && !NameDetectionOverride.PipelineComplete)
        {
            await NameDetectionOverride.Instance.HandleBirthdaySubmitAsync(month, day);
            return;
        }

        if (Session.Customer is { Id: > 0 } customer)
            BirthdayCollector.Instance.Save(customer.Id, customer.Phone, month, day);
        BirthdayPage.SetMonthDay(month, day);
        TransitionTo(AppState.ServiceSelection);
    }

    public async Task SkipBirthdayAsync()
    {
        RecordUserActivity();
        if (PhoneDetectionOverride.IsHandling && !PhoneDetectionOverride.PipelineComplete)
        {
            await PhoneDetectionOverride.Instance.SkipBirthdayAsync();
            return;
        }

        if (NameDetectionOverride.IsHandling && !NameDetectionOverride.PipelineComplete)
        {
            await NameDetectionOverride.Instance.SkipBirthdayAsync();
            return;
        }

        TransitionTo(AppState.ServiceSelection);
    }

    public void SelectService(ServiceItem service)
    {
        Session.SelectedService = service;
        // A service changed on the way back from later steps drops add-ons picked for the old one.
        Session.SelectedUpsells = new List<UpsellService>();
        TransitionTo(UpsellService.GetRecommendedFor(service).Count > 0
            ? AppState.UpsellSelection
            : AppState.TechnicianSelection);
    }

    public void OnServiceCategoryOpened()
    {
        if (!Session.SkipVoice && CurrentState == AppState.ServiceSelection)
            Say(VoicePhrases.AfterCategorySelected, setStatus: true);
    }

    public void AddUpsell(UpsellService upsell)
    {
        RecordUserActivity();
        if (Session.SelectedUpsells.Any(u => u.Id == upsell.Id))
            return;
        Session.SelectedUpsells.Add(upsell);
        // The page lists what was added (its summary), whether tapped or spoken.
        _upsells.AddFromVoice(upsell);
        StatusMessage = $"Added {upsell.Name}";
    }

    /// <summary>Skip and Continue both go on with the add-ons picked so far.</summary>
    public void SkipUpsells()
    {
        TransitionTo(AppState.TechnicianSelection);
    }

    public void SelectTechnician(Technician technician)
    {
        Session.SelectedTechnician = technician;
        Session.EstimatedWaitMinutes = technician.EstimatedWaitMinutes;
        TransitionTo(AppState.Confirmation);
    }

    /// <summary>"No preference" keeps the technician Smart Turn assigned on the page, if any.</summary>
    public void SkipTechnician()
    {
        Session.SelectedTechnician = _technicians.SmartPick;
        Session.EstimatedWaitMinutes = _technicians.SmartPick?.EstimatedWaitMinutes ?? 0;
        TransitionTo(AppState.Confirmation);
    }

    /// <summary>
    /// Issues (or takes) the visit's ticket, completes its record, shows and prints it. Only a
    /// subscription that allows check-in changes lets a ticket be issued.
    /// </summary>
    public async Task ConfirmCheckInAsync()
    {
        if (_confirming)
            return;

        if (!SubscriptionUiGate.EnsureMutation())
            return;

        _confirming = true;
        try
        {
            await TicketFlowOverride.Instance.EnsureTicketAsync();
            if (Session.Ticket is null || string.IsNullOrWhiteSpace(Session.Ticket.TicketNumber))
            {
                Session.Ticket = await _tickets.GenerateTicketAsync();
                TicketFlowOverride.Instance.AdoptTicket(Session.Ticket);
            }

            // Without a record from the ticket flow a new one is saved under a fresh id.
            await ServiceSaver.SaveAsync(this, _storage,
                TicketFlowOverride.Instance.ActiveRecordId ?? Guid.NewGuid().ToString("N"));

            var ticket = Session.Ticket;
            var barcode = string.IsNullOrWhiteSpace(ticket.BarcodeValue) ? ticket.TicketNumber : ticket.BarcodeValue;
            TicketPage.ShowTicket(Session, _tickets.GenerateBarcodeImage(barcode));
            TransitionTo(AppState.PrintTicket);

            // The return waits at Background priority, behind the check-in event publisher, and
            // until the ticket service has handed the guest's birthday on; both read the visit.
            await _tickets.PrintTicketAsync(ticket, Session, () => Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                if (_settings.Current.PrinterSettings.AutoReturnToWelcome && CurrentState == AppState.PrintTicket)
                    ResetToWelcomePage();
            }, System.Windows.Threading.DispatcherPriority.Background));
        }
        catch (Exception ex)
        {
            _settings.AppendErrorLog($"Check-in confirm failed: {ex.Message}");
            StatusMessage = "Sorry, your ticket could not be issued. Please ask the front desk.";
        }
        finally
        {
            _confirming = false;
        }
    }

    // ─── Admin ──────────────────────────────────────────────────────

    public void OpenAdminLogin() => TransitionTo(AppState.AdminLogin);

    public void OpenSettingsDashboard()
    {
        IsAdminMode = true;
        TransitionTo(AppState.SettingsDashboard);
    }

    /// <summary>Today's tickets for staff without the PIN (reprint only).</summary>
    public void OpenStaffDailyCheckIns()
    {
        DailyCheckInsPage.EnterStaffReprint();
        TransitionTo(AppState.DailyCheckIns);
    }

    public void ExitAdmin()
    {
        IsAdminMode = false;
        ResetToWelcomePage();
    }

    /// <summary>Opened from the dashboard or, on a first run, straight after registration.</summary>
    public void OpenSetupGuide()
    {
        IsAdminMode = true;
        TransitionTo(AppState.SetupGuide);
    }

    /// <summary>Back from staff, services or categories to the guide or the dashboard that opened them.</summary>
    public void ReturnFromSetupChild() =>
        TransitionTo(_setupChildFromGuide ? AppState.SetupGuide : AppState.SettingsDashboard, false);

    // The scheduled power-off warning's choices.
    [RelayCommand]
    private void PostponePowerOff() => _power.Postpone();

    [RelayCommand]
    private void SkipPowerOffTonight() => _power.SkipTonight();

    [RelayCommand]
    private void PowerOffNow() => _power.TurnOffNow();

    public void ApplySalonBranding()
    {
        var name = _settings.Current.SalonName;
        if (string.IsNullOrWhiteSpace(name))
            return;
        _welcome.Title = name.Trim();
    }

    public void ApplyVoiceSettings() => _speech.ApplyVoiceSettings(_settings.Current.VoiceSettings);

    // ─── Activity and scanner ───────────────────────────────────────

    /// <summary>Any touch, key or speech: keeps the visit alive and wakes the idle screen.</summary>
    public void RecordUserActivity()
    {
        _inactivity.RecordActivity();
        _motion.PulsePresence();
        if (CurrentState is AppState.Idle or AppState.MotionDetected && !IsAdminMode)
            WakeUp();
    }

    /// <summary>Starts a visit from the idle screen (motion or a tap).</summary>
    public void WakeUp()
    {
        if (Redirected(WakeUp))
            return;
        if (CurrentState is not (AppState.Idle or AppState.MotionDetected) || IsAdminMode)
            return;
        _motion.BeginPresenceSession();
        TransitionTo(AppState.Greeting);
    }

    /// <summary>Keyboard-wedge scanners type the code; all typed text passes here.</summary>
    public void OnScannerTextInput(string text) => _scanBuffer.Append(text);

    /// <summary>Enter ends a scan and hands it to the QR service, like the camera scanner does.</summary>
    public void OnScannerKeyDown(Key key)
    {
        if (key != Key.Enter)
            return;
        var raw = _scanBuffer.ToString();
        _scanBuffer.Clear();
        _qr.SubmitRawPayload(raw);
    }

    /// <summary>
    /// Decodes and validates a scanned code (text that is no QR code, e.g. a typed name, is
    /// ignored); a valid one identifies the guest on the QR route and goes on to Listening, where
    /// the check-in flow takes the guest to the services. The QR scanner module hands it every
    /// payload the QR service captures (camera and keyboard-wedge alike).
    /// </summary>
    public async Task HandleQrPayloadAsync(string raw)
    {
        if (_qrBusy || IsAdminMode)
            return;

        var decoded = _qr.Decode(raw);
        if (!decoded.Success || decoded.Token is null)
        {
            if (IsQrOverlayVisible)
                StatusMessage = decoded.Error ?? "That code could not be read. Please try again.";
            return;
        }

        _qrBusy = true;
        try
        {
            RecordUserActivity();
            IsQrOverlayVisible = false;
            Session.Route = RouteChoice.ByQr;
            Session.QrToken = decoded.Token;
            TransitionTo(AppState.QRScanDetected);
            TransitionTo(AppState.CustomerLookupByToken);

            var result = await _tokens.ValidateAsync(decoded.Token);
            if (!result.IsValid || result.Customer is null)
            {
                Session.QrToken = null;
                StatusMessage = result.Error ?? "That QR code is not valid here.";
                TransitionTo(AppState.Greeting, false, skipVoice: true, suppressStatusMessage: true);
                return;
            }

            Session.Customer = result.Customer;
            Session.NameInput = result.Customer.Name;
            Session.PhoneInput = result.Customer.Phone ?? string.Empty;
            TransitionTo(AppState.Listening);
        }
        catch (Exception ex)
        {
            _settings.AppendErrorLog($"QR check-in failed: {ex.Message}");
            StatusMessage = "That QR code could not be checked. Please use your phone number.";
        }
        finally
        {
            _qrBusy = false;
        }
    }

    public void CheckInactivityTimeout()
    {
        if (IsAdminMode || CurrentState is AppState.Idle)
            return;
        if (_inactivity.IsTimedOut())
            ResetToWelcomePage();
    }

    // ─── Internals ──────────────────────────────────────────────────

    private void Enter(AppState state, bool skipVoice, bool suppressStatusMessage)
    {
        var from = CurrentState;
        var seq = ++_transitionCount;
        CurrentState = state;
        _inactivity.RecordActivity();

        if (state is not (AppState.Listening or AppState.QRScanDetected or AppState.CustomerLookupByToken))
            IsQrOverlayVisible = false;
        // The microphone is off on staff pages and back on for guests.
        if (IsStaffState(state))
        {
            if (!_speech.IsTemporarilyDisabled)
                _speech.DisableTemporarily();
        }
        else if (_speech.IsTemporarilyDisabled && state is not (AppState.Idle or AppState.Reset))
        {
            _speech.EnableSpeech();
        }
        if (state is AppState.TechnicianManagement or AppState.ServiceManagement or AppState.CategoryManagement)
            _setupChildFromGuide = from == AppState.SetupGuide || (from == state && _setupChildFromGuide);

        var page = PageFor(state);
        if (!ReferenceEquals(page, CurrentPage))
        {
            CurrentPage = page;
            OnPropertyChanged(nameof(CurrentPage));
        }

        Activate(state, from);
        OnPropertyChanged(nameof(CurrentState));

        // A handler may have moved on already; its state speaks for itself.
        if (seq != _transitionCount || skipVoice || Session.SkipVoice || IsAdminMode)
            return;
        var prompt = PromptFor(state);
        if (!string.IsNullOrWhiteSpace(prompt))
            Say(prompt, setStatus: !suppressStatusMessage);
    }

    private PageViewModelBase? PageFor(AppState state) => state switch
    {
        AppState.Idle or AppState.MotionDetected => _idle,
        AppState.Greeting or AppState.RouteChoice => _welcome,
        AppState.Listening when IntentRouter.IsWelcomeOrMethodPage(this) => _welcome,
        AppState.InputPhone => PhonePage,
        AppState.InputName => NamePage,
        AppState.InputBirthday => BirthdayPage,
        AppState.ServiceSelection => _services,
        AppState.UpsellSelection => _upsells,
        AppState.TechnicianSelection => _technicians,
        AppState.AppointmentVisit => AppointmentVisitOverride.Instance.Page,
        AppState.Confirmation => HoldsConfirm() ? AppointmentVisitOverride.Instance.Page : ConfirmationPage,
        AppState.PrintTicket => TicketPage,
        AppState.AdminLogin => _adminLogin,
        AppState.SettingsDashboard => _dashboard,
        AppState.SalonInfo => SalonInfoPage,
        AppState.CloudRegister => _cloudRegister,
        AppState.SetupGuide => _setupGuide,
        AppState.DailyCheckIns => DailyCheckInsPage,
        AppState.CategoryManagement => _categoryManagement,
        AppState.ServiceManagement => _serviceManagement,
        AppState.UpsellManagement => _upsellManagement,
        AppState.TechnicianManagement => _technicianManagement,
        AppState.VoiceSettings => _voiceSettings,
        AppState.QrSettings => _qrSettings,
        AppState.Diagnostics => _diagnostics,
        AppState.SystemSettings => _systemSettings,
        // CustomerLookup, the QR lookups, Reset and a routed Listening keep the page on screen.
        _ => CurrentPage,
    };

    /// <summary>States with a screen of their own; only those are recorded for GoBack.</summary>
    private static bool HasPage(AppState state) =>
        state is not (AppState.Listening or AppState.CustomerLookup or AppState.QRScanDetected
            or AppState.CustomerLookupByToken or AppState.Reset);

    /// <summary>AdminLogin and every state after it in the enum are staff pages.</summary>
    private static bool IsStaffState(AppState state) => state >= AppState.AdminLogin;

    /// <summary>The appointment question holds the first confirmation while its module runs.</summary>
    private static bool HoldsConfirm()
    {
        var visit = AppointmentVisitOverride.Instance;
        return visit.Page.App is not null && visit.ShouldHoldConfirm;
    }

    private void Activate(AppState state, AppState from)
    {
        switch (state)
        {
            // The next guest sees the salon name as last saved or pulled from the cloud.
            case AppState.Greeting:
                ApplySalonBranding();
                break;
            case AppState.InputBirthday:
                if (from != AppState.InputBirthday)
                    BirthdayPage.Reset();
                break;
            // Modules may enter these again while they show; a reload would undo the guest's picks.
            case AppState.ServiceSelection when from != state:
                Forget(_services.LoadAsync());
                break;
            case AppState.UpsellSelection when from != state:
                _upsells.LoadForService(Session.SelectedService);
                break;
            case AppState.TechnicianSelection when from != state:
                Forget(_technicians.LoadAsync(Session.Customer?.PreferredTechnicianId, Session.SelectedService));
                break;
            case AppState.Confirmation:
                ConfirmationPage.RefreshFromSession(Session);
                break;
            case AppState.AdminLogin:
                _adminLogin.Reset();
                break;
            case AppState.SettingsDashboard: _dashboard.Load(); break;
            case AppState.SalonInfo: SalonInfoPage.Load(); break;
            case AppState.CloudRegister: _cloudRegister.Load(); break;
            case AppState.DailyCheckIns: DailyCheckInsPage.Load(); break;
            case AppState.CategoryManagement: _categoryManagement.Load(); break;
            case AppState.ServiceManagement: _serviceManagement.Load(); break;
            case AppState.UpsellManagement: _upsellManagement.Load(); break;
            case AppState.TechnicianManagement: _technicianManagement.Load(); break;
            case AppState.VoiceSettings: _voiceSettings.Load(); break;
            case AppState.QrSettings: _qrSettings.Load(); break;
            case AppState.Diagnostics: _diagnostics.Load(); break;
            case AppState.SystemSettings: _systemSettings.Load(); break;
            case AppState.SetupGuide:
                // Coming back from one of its steps keeps the guide on that step.
                if (from is not (AppState.TechnicianManagement or AppState.ServiceManagement or AppState.CategoryManagement))
                {
                    _setupGuide.Load();
                    return;
                }
                break;
        }

        if (HasPage(state))
            CurrentPage?.OnPageActivated();
    }

    private string? PromptFor(AppState state) => state switch
    {
        AppState.Greeting => VoicePhrases.UsesBuiltInWelcome(_settings.Current.WelcomeMessage)
            ? VoicePhrases.Greeting
            : _settings.Current.WelcomeMessage.Trim(),
        AppState.InputPhone => VoicePhrases.PhonePrompt,
        AppState.InputName => VoicePhrases.NamePrompt,
        // The category welcome is spoken once per visit, by whoever claims it first.
        AppState.ServiceSelection => Session.TryClaimCategoryWelcome()
            ? Session.Customer is { Name: { Length: > 0 } name } ? VoicePhrases.CustomerFound(name) : VoicePhrases.CustomerNew
            : null,
        AppState.UpsellSelection => VoicePhrases.UpsellPrompt,
        AppState.TechnicianSelection => VoicePhrases.TechnicianPrompt(string.Empty),
        AppState.Confirmation when !HoldsConfirm() => VoicePhrases.ConfirmationPrompt,
        AppState.PrintTicket => VoicePhrases.Printing,
        _ => null,
    };

    private void Say(string text, bool setStatus)
    {
        if (setStatus)
            StatusMessage = text;
        Forget(_speech.SpeakAsync(text));
    }

    /// <summary>Spoken commands the speech engine left to the screens.</summary>
    private void HandleIntent(SpeechIntent intent)
    {
        if (IsAdminMode || CurrentState is AppState.Idle or AppState.MotionDetected)
            return;
        RecordUserActivity();
        var value = intent.ExtractedValue ?? string.Empty;

        switch (intent.Type)
        {
            case SpeechIntentType.RouteByPhone when IntentRouter.IsWelcomeOrMethodPage(this):
                ChoosePhoneRoute();
                break;
            case SpeechIntentType.RouteByName when IntentRouter.IsWelcomeOrMethodPage(this):
                ChooseNameRoute();
                break;
            case SpeechIntentType.Name when CurrentState == AppState.InputName && value.Length > 0:
                NamePage.SetName(value);
                break;
            // A number said on the welcome page chooses the phone route with it.
            case SpeechIntentType.Phone when IntentRouter.IsWelcomeOrMethodPage(this) && value.Length > 0:
                ChoosePhoneRoute();
                // Only once on the phone page, so a handler that moves elsewhere can't loop this.
                if (CurrentState == AppState.InputPhone)
                    HandleIntent(intent);
                break;
            // A number said on the phone page goes on as if typed and Continue pressed.
            case SpeechIntentType.Phone when CurrentState == AppState.InputPhone && value.Length > 0:
                PhonePage.SetPhone(value);
                PhonePage.SubmitCommand.Execute(null);
                break;
            case SpeechIntentType.CategoryChoice when CurrentState == AppState.ServiceSelection:
                Forget(_services.TryOpenCategoryFromSpeechAsync(value.Length > 0 ? value : intent.RawText));
                break;
            case SpeechIntentType.ServiceChoice when CurrentState == AppState.ServiceSelection:
                Forget(SelectSpokenServiceAsync(value.Length > 0 ? value : intent.RawText));
                break;
            case SpeechIntentType.TechnicianChoice when CurrentState == AppState.TechnicianSelection:
                Forget(SelectSpokenTechnicianAsync(value.Length > 0 ? value : intent.RawText));
                break;
            case SpeechIntentType.UpsellChoice when CurrentState == AppState.UpsellSelection:
                if (UpsellService.FindBySpokenName(value.Length > 0 ? value : intent.RawText) is { } upsell)
                    AddUpsell(upsell);
                break;
            case SpeechIntentType.SkipUpsell when CurrentState == AppState.UpsellSelection:
                SkipUpsells();
                break;
            case SpeechIntentType.SkipUpsell when CurrentState == AppState.TechnicianSelection:
                SkipTechnician();
                break;
            case SpeechIntentType.ChangeService when CurrentState == AppState.Confirmation:
                TransitionTo(AppState.ServiceSelection, false);
                break;
            case SpeechIntentType.ChangeTechnician when CurrentState == AppState.Confirmation:
                TransitionTo(AppState.TechnicianSelection, false);
                break;
            case SpeechIntentType.Confirm when CurrentState == AppState.Confirmation && !HoldsConfirm():
                Forget(ConfirmCheckInAsync());
                break;
            case SpeechIntentType.GoBack when CurrentState != AppState.PrintTicket:
                GoBack();
                break;
            case SpeechIntentType.Restart or SpeechIntentType.Cancel:
                ResetToWelcomePage();
                break;
        }
    }

    private async Task SelectSpokenServiceAsync(string spoken)
    {
        var service = await _catalog.FindBySpokenNameAsync(spoken);
        if (service is not null && CurrentState == AppState.ServiceSelection)
            SelectService(service);
    }

    private async Task SelectSpokenTechnicianAsync(string spoken)
    {
        var technician = await _technicianService.FindBySpokenNameAsync(spoken);
        if (technician is not null && CurrentState == AppState.TechnicianSelection)
            SelectTechnician(technician);
    }

    /// <summary>Runs a page load or prompt without awaiting it; failures go to the error log.</summary>
    private async void Forget(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            _settings.AppendErrorLog($"{CurrentState}: {ex.Message}");
        }
    }

    private static void OnUi(Action action)
    {
        if (!Redirected(action))
            action();
    }

    /// <summary>
    /// Off the UI thread, runs <paramref name="again"/> there synchronously and returns true so the
    /// caller stops; on the UI thread returns false.
    /// </summary>
    private static bool Redirected(Action again)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
            return false;
        dispatcher.Invoke(again);
        return true;
    }
}
