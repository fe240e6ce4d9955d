/*
 * Runs the phone-route check-in once a phone number is given. It checks the digits and looks up
 * the customer, asks for a name when none is usable, offers an optional birthday, and then moves
 * the app to service selection. One shared instance holds the phase, the phone digits and a
 * session epoch. It listens to the app state view model so it can reset on idle, greeting or
 * reset, and can pull the legacy lookup or early service screens back into this pipeline. Typed
 * and spoken input use the same phase-based steps, which end in FinishWithCategoriesAsync, the
 * only place that sets PipelineComplete.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.BirthdayFlow;
using SalonCheckin.Helpers;
using SalonCheckin.Models;
using SalonCheckin.NameDetection;
using SalonCheckin.Services;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.SpeechEngine.Filters;
using SalonCheckin.SpeechEngine.Language;
using SalonCheckin.State;
using SalonCheckin.VoiceSanitizer;
using SalonCheckin.ViewModels;
using SalonCheckin.ProfileFlow;
using SalonCheckin.TicketFlow;

namespace SalonCheckin.PhoneDetection;

/// <summary>
/// After a valid phone: NAME → optional BIRTHDAY → services.
/// Birthday is optional (promo only) and may be skipped.
/// </summary>
public sealed class PhoneDetectionOverride
{
    public const string NeedNamePrompt = "What's your name?";
    public const string OptionalBirthdayPrompt =
        "Birthday is optional, just for promotions. You can say the month and day, pick it on screen, or say skip.";

    /// <summary>
    /// The single shared instance; the private constructor keeps any other instance from being
    /// made.
    /// </summary>
    public static PhoneDetectionOverride Instance { get; } = new();

    /// <summary>
    /// Set to true while this pipeline drives the flow. It is cleared by ResetSession, by the
    /// invalid-phone, profanity and save-failure paths, and by the finally block of
    /// FinishWithCategoriesAsync.
    /// </summary>
    public static bool IsHandling { get; private set; }
    /// <summary>
    /// Becomes true only inside FinishWithCategoriesAsync. Until ResetSession clears it, most entry
    /// points return early.
    /// </summary>
    public static bool PipelineComplete { get; private set; }

    private AppStateViewModel? _app;
    private SpeechViewModel? _speech;
    private ISpeechService? _speechService;
    private ICustomerService? _customers;
    private IDatabaseService? _db;
    /// <summary>
    /// Records whether OnAppPropertyChanged is subscribed, so EnsureStarted subscribes once and
    /// Stop unsubscribes once.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Held true for the whole of FinishWithCategoriesAsync. Speech handling and the
    /// dispatcher-queued interceptions return while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// ResetSession increments this. The birthday step saves it before its awaits and stops if it
    /// has changed, so a reset during speech leaves the screen alone.
    /// </summary>
    private int _sessionEpoch;
    /// <summary>
    /// Sanitized digits from the last valid phone submit. ResetSession clears them, and the name
    /// step then rebuilds them from the session.
    /// </summary>
    private string _phoneDigits = string.Empty;
    private Phase _phase = Phase.Idle;
    /// <summary>
    /// Passed negated to WelcomeToServices, so only customers found by phone get the
    /// returning-customer welcome.
    /// </summary>
    private bool _isNewAccount;

    private enum Phase
    {
        Idle,
        CollectName,
        OptionalBirthday,
        Done,
    }

    private PhoneDetectionOverride() { }

    public void Start(IServiceProvider? services)
    {
        EnsureStarted(services);
    }

    /// <summary>
    /// Can be called many times. Once started with both view models, it returns at once. Each
    /// service lookup keeps the earlier reference when the provider returns null. Without the app
    /// and speech view models nothing starts, and no event is subscribed.
    /// </summary>
    public void EnsureStarted(IServiceProvider? services)
    {
        if (_started && _app is not null && _speech is not null) return;
        if (services is null) return;

        _app = services.GetService<AppStateViewModel>() ?? _app;
        _speech = services.GetService<SpeechViewModel>() ?? _speech;
        _speechService = services.GetService<ISpeechService>() ?? _speechService;
        _customers = services.GetService<ICustomerService>() ?? _customers;
        _db = services.GetService<IDatabaseService>() ?? _db;

        if (_app is null || _speech is null) return;

        // These three flows are started only on a pass that gets past the early return, such as
        // the first successful call or the first call after Stop.
        BirthdayCollector.Instance.Start(services);
        ProfileCreationOverride.Instance.Start(services);
        TicketFlowOverride.Instance.Start(services);

        if (!_started)
        {
            _app.PropertyChanged += OnAppPropertyChanged;
            _started = true;
        }
    }

    /// <summary>
    /// Removes the handler, drops every service reference and resets the session. The epoch bump
    /// makes any pending birthday step stop.
    /// </summary>
    public void Stop()
    {
        if (!_started) return;
        _started = false;
        if (_app is not null)
            _app.PropertyChanged -= OnAppPropertyChanged;
        _app = null;
        _speech = null;
        _speechService = null;
        _customers = null;
        _db = null;
        ResetSession();
    }

    private void ResetSession()
    {
        _sessionEpoch++;
        _phase = Phase.Idle;
        _phoneDigits = string.Empty;
        _isNewAccount = false;
        _busy = false;
        IsHandling = false;
        PipelineComplete = false;
    }

    /// <summary>
    /// States that mean the session has ended or the ticket is printing; the birthday step does
    /// nothing in them.
    /// </summary>
    private static bool IsSessionAborted(AppStateViewModel app) =>
        app.CurrentState is AppState.Idle or AppState.Greeting
            or AppState.PrintTicket
            or AppState.Reset;

    // ----- Phone -----

    public async Task HandlePhoneSubmitAsync(string rawPhone)
    {
        EnsureStarted(App.Services);
        var app = _app;
        var speech = _speech;
        if (app is null || speech is null) return;
        // Once the pipeline has finished, later phone submits are ignored rather than starting the
        // flow again.
        if (PipelineComplete && _phase == Phase.Done) return;

        app.Session.Route = RouteChoice.ByPhone;
        PipelineComplete = false;

        IsHandling = true;
        // Clears any stale busy flag so the speech and interception handlers are not left blocked.
        _busy = false;

        var digits = PhoneSanitizer.Sanitize(rawPhone);
        // An invalid number leaves IsHandling false and returns to phone input, speaking the retry
        // line once.
        if (!PhoneSanitizer.IsValid(digits))
        {
            app.StatusMessage = "I need all ten digits of your phone number. Could you say it again?";
            app.TransitionTo(AppState.InputPhone, skipVoice: true);
            await SpeakAsync(speech, "I need all ten digits of your phone number. Could you say it again?");
            speech.StartListening();
            IsHandling = false;
            return;
        }

        _phoneDigits = digits;
        app.Session.PhoneInput = digits;
        app.PhonePage.SetPhone(digits);

        Customer? existing = null;
        // Database lookup comes first and the customer service is the fallback. Any exception
        // counts as no match, so the caller goes down the new-account path.
        try
        {
            if (_db is not null)
                existing = await _db.GetCustomerByPhoneAsync(digits);
            else if (_customers is not null)
                existing = await _customers.LookupByPhoneAsync(digits);
        }
        catch { existing = null; }

        // A returned customer with Id 0 or less is treated as new.
        if (existing is not null && existing.Id > 0)
        {
            _isNewAccount = false;
            app.Session.Customer = existing;
            app.Session.NameInput = existing.Name ?? string.Empty;
            // The name page is filled only with a real name. A stored placeholder such as "Guest",
            // or an unusable name, sends the caller to name collection even though the account
            // exists.
            if (!IsPlaceholderName(existing.Name) &&
                NameExtractor.IsUsable(existing.Name))
                app.NamePage.SetName(NameExtractor.Extract(existing.Name));
            if (IsPlaceholderName(existing.Name) || !NameExtractor.IsUsable(existing.Name))
            {
                await BeginCollectNameAsync(app, speech);
                return;
            }
            await BeginOptionalBirthdayOrFinishAsync(app, speech, existing);
            return;
        }

        _isNewAccount = true;
        app.Session.Customer = null;
        app.Session.NameInput = string.Empty;
        app.NamePage.Clear();

        await BeginCollectNameAsync(app, speech);
    }

    // ----- Name (required before saving) -----

    public async Task HandleNameSubmitAsync(string rawName)
    {
        EnsureStarted(App.Services);
        var app = _app;
        var speech = _speech;
        if (app is null || speech is null) return;
        // Names are accepted only on the phone route and only before the pipeline has finished.
        if (PipelineComplete) return;
        if (app.Session.Route != RouteChoice.ByPhone) return;

        IsHandling = true;

        // The fallback order is the spoken or typed text, then the name page field, then the
        // session's earlier name input unless that is a stored placeholder such as "Guest".
        var name = NameExtractor.Extract(rawName);
        if (!NameExtractor.IsUsable(name))
            name = NameExtractor.Extract(app.NamePage.FullName);
        if (!NameExtractor.IsUsable(name) && !IsPlaceholderName(app.Session.NameInput))
            name = NameExtractor.Extract(app.Session.NameInput);

        // Both the extracted name and the raw text are checked. The fields are cleared, and the
        // retry message is in the language detected from the raw text. The state does not change,
        // so the caller stays on the name screen.
        if (ProfanityFilter.IsProfane(name) || ProfanityFilter.IsProfane(rawName))
        {
            app.NamePage.Clear();
            app.Session.NameInput = string.Empty;
            var lang = LanguageDetector.Instance.Detect(rawName, null);
            var msg = ProfanityFilter.RetryMessage(lang);
            app.StatusMessage = msg;
            IsHandling = false;
            await SpeakAsync(speech, msg);
            speech.StartListening();
            return;
        }

        // If no source gives a usable name, the caller is asked again. IsHandling stays true
        // because the pipeline still owns the flow.
        if (!NameExtractor.IsUsable(name))
        {
            app.StatusMessage = NeedNamePrompt;
            app.TransitionTo(AppState.InputName, skipVoice: true);
            await SpeakAsync(speech, NeedNamePrompt);
            speech.StartListening();
            return;
        }

        app.NamePage.SetName(name);
        app.Session.NameInput = name;

        // The digits may be empty after a reset, so they are rebuilt from the session's phone
        // input. If that is still invalid, the flow goes back to the phone step, which re-prompts.
        if (!PhoneSanitizer.IsValid(_phoneDigits))
            _phoneDigits = PhoneSanitizer.SanitizeValid(app.Session.PhoneInput);
        if (!PhoneSanitizer.IsValid(_phoneDigits))
        {
            await HandlePhoneSubmitAsync(app.Session.PhoneInput);
            return;
        }

        // Profile creation is tried first. If it gives no saved customer, get-or-create on the
        // customer service is used, or else a plain database insert.
        var customer = await ProfileCreationOverride.Instance.TryCreateOrUpdateAsync(
            name, _phoneDigits, app.Session.Customer);

        if (customer is null || customer.Id <= 0)
        {
            if (_customers is not null)
                customer = await _customers.GetOrCreateAsync(name, _phoneDigits);
            else if (_db is not null)
                customer = await _db.CreateCustomerAsync(name, _phoneDigits);
        }

        // If no customer with a positive Id comes back, the caller returns to phone input and the
        // flow is given up.
        if (customer is null || customer.Id <= 0)
        {
            app.StatusMessage = "I couldn't save your profile. Could you try your phone number one more time?";
            app.TransitionTo(AppState.InputPhone);
            IsHandling = false;
            return;
        }

        app.Session.Customer = customer;
        await BeginOptionalBirthdayOrFinishAsync(app, speech, customer);
    }

    /// <summary>
    /// The earlier speech is interrupted before the prompt so the two cannot overlap. SkipVoice
    /// stays true through the transition and the spoken prompt and is cleared only before listening
    /// resumes.
    /// </summary>
    private async Task BeginCollectNameAsync(AppStateViewModel app, SpeechViewModel speech)
    {
        _phase = Phase.CollectName;
        IsHandling = true;
        PipelineComplete = false;
        app.Session.SkipVoice = true;
        speech.Interrupt();
        app.NamePage.Clear();
        app.TransitionTo(AppState.InputName);
        app.StatusMessage = NeedNamePrompt;
        await SpeakAsync(speech, NeedNamePrompt);
        app.Session.SkipVoice = false;
        speech.StartListening();
    }

    /// <summary>
    /// A birthday already on record skips the prompt and goes straight to finishing.
    /// </summary>
    private async Task BeginOptionalBirthdayOrFinishAsync(
        AppStateViewModel app, SpeechViewModel speech, Customer customer)
    {
        if (IsSessionAborted(app)) return;

        if (BirthdayCollector.Instance.HasBirthday(customer.Id, customer.Phone))
        {
            await FinishWithCategoriesAsync(app, speech, customer);
            return;
        }

        var epoch = _sessionEpoch;
        _phase = Phase.OptionalBirthday;
        IsHandling = true;
        PipelineComplete = false;
        app.Session.SkipVoice = true;
        speech.Interrupt();

        // Interrupting, transitioning and speaking can each let the state move on. After each one,
        // the saved epoch and the current state are checked again, so a reset or navigation stops
        // this step before it touches the birthday screen.
        if (epoch != _sessionEpoch || IsSessionAborted(app)) return;

        app.BirthdayPage.Reset();
        app.TransitionTo(AppState.InputBirthday);

        if (epoch != _sessionEpoch || app.CurrentState != AppState.InputBirthday)
            return;

        app.StatusMessage = OptionalBirthdayPrompt;

        await SpeakAsync(speech, OptionalBirthdayPrompt);

        if (epoch != _sessionEpoch || app.CurrentState != AppState.InputBirthday)
            return;

        app.Session.SkipVoice = false;
        speech.StartListening();
    }


    public async Task HandleBirthdaySubmitAsync(int month, int day)
    {
        EnsureStarted(App.Services);
        var app = _app;
        var speech = _speech;
        if (app is null || speech is null || PipelineComplete) return;
        // The month must be 1 to 12 and the day at least 1; the day has no upper bound here. For
        // example, 2 and 30 passes this check.
        if (month is < 1 or > 12 || day < 1) return;

        _phase = Phase.OptionalBirthday;
        IsHandling = true;

        var customer = app.Session.Customer;
        // The birthday is saved only for a customer with a positive Id. Finishing still goes ahead
        // for any customer that is not null.
        if (customer is { Id: > 0 })
            BirthdayCollector.Instance.Save(customer.Id, customer.Phone, month, day);

        app.BirthdayPage.SetMonthDay(month, day);
        if (customer is not null)
            await FinishWithCategoriesAsync(app, speech, customer);
    }

    /// <summary>
    /// Skipping saves nothing and finishes as soon as a session customer exists.
    /// </summary>
    public async Task SkipBirthdayAsync()
    {
        EnsureStarted(App.Services);
        var app = _app;
        var speech = _speech;
        if (app is null || speech is null || PipelineComplete) return;

        _phase = Phase.OptionalBirthday;
        IsHandling = true;
        var customer = app.Session.Customer;
        if (customer is not null)
            await FinishWithCategoriesAsync(app, speech, customer);
    }

    private void OnAppPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so those are treated as a
        // possible state change too.
        if (e.PropertyName is not (nameof(AppStateViewModel.CurrentState) or null or ""))
            return;
        if (_app is null) return;

        var st = _app.CurrentState;
        if (st is AppState.Idle or AppState.Greeting or AppState.Reset)
        {
            ResetSession();
            return;
        }

        if (_app.Session.Route != RouteChoice.ByPhone) return;

        // Follow-up work is queued on the dispatcher at Background priority, so it runs after the
        // current state change has been handled.
        var disp = Application.Current?.Dispatcher;
        if (disp is null) return;

        // The legacy lookup screen is redirected into HandlePhoneSubmitAsync with the phone the
        // session already holds.
        if (st == AppState.CustomerLookup && !PipelineComplete)
        {
            _ = disp.BeginInvoke(() => InterceptLegacyLookupAsync(),
                System.Windows.Threading.DispatcherPriority.Background);
            return;
        }

        // This parses as (state is one of the three) && !PipelineComplete, so reaching these
        // screens after finishing is allowed.
        if (st is AppState.ServiceSelection or AppState.TechnicianSelection
                or AppState.Confirmation
            && !PipelineComplete)
        {
            _ = disp.BeginInvoke(() => BlockPrematureCategoriesAsync(),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// The state is checked again when the queued call runs, because it may have moved since the
    /// event fired.
    /// </summary>
    private async Task InterceptLegacyLookupAsync()
    {
        var app = _app;
        if (app is null || PipelineComplete || _busy) return;
        if (app.CurrentState != AppState.CustomerLookup) return;
        await HandlePhoneSubmitAsync(app.Session.PhoneInput);
    }

    /// <summary>
    /// The caller is sent back by phase: name collection returns to the name screen, the birthday
    /// phase re-offers the birthday, and anything else restarts from the phone step.
    /// </summary>
    private async Task BlockPrematureCategoriesAsync()
    {
        var app = _app;
        var speech = _speech;
        if (app is null || speech is null || PipelineComplete || _busy) return;
        if (app.Session.Route != RouteChoice.ByPhone) return;
        if (IsSessionAborted(app)) return;

        IsHandling = true;
        if (_phase == Phase.CollectName)
        {
            app.TransitionTo(AppState.InputName);
            return;
        }
        if (_phase == Phase.OptionalBirthday && app.Session.Customer is not null)
        {
            await BeginOptionalBirthdayOrFinishAsync(app, speech, app.Session.Customer);
            return;
        }

        await HandlePhoneSubmitAsync(app.Session.PhoneInput);
    }

    public Task HandleClientSpeechAsync(string text)
    {
        if (PipelineComplete) return Task.CompletedTask;
        return HandleSpeechAsync(text);
    }

    private async Task HandleSpeechAsync(string text)
    {
        var app = _app;
        var speech = _speech;
        if (app is null || speech is null || _busy || PipelineComplete) return;

        // Speech without a usable name is ignored silently, and listening goes on.
        if (_phase == Phase.CollectName)
        {
            if (app.CurrentState != AppState.InputName) return;
            var name = NameExtractor.Extract(text);
            if (!NameExtractor.IsUsable(name)) return;
            await HandleNameSubmitAsync(name);
            return;
        }

        if (_phase == Phase.OptionalBirthday)
        {
            // Birthday speech is also taken while the state is still CustomerLookup.
            if (app.CurrentState != AppState.InputBirthday &&
                app.CurrentState is not AppState.CustomerLookup) return;

            // Skip is tested before date parsing. For example, "no" is an exact match and skips,
            // while "November 3" matches no skip word and goes on to parsing.
            if (IsSkip(text))
            {
                await SkipBirthdayAsync();
                return;
            }

            if (BirthdayCollector.TryParseMonthDay(text, out var m, out var d))
            {
                app.BirthdayPage.SetMonthDay(m, d);
                await HandleBirthdaySubmitAsync(m, d);
            }
        }
    }

    private async Task FinishWithCategoriesAsync(
        AppStateViewModel app, SpeechViewModel speech, Customer customer)
    {
        // Calling this twice after the pipeline has reached service selection has no effect.
        if (PipelineComplete && app.CurrentState == AppState.ServiceSelection) return;

        _busy = true;
        try
        {
            app.Session.Customer = customer;
            app.Session.Route = RouteChoice.ByPhone;
            // The customer's stored phone is preferred when valid; otherwise the digits from this
            // session are used.
            app.Session.PhoneInput = PhoneSanitizer.IsValid(customer.Phone)
                ? PhoneSanitizer.SanitizeValid(customer.Phone)
                : _phoneDigits;

            if (NameExtractor.IsUsable(customer.Name))
                app.Session.NameInput = NameExtractor.Extract(customer.Name);

            await TicketFlowOverride.Instance.EnsureTicketAsync();

            var display = DisplayName(customer.Name);
            // PipelineComplete is set before the transition, so the ServiceSelection change is not
            // treated as premature by OnAppPropertyChanged or BlockPrematureCategoriesAsync.
            _phase = Phase.Done;
            PipelineComplete = true;
            var line = VoicePhrases.WelcomeToServices(display, !_isNewAccount);

            speech.Interrupt();
            app.Session.SkipVoice = true;
            app.StatusMessage = line;
            app.TransitionTo(AppState.ServiceSelection);

            // The welcome is spoken only when the session claims it, which keeps it from playing
            // twice. The status message is set either way.
            if (app.Session.TryClaimCategoryWelcome())
                await SpeakAsync(speech, line);

            app.Session.SkipVoice = false;
            speech.StartListening();
        }
        finally
        {
            _busy = false;
            IsHandling = false;
        }
    }

    private static bool IsSkip(string? text)
    {
        var t = text?.Trim().ToLowerInvariant() ?? "";
        return t is "skip" or "nope" or "pass" or "next" or "no" or "nah" or "continue"
            || t.Contains("skip", StringComparison.Ordinal)
            || t.Contains("no birthday", StringComparison.Ordinal)
            || t.Contains("don't", StringComparison.Ordinal)
            || t.Contains("do not", StringComparison.Ordinal);
    }

    /// <summary>
    /// Null or whitespace counts as a placeholder. Prefix matches also catch values such as
    /// "Customer 17" and "Guest 3", and matching ignores case.
    /// </summary>
    private static bool IsPlaceholderName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return true;
        var t = name.Trim();
        return t.Equals("Guest", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Walk-in", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Customer", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("Customer ", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("guest", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Falls back to "there" when the name is unusable or a placeholder.
    /// </summary>
    private static string DisplayName(string? name)
    {
        if (!NameExtractor.IsUsable(name) || IsPlaceholderName(name)) return "there";
        return NameExtractor.Extract(name);
    }

    /// <summary>
    /// Only cancellation is swallowed, so an interrupted line just ends. Any other exception
    /// reaches the caller.
    /// </summary>
    private static async Task SpeakAsync(SpeechViewModel speech, string line)
    {
        try { await speech.SpeakAsync(line); }
        catch (OperationCanceledException) { }
    }
}
