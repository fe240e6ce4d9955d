/*
 * Drives a by-phone check-in: when a phone-route session reaches customer lookup or service
 * selection, it checks for a name, phone and birthday, asks for whichever is missing, then
 * welcomes the customer into service selection. A phase field plus the handled customer id keep
 * repeated state changes from restarting or repeating the flow. Handling runs on the UI
 * dispatcher, and birthday entry is handed to BirthdayCollector, whose callback resumes here. It
 * stays out of the way whenever the phone detection override is handling or has completed its
 * pipeline. Start must run before any handling, and Stop unhooks and clears all state.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.BirthdayFlow;
using SalonCheckin.Models;
using SalonCheckin.PhoneDetection;
using SalonCheckin.Services;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.State;
using SalonCheckin.VoiceSanitizer;
using SalonCheckin.ViewModels;

namespace SalonCheckin.PhoneCheckInFlow;

public sealed class PhoneCheckInOverride
{
    /// <summary>
    /// Single shared instance; the constructor is private, so every caller goes through this.
    /// </summary>
    public static PhoneCheckInOverride Instance { get; } = new();

    /// <summary>
    /// Set when a handling pass begins and cleared when control goes back to listening, on reset,
    /// or on Stop.
    /// </summary>
    public static bool IsHandling { get; private set; }

    /// <summary>
    /// Done, together with a matching _handledCustomerId, blocks a second welcome for the same
    /// customer.
    /// </summary>
    private enum Phase
    {
        Idle,
        CollectName,
        CollectBirthday,
        Done,
    }

    /// <summary>
    /// Shown and spoken when the phone, or the name after the name step, is still missing.
    /// </summary>
    private const string NeedAllPrompt =
        "I still need your name, phone number, and birthday before we continue.";

    private AppStateViewModel? _app;
    private SpeechViewModel? _speech;
    private IDatabaseService? _db;
    private bool _started;
    private Phase _phase = Phase.Idle;
    /// <summary>
    /// -1 means no customer; handled customers always have Id &gt; 0 because of the lookup guard.
    /// </summary>
    private int _handledCustomerId = -1;
    private bool _isNewAccount;
    /// <summary>
    /// Re-entrancy guard, so overlapping state-change events during an await are ignored.
    /// </summary>
    private bool _busy;

    private PhoneCheckInOverride()
    {
    }

    public void Start(IServiceProvider services)
    {
        // Repeated calls do nothing, so the handler is never subscribed twice.
        if (_started)
        {
            return;
        }

        _app = services.GetService<AppStateViewModel>();
        _speech = services.GetService<SpeechViewModel>();
        _db = services.GetService<IDatabaseService>();

        // Without app state or speech the flow stays unstarted and a later Start can retry; a
        // missing database service is tolerated and only skips saving names.
        if (_app == null || _speech == null)
        {
            return;
        }

        // Collaborators are started before subscribing, so they are running by the first state
        // change handled here.
        BirthdayCollector.Instance.Start(services);
        NameSanitizer.Instance.Start(services);
        _started = true;
        _app.PropertyChanged += OnAppPropertyChanged;
    }

    public void Stop()
    {
        if (!_started)
        {
            return;
        }

        _started = false;
        if (_app != null)
        {
            _app.PropertyChanged -= OnAppPropertyChanged;
        }

        IsHandling = false;
        _app = null;
        _speech = null;
        _db = null;
        // Also clears the phase, _busy and IsHandling, so a later Start begins from Idle.
        ResetFlow();
    }

    /// <summary>
    /// Called on Stop and whenever the app returns to an entry state, including the InputName and
    /// InputPhone transitions this class makes itself.
    /// </summary>
    private void ResetFlow()
    {
        _phase = Phase.Idle;
        _handledCustomerId = -1;
        _isNewAccount = false;
        _busy = false;
        IsHandling = false;
    }

    private void OnAppPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so it is treated like a
        // CurrentState change.
        if (e.PropertyName is not (nameof(AppStateViewModel.CurrentState) or null or ""))
        {
            return;
        }

        if (_app == null)
        {
            return;
        }

        var state = _app.CurrentState;
        if (state is AppState.Idle or AppState.Greeting or AppState.InputName or AppState.InputPhone or AppState.Reset)
        {
            ResetFlow();
            return;
        }

        if (_app.Session.Route != RouteChoice.ByPhone)
        {
            return;
        }

        // While phone detection is handling or has finished, this flow does nothing.
        if (PhoneDetectionOverride.PipelineComplete || PhoneDetectionOverride.IsHandling)
        {
            return;
        }

        if (state is not (AppState.CustomerLookup or AppState.ServiceSelection))
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        // On the UI thread the pass runs inline; otherwise it is queued at Send, the highest
        // dispatcher priority.
        if (dispatcher.CheckAccess())
        {
            _ = HandlePhoneCheckInAsync();
        }
        else
        {
            _ = dispatcher.BeginInvoke(() => HandlePhoneCheckInAsync(), DispatcherPriority.Send);
        }
    }

    private async Task HandlePhoneCheckInAsync()
    {
        // Local copies keep the references stable if Stop clears the fields during an await.
        var app = _app;
        var speech = _speech;
        if (app == null || speech == null)
        {
            return;
        }

        if (app.Session.Route != RouteChoice.ByPhone)
        {
            return;
        }

        if (_busy)
        {
            return;
        }

        // The birthday collector's completion callback drives the flow while it is collecting.
        if (BirthdayCollector.Instance.IsCollecting)
        {
            return;
        }

        var customer = app.Session.Customer;
        // The lookup may not have stored the customer yet, so this polls up to 40 times at 50 ms
        // (about 2 seconds) and gives up if the route changes.
        if (customer == null || customer.Id <= 0)
        {
            for (var i = 0; i < 40 && (customer == null || customer.Id <= 0); i++)
            {
                await Task.Delay(50).ConfigureAwait(true);
                customer = app.Session.Customer;
                if (app.Session.Route != RouteChoice.ByPhone)
                {
                    return;
                }
            }
        }

        if (customer == null || customer.Id <= 0)
        {
            return;
        }

        // The phone detection flow takes its lookup at Background priority, so it may have started
        // while this waited for the customer.
        if (PhoneDetectionOverride.PipelineComplete || PhoneDetectionOverride.IsHandling)
        {
            return;
        }

        // This customer was already welcomed, so later returns to service selection must not
        // repeat it.
        if (_phase == Phase.Done && _handledCustomerId == customer.Id)
        {
            return;
        }

        // The name was asked for earlier and the app has moved on to lookup or service selection,
        // so the entered name is saved and the flow resumes at the birthday or welcome step.
        if (_phase == Phase.CollectName && app.CurrentState is AppState.CustomerLookup or AppState.ServiceSelection)
        {
            _busy = true;
            IsHandling = true;
            try
            {
                await SyncNameFromSessionAsync(app, customer).ConfigureAwait(true);
                await ContinueAfterIdentityAsync(app, speech, customer).ConfigureAwait(true);
            }
            finally
            {
                _busy = false;
            }
            return;
        }

        // While the birthday is being collected, state changes are ignored and the collector's
        // callback finishes the flow.
        if (_phase == Phase.CollectBirthday)
        {
            return;
        }

        _busy = true;
        IsHandling = true;
        _handledCustomerId = customer.Id;

        try
        {
            speech.Interrupt();
            // SkipVoice stays true until a step hands control back to listening.
            app.Session.SkipVoice = true;

            var hasName = HasValidName(app, customer);
            var hasPhone = HasValidPhone(app, customer);
            var hasBirthday = BirthdayCollector.Instance.HasBirthday(customer.Id, customer.Phone);
            // Someone with no LastVisitAt or no valid name counts as new; so does a customer with
            // a previous visit and a valid name whose record was created 3 minutes ago, since 3 <
            // 5.
            _isNewAccount = !customer.LastVisitAt.HasValue
                || !hasName
                || (DateTime.UtcNow - customer.CreatedAt).TotalMinutes < 5;

            // Checks run phone, then name, then birthday; the first missing item decides the step.
            if (!hasPhone)
            {
                // InputPhone is one of the reset states, so this transition sends the flow back to
                // Idle.
                await SpeakAndStayAsync(app, speech, NeedAllPrompt, AppState.InputPhone).ConfigureAwait(true);
                return;
            }

            if (!hasName)
            {
                app.StatusMessage = "What's your name?";
                app.NamePage.Clear();
                app.Session.NameInput = string.Empty;
                // This transition raises PropertyChanged, which ResetFlow handles for InputName,
                // so the phase is set after it.
                app.TransitionTo(AppState.InputName, skipVoice: false);
                _phase = Phase.CollectName;
                // Set again because the reset triggered by the InputName transition cleared it.
                _isNewAccount = true;
                try
                {
                    // A cancelled prompt is swallowed so listening still starts.
                    await speech.SpeakAsync("What's your name?").ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                }

                app.Session.SkipVoice = false;
                speech.StartListening();
                return;
            }

            if (!hasBirthday)
            {
                await CollectBirthdayThenRouteAsync(app, speech, customer).ConfigureAwait(true);
                return;
            }

            // Passes isNew false, so the returning wording is used even when _isNewAccount is
            // true.
            await FinishWelcomeAsync(app, speech, customer, isNew: false, afterBirthday: false).ConfigureAwait(true);
        }
        finally
        {
            // Only _busy is cleared; IsHandling is left to the step that handed control back.
            _busy = false;
        }
    }

    /// <summary>
    /// Rechecks the name, prompting again and returning to InputName (which resets the flow) if it
    /// is still missing, then the birthday, then the welcome with the new-account wording decided
    /// earlier.
    /// </summary>
    private async Task ContinueAfterIdentityAsync(AppStateViewModel app, SpeechViewModel speech, Customer customer)
    {
        if (!HasValidName(app, customer))
        {
            await SpeakAndStayAsync(app, speech, NeedAllPrompt, AppState.InputName).ConfigureAwait(true);
            return;
        }

        if (!BirthdayCollector.Instance.HasBirthday(customer.Id, customer.Phone))
        {
            await CollectBirthdayThenRouteAsync(app, speech, customer).ConfigureAwait(true);
            return;
        }

        await FinishWelcomeAsync(app, speech, customer, _isNewAccount, afterBirthday: false).ConfigureAwait(true);
    }

    private async Task CollectBirthdayThenRouteAsync(AppStateViewModel app, SpeechViewModel speech, Customer customer)
    {
        _phase = Phase.CollectBirthday;
        speech.Interrupt();
        app.Session.SkipVoice = true;

        // RouteChoice is not a reset state, so the CollectBirthday phase survives this transition,
        // and the state handler ignores it.
        if (app.CurrentState is AppState.CustomerLookup or AppState.ServiceSelection)
        {
            app.TransitionTo(AppState.RouteChoice, skipVoice: false);
        }

        BirthdayCollector.Instance.BeginCollect(customer, () =>
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }

            _ = dispatcher.BeginInvoke(async () =>
            {
                // Reads the fields rather than the captured arguments, so a Stop before completion
                // makes the callback do nothing.
                if (_app == null || _speech == null)
                {
                    return;
                }

                // Falls back to the customer passed in when the session holds none.
                var finalCustomer = _app.Session.Customer ?? customer;
                await FinishWelcomeAsync(_app, _speech, finalCustomer, _isNewAccount, afterBirthday: true)
                    .ConfigureAwait(true);
            });
        }, fromTranscript: false);
    }

    /// <summary>
    /// Shared final step: marks Done for this customer, shows the line, moves to service selection,
    /// and speaks the line only if the session grants the welcome claim.
    /// </summary>
    private async Task FinishWelcomeAsync(
        AppStateViewModel app,
        SpeechViewModel speech,
        Customer customer,
        bool isNew,
        bool afterBirthday)
    {
        _phase = Phase.Done;
        _handledCustomerId = customer.Id;

        var display = DisplayName(customer.Name);
        var line = afterBirthday
            ? VoicePhrases.ThanksAndPickServices(display)
            : VoicePhrases.WelcomeToServices(display, returning: !isNew);

        speech.Interrupt();
        app.Session.SkipVoice = true;
        app.StatusMessage = line;

        // Done is already set, so the state handler re-entered by this transition exits at the
        // Done check.
        if (app.CurrentState != AppState.ServiceSelection)
        {
            app.TransitionTo(AppState.ServiceSelection, skipVoice: false);
        }

        try
        {
            // Waits 120 ms after the transition and interrupts again before speaking.
            await Task.Delay(120).ConfigureAwait(true);
            speech.Interrupt();
            if (app.Session.TryClaimCategoryWelcome())
            {
                await speech.SpeakAsync(line).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
        }

        app.Session.SkipVoice = false;
        speech.StartListening();
        IsHandling = false;
    }

    /// <summary>
    /// InputName and InputPhone targets are reset states, so the transition also returns this flow
    /// to Idle.
    /// </summary>
    private async Task SpeakAndStayAsync(AppStateViewModel app, SpeechViewModel speech, string prompt, AppState target)
    {
        app.StatusMessage = prompt;
        try
        {
            await speech.SpeakAsync(prompt).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }

        app.TransitionTo(target, skipVoice: false);
        app.Session.SkipVoice = false;
        speech.StartListening();
        IsHandling = false;
    }

    private async Task SyncNameFromSessionAsync(AppStateViewModel app, Customer customer)
    {
        // Uses the session input first and the name page's full name second; if neither sanitizes
        // to a valid person name, nothing changes.
        var name = NameSanitizer.Sanitize(app.Session.NameInput);
        if (!NameSanitizer.IsValidPersonName(name))
        {
            name = NameSanitizer.Sanitize(app.NamePage.FullName);
        }

        if (!NameSanitizer.IsValidPersonName(name))
        {
            return;
        }

        customer.Name = name;
        app.Session.NameInput = name;
        app.Session.Customer = customer;

        // A missing database service or a failed save is ignored, and the flow continues with the
        // in-memory name.
        if (_db != null)
        {
            try
            {
                await _db.UpdateCustomerAsync(customer).ConfigureAwait(true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Sources are checked in order (session input, name page, stored name); any one real,
    /// non-placeholder name is enough.
    /// </summary>
    private static bool HasValidName(AppStateViewModel app, Customer customer)
    {
        if (NameSanitizer.IsValidPersonName(app.Session.NameInput) && !IsPlaceholderName(app.Session.NameInput))
        {
            return true;
        }

        if (NameSanitizer.IsValidPersonName(app.NamePage.FullName) && !IsPlaceholderName(app.NamePage.FullName))
        {
            return true;
        }

        return NameSanitizer.IsValidPersonName(customer.Name) && !IsPlaceholderName(customer.Name);
    }

    private static bool HasValidPhone(AppStateViewModel app, Customer customer)
    {
        if (PhoneSanitizer.IsValid(app.Session.PhoneInput))
        {
            return true;
        }

        if (PhoneSanitizer.IsValid(app.PhonePage.PhoneNumber))
        {
            return true;
        }

        if (PhoneSanitizer.IsValid(customer.Phone))
        {
            return true;
        }

        // Fallback when no source passes PhoneSanitizer: a stored phone counts if it has at least
        // 7 digits, so "555-1234" (digits 5551234) passes.
        var digits = new string((customer.Phone ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length >= 7;
    }

    /// <summary>
    /// Blank text and the trimmed, case-insensitive forms "Guest", "Unknown", "Customer" and
    /// "Customer …" count; "customer 42" is a placeholder, "Customers" is not.
    /// </summary>
    private static bool IsPlaceholderName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return true;
        }

        var trimmed = name.Trim();
        return trimmed.Equals("Guest", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("Customer", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Customer ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Invalid or placeholder names become "there" in the spoken line; otherwise the trimmed name
    /// is used.
    /// </summary>
    private static string DisplayName(string? name)
    {
        if (!NameSanitizer.IsValidPersonName(name) || IsPlaceholderName(name))
        {
            return "there";
        }

        return name!.Trim();
    }
}
