/*
 * Boots the check-in kiosk and shuts it down. Startup claims a single-instance lock and builds a
 * container of singletons. It then loads settings, copies the salon ID into the API and QR options
 * and initializes the database. After a one-off subscription sync, it shows MainWindow bound to
 * AppStateViewModel and starts three dispatcher timers plus background publishers. The timers
 * resolve services through the container on every tick and can reset the kiosk to its welcome
 * page. OnExit stops and disposes all of these. Unhandled exceptions are unwrapped to their inner
 * cause and shown in a message box.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.Configuration;
using SalonCheckin.Models.Settings;
using SalonCheckin.AppointmentVisitFlow;
using SalonCheckin.Services;
using SalonCheckin.Services.AppUpdates;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.Services.Onboarding;
using SalonCheckin.Services.Subscription;
using SalonCheckin.SalonCheckinApi;
using SalonCheckin.ViewModels;

namespace SalonCheckin;

/// <summary>
/// Entry point: DI registration, exception reporting, and navigation to MainWindow.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Set once in OnStartup after the container is built. It stays null if the single-instance
    /// check shuts the app down, and ResetToWelcomePage dereferences it with no null check.
    /// </summary>
    public static IServiceProvider? Services { get; private set; }

    /// <summary>Subscription gate; use <see cref="CheckinSubscriptionCoordinator"/> to refresh after sign-in.</summary>
    public static WorkspaceSubscriptionAccess WorkspaceSubscription { get; private set; } =
        WorkspaceSubscriptionAccess.Bootstrap;

    /// <summary>
    /// Null until OnStartup resolves it; OnStartup uses it once for the boot-time sync.
    /// </summary>
    public static CheckinSubscriptionCoordinator? SubscriptionCoordinator { get; private set; }

    /// <summary>
    /// The owning reference to the container, which OnExit disposes. The static Services property
    /// exposes the same instance.
    /// </summary>
    private ServiceProvider? _services;

    /// <summary>
    /// Periodically asks the main view-model whether the kiosk has been inactive too long.
    /// </summary>
    private DispatcherTimer? _inactivityTimer;

    /// <summary>
    /// Every 5 seconds, sends the kiosk back to the welcome page when the camera has seen no motion
    /// for too long during an active customer flow.
    /// </summary>
    private DispatcherTimer? _noMotionTimer;

    /// <summary>
    /// Repeats the catalog pull every 2 minutes once startup has done the first pull.
    /// </summary>
    private DispatcherTimer? _catalogPullTimer;

    /// <summary>
    /// Because this is async void, an exception thrown after the first await goes to the
    /// dispatcher's unhandled-exception handler. The order matters: settings load before anything
    /// reads SalonId, and the timers start only after the view-model has initialized.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Hooked first so that a failure in any later startup step is still reported to the
        // operator.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

        base.OnStartup(e);

        // A second launch exits here, before services or timers exist, so OnExit then finds
        // _services and every timer null.
        if (!SingleInstanceGuard.TryTake("SalonCheckin.Kiosk"))
        {
            Shutdown();
            return;
        }

        // The result is discarded, so startup continues whether or not camera access was enabled.
        SalonCheckin.Helpers.DesktopCameraAccess.TryEnableForThisApp(out _);

        var services = new ServiceCollection();
        ConfigureServices(services);
        _services = services.BuildServiceProvider();
        Services = _services;
        // Replaces the Bootstrap default with the container singleton, so static callers and
        // injected consumers share one instance.
        WorkspaceSubscription = _services.GetRequiredService<WorkspaceSubscriptionAccess>();
        SubscriptionCoordinator = _services.GetRequiredService<CheckinSubscriptionCoordinator>();

        // LoadSettings must run before SyncSalonIdFromSettings and the subscription sync below,
        // because both read Current.SalonId.
        _services.GetRequiredService<ISettingsService>().LoadSettings();
        SyncSalonIdFromSettings(_services);

        await _services.GetRequiredService<IDatabaseService>().InitializeAsync();

        // Sync the subscription status once at boot. Any failure is ignored so a
        // network problem at startup does not keep the UI from showing.
        try
        {
            await SubscriptionCoordinator.SyncAsync(_services.GetRequiredService<ISettingsService>().Current.SalonId);
        }
        catch
        {
            // Offline boot, Cloud down, etc. - carry on.
        }

        var mainWindow = _services.GetRequiredService<MainWindow>();
        var vm = _services.GetRequiredService<AppStateViewModel>();
        mainWindow.DataContext = vm;
        mainWindow.Icon = LoadAppIcon();
        mainWindow.Show();

        // Runs after Show, so the window is already visible while the view-model initializes.
        await vm.InitializeAsync();

        StartInactivityTimer();
        StartNoMotionTimer();
        StartCatalogPull();
        LanClientHost.Instance.Start(_services.GetRequiredService<ISettingsService>());
        BirthdayCloudPublisher.Instance.Start(_services);
        SalonCheckinEventPublisher.Instance.Start(_services);
        // Awaited last, so a slow update check cannot delay the timers or the publishers. It needs
        // the shown window's handle.
        await CheckForUpdatesAsync(mainWindow);
    }

    /// <summary>The startup update check, bounded by its timeout; an available update is shown as a toast.</summary>
    private async Task CheckForUpdatesAsync(Window owner)
    {
        // The timeout is given in seconds, so a setting of 15 bounds the check to a 15-second
        // TimeSpan.
        var options = _services!.GetRequiredService<AppUpdateOptions>();
        var result = await _services.GetRequiredService<IAppUpdateCheckService>().CheckForUpdatesAsync(
            options.SideloadUpdateManifestUrl,
            new System.Windows.Interop.WindowInteropHelper(owner).Handle,
            TimeSpan.FromSeconds(options.StartupUpdateCheckTimeoutSeconds));
        // The toast text is the result message followed by a space and the download URL.
        if (result.UpdateAvailable)
            _services.GetRequiredService<IAppToastService>().Show($"{result.Message} {result.DownloadUrl}");
    }

    private void StartInactivityTimer()
    {
        _inactivityTimer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromSeconds(5),
        };
        // Ticks run on the UI thread. Services are resolved on each tick, so a tick after the
        // container is gone does nothing. While the inactivity service is paused, the timeout
        // check is skipped.
        _inactivityTimer.Tick += (_, _) =>
        {
            if (_services?.GetService<IInactivityService>()?.IsPaused == true)
            {
                return;
            }

            _services?.GetService<AppStateViewModel>()?.CheckInactivityTimeout();
        };
        _inactivityTimer.Start();
    }

    private void StartNoMotionTimer()
    {
        _noMotionTimer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromSeconds(5),
        };
        _noMotionTimer.Tick += (_, _) =>
        {
            // The motion service may be missing or have its camera off. That is checked further
            // down, after the cheaper pause checks.
            var vm = _services?.GetService<AppStateViewModel>();
            var motionMonitor = _services?.GetService<IMotionMonitorService>();
            var motionCapture = _services?.GetService<IMotionService>();

            // Each guard below returns without resetting. A reset happens only when both monitors
            // are present and unpaused, the camera is active, admin mode is off and the flow is
            // past its opening screens.
            if (vm is null || motionMonitor is null)
            {
                return;
            }

            if (motionMonitor.IsPaused)
            {
                return;
            }

            if (_services?.GetService<IInactivityService>()?.IsPaused == true)
            {
                return;
            }

            if (motionCapture is null || !motionCapture.IsCameraActive)
            {
                return;
            }

            if (vm.IsAdminMode)
            {
                return;
            }

            // Skipped on the login screen and the idle, greeting and route-choice screens, so a
            // reset only cuts short a flow that is already under way.
            if (vm.CurrentState is SalonCheckin.State.AppState.AdminLogin or SalonCheckin.State.AppState.Idle or SalonCheckin.State.AppState.Greeting or SalonCheckin.State.AppState.RouteChoice)
            {
                return;
            }

            // Uses the monitor's own configured timeout rather than the 5-second tick interval.
            // The tick only sets how often this is checked.
            if (motionMonitor.NoMotionFor(motionMonitor.NoMotionTimeout))
            {
                ResetToWelcomePage();
            }
        };
        _noMotionTimer.Start();
    }

    private void StartCatalogPull()
    {
        var pull = _services?.GetService<CloudCatalogPullService>();
        // Without a registered pull service, neither the pull nor the timer starts, and
        // _catalogPullTimer stays null.
        if (pull is null)
        {
            return;
        }

        // The first pull starts at once and is not awaited, so startup goes on while it runs.
        _ = pull.PullAsync();

        // Background priority lets the pull ticks yield to input and rendering work on the
        // dispatcher.
        _catalogPullTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMinutes(2),
        };
        _catalogPullTimer.Tick += (_, _) =>
        {
            // Skipped in admin mode, so a pull does not run while the operator is editing the
            // catalog.
            if (_services?.GetService<AppStateViewModel>()?.IsAdminMode == true)
            {
                return;
            }

            _ = pull.PullAsync();
        };
        _catalogPullTimer.Start();
    }

    /// <summary>
    /// Static so that code without an injected view-model can return the kiosk to its start screen.
    /// It calls the same method as the no-motion timer.
    /// </summary>
    public static void ResetToWelcomePage() =>
        Services!.GetRequiredService<AppStateViewModel>().ResetToWelcomePage();

    /// <summary>
    /// Every registration is a singleton. The options objects are registered as the instances
    /// returned by ConfigurationLoader, so SyncSalonIdFromSettings can change them in place for all
    /// consumers.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services)
    {
        var cfg = ConfigurationLoader.Build();
        services.AddSingleton(ConfigurationLoader.LoadSpeechOptions(cfg));
        services.AddSingleton(ConfigurationLoader.LoadQrOptions(cfg));
        services.AddSingleton(ConfigurationLoader.LoadMotionOptions(cfg));
        services.AddSingleton(ConfigurationLoader.LoadSalonCheckinPosApiOptions(cfg));
        services.AddSingleton(ConfigurationLoader.LoadAppUpdateOptions(cfg));
        services.AddSingleton<IAppUpdateCheckService, AppUpdateCheckService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IPcPowerService, PcPowerService>();
        services.AddSingleton<IKioskShellService, KioskShellService>();
        services.AddSingleton<IDatabaseService, DatabaseService>();
        services.AddSingleton<ISpeechService, SpeechService>();
        services.AddSingleton<IMotionMonitorService, MotionMonitorService>();
        services.AddSingleton<IMotionService, MotionService>();
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IInactivityService, InactivityService>();
        services.AddSingleton<SpeechLearningStoreService>();
        services.AddSingleton<NameExtractorService>();
        services.AddSingleton<ICustomerService, CustomerService>();
        services.AddSingleton<IServiceCatalogService, ServiceCatalogService>();
        services.AddSingleton<ILocalTurnEngine, LocalTurnEngine>();
        services.AddSingleton<ITechnicianService, TechnicianService>();
        services.AddSingleton<ITicketService, TicketService>();
        services.AddSingleton<ICheckInStorageService, CheckInStorageService>();
        services.AddSingleton<IQRScanService, QRScanService>();
        // OnExit disposes this shared client. The API clients registered below each build their
        // own HttpClient instead of using it.
        services.AddSingleton<HttpClient>();
        services.AddSingleton<ITokenValidationService, TokenValidationService>();
        services.AddSingleton<ISalonCheckinPosApiClient>(sp =>
            new SalonCheckinPosApiClient(
                new HttpClient(),
                sp.GetRequiredService<SalonCheckinPosApiOptions>()));
        services.AddSingleton<CloudCatalogPullService>();
        services.AddSingleton<SubscriptionStateStore>();
        services.AddSingleton<WorkspaceSubscriptionAccess>();
        services.AddSingleton<SubscriptionApiClient>(sp =>
            new SubscriptionApiClient(
                new HttpClient(),
                sp.GetRequiredService<SalonCheckinPosApiOptions>()));
        services.AddSingleton<CheckinSubscriptionCoordinator>();
        services.AddSingleton<FirstRunOnboardingStore>();
        services.AddSingleton<CloudSessionStore>();
        services.AddSingleton<SmsStoreWalletClient>();
        services.AddSingleton<BillingPortalLauncher>();
        services.AddSingleton<DeviceIdentityService>();
        services.AddSingleton<IAppToastService, AppToastService>();
        services.AddSingleton<ClientAppDownloadQrService>();
        // Only the registration client sets a 30-second timeout on its HttpClient. The others keep
        // the library default.
        services.AddSingleton<CloudRegistrationApiClient>(sp =>
            new CloudRegistrationApiClient(
                new HttpClient { Timeout = TimeSpan.FromSeconds(30) },
                sp.GetRequiredService<SalonCheckinPosApiOptions>()));

        services.AddSingleton<SpeechViewModel>();
        services.AddSingleton<MotionViewModel>();
        services.AddSingleton<IdleMotionViewModel>();
        services.AddSingleton<WelcomeViewModel>();
        services.AddSingleton<PhoneInputViewModel>();
        services.AddSingleton<NameInputViewModel>();
        services.AddSingleton<BirthdayInputViewModel>();
        services.AddSingleton<ServiceSelectionViewModel>();
        services.AddSingleton<UpsellSelectionViewModel>();
        services.AddSingleton<TechnicianSelectionViewModel>();
        services.AddSingleton<ConfirmationViewModel>();
        // Not built by the container: the factory returns the page already held by
        // AppointmentVisitOverride.Instance.
        services.AddSingleton<SalonCheckin.AppointmentVisitFlow.AppointmentVisitViewModel>(_ =>
            AppointmentVisitOverride.Instance.Page);
        services.AddSingleton<TicketPrintViewModel>();
        services.AddSingleton<AdminLoginViewModel>();
        services.AddSingleton<SettingsDashboardViewModel>();
        services.AddSingleton<SalonInfoViewModel>();
        services.AddSingleton<CloudRegisterViewModel>();
        services.AddSingleton<SetupGuideViewModel>();
        services.AddSingleton<DailyCheckInsViewModel>();
        services.AddSingleton<CategoryManagementViewModel>();
        services.AddSingleton<ServiceManagementViewModel>();
        services.AddSingleton<UpsellManagementViewModel>();
        services.AddSingleton<TechnicianManagementViewModel>();
        services.AddSingleton<VoiceSettingsViewModel>();
        services.AddSingleton<QrSettingsViewModel>();
        services.AddSingleton<DiagnosticsViewModel>();
        services.AddSingleton<SystemSettingsViewModel>();
        services.AddSingleton<AppStateViewModel>();
        services.AddSingleton<MainWindow>();
    }

    /// <summary>
    /// Null-conditional calls cover an early single-instance exit, where nothing was built. The
    /// container is disposed last, after the services and timers that depend on it have stopped.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        (_services?.GetService<ISpeechService>() as IDisposable)?.Dispose();
        _services?.GetService<IMotionService>()?.Dispose();
        _services?.GetService<HttpClient>()?.Dispose();
        if (_inactivityTimer is not null)
        {
            _inactivityTimer.Stop();
            _inactivityTimer = null;
        }

        if (_noMotionTimer is not null)
        {
            _noMotionTimer.Stop();
            _noMotionTimer = null;
        }

        if (_catalogPullTimer is not null)
        {
            _catalogPullTimer.Stop();
            _catalogPullTimer = null;
        }

        LanClientHost.Instance.Stop();
        _services?.GetService<IPcPowerService>()?.Stop();
        _services?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// OnLoad decodes the pixels at EndInit, so the stream is not needed later, and Freeze makes
    /// the image immutable. If the ICO fallback also throws, the exception propagates out of
    /// OnStartup.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage LoadAppIcon()
    {
        // Prefer the transparent branded PNG (alpha preserved on the taskbar).
        // Fall back to the AppIcon.ico if the PNG cannot be loaded.
        try
        {
            var png = new System.Windows.Media.Imaging.BitmapImage();
            png.BeginInit();
            png.UriSource = new Uri(
                "pack://application:,,,/Resources/Assets/AppIcon.png",
                UriKind.Absolute);
            png.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            png.EndInit();
            png.Freeze();
            return png;
        }
        catch
        {
            var ico = new System.Windows.Media.Imaging.BitmapImage();
            ico.BeginInit();
            ico.UriSource = new Uri(
                "pack://application:,,,/Resources/Assets/AppIcon.ico",
                UriKind.Absolute);
            ico.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            ico.EndInit();
            ico.Freeze();
            return ico;
        }
    }

    /// <summary>
    /// Every dispatcher exception is shown. Only XAML-related ones are marked handled so the app
    /// keeps running; for all others Handled stays false, and WPF treats the exception as
    /// unhandled. The name test matches any exception type whose name contains "Xaml" in any letter
    /// case.
    /// </summary>
    private static void OnDispatcherUnhandledException(
        object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        var original = Unwrap(e.Exception);
        MessageBox.Show(original.Message, "Salon Check-in error", MessageBoxButton.OK, MessageBoxImage.Error);

        e.Handled =
            e.Exception is System.Windows.Markup.XamlParseException ||
            original is System.Windows.Markup.XamlParseException ||
            original.GetType().Name.Contains("Xaml", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs when the process is already going down, so it can only report the failure. An exception
    /// object that is not an Exception is ignored.
    /// </summary>
    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is not Exception ex)
        {
            return;
        }

        var original = Unwrap(ex);

        // Can't recover from here, but at least give the operator a chance to read
        // what went wrong instead of the window just disappearing. Best-effort -
        // MessageBox might fail if the dispatcher is already shutting down.
        try
        {
            MessageBox.Show(original.Message, "Salon Check-in error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch
        {
        }
    }

    /// <summary>
    /// First peels off XamlParseException layers, then TargetInvocationException and
    /// AggregateException wrappers. Example: XamlParseException, wrapping
    /// TargetInvocationException, wrapping InvalidOperationException, yields the
    /// InvalidOperationException. But TargetInvocationException wrapping XamlParseException stops
    /// at the XamlParseException, because the first loop has already finished.
    /// </summary>
    private static Exception Unwrap(Exception ex)
    {
        while (ex is System.Windows.Markup.XamlParseException && ex.InnerException is not null)
        {
            ex = ex.InnerException;
        }

        // For an AggregateException, only InnerException is followed, so a single chain is
        // returned even when it holds several inner exceptions.
        while (ex.InnerException is not null &&
               (ex is TargetInvocationException or AggregateException))
        {
            ex = ex.InnerException;
        }

        return ex;
    }

    /// <summary>
    /// A blank or whitespace SalonId leaves both options unchanged. Otherwise the trimmed value,
    /// for example "  s1 " becoming "s1", is written into the POS API options and the QR options
    /// singletons.
    /// </summary>
    private static void SyncSalonIdFromSettings(IServiceProvider services)
    {
        var settings = services.GetRequiredService<ISettingsService>().Current;
        if (string.IsNullOrWhiteSpace(settings.SalonId))
        {
            return;
        }

        var normalized = settings.SalonId.Trim();
        var posOpts = services.GetRequiredService<SalonCheckinPosApiOptions>();
        var qrOpts = services.GetRequiredService<QrCheckInOptions>();
        posOpts.SalonId = normalized;
        qrOpts.SalonId = normalized;
    }
}
