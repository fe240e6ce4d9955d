/*
 * Before recommended services appear, this code makes sure the chosen customer has a real name, a
 * phone number with at least seven digits and a stored birthday. It reacts to entries into
 * ServiceSelection for routes other than phone, name or QR. It works through a phase machine: a
 * missing name or phone sends the UI to InputName or InputPhone. The next ServiceSelection entry
 * merges the entered values into the customer, saves them and re-evaluates. A missing birthday is
 * handed to BirthdayCollector with a completion callback. When nothing is missing it marks the
 * customer Done, stamps LastVisitAt and speaks a closing line after claiming the category welcome.
 * Idle or Reset clears all per-session fields.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using SalonCheckin.BirthdayFlow;
using SalonCheckin.Models;
using SalonCheckin.Services;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.State;
using SalonCheckin.VoiceSanitizer;
using SalonCheckin.ViewModels;

namespace SalonCheckin.ClientInfoFlow;

/// <summary>
/// After identity (name OR phone) and service categories are chosen, ensures
/// name + phone + birthday before recommended services.
/// Welcome may come from CheckInFlowOverride on QR; identified route sends welcome here
/// unless another override owns the turn.
/// </summary>
public sealed class ClientInfoFlowOverride
{
    /// <summary>
    /// Single shared instance; its phase fields carry the collection state across repeated
    /// ServiceSelection entries.
    /// </summary>
    public static ClientInfoFlowOverride Instance { get; } = new();

    private AppStateViewModel? _app;
    private SpeechViewModel? _speech;
    /// <summary>
    /// The database is optional. When it is null, customer updates are kept only in the session.
    /// </summary>
    private IDatabaseService? _db;
    private bool _started;

    /// <summary>
    /// The phase records which field the UI was last sent to collect. Done, together with
    /// _handledCustomerId, stops the same customer from being handled twice.
    /// </summary>
    private enum Phase
    {
        Idle,
        CollectName,
        CollectPhone,
        CollectBirthday,
        Done
    }

    /// <summary>
    /// Flags combine, so a customer missing both name and birthday has the value 5 (Name 1 |
    /// Birthday 4).
    /// </summary>
    [Flags]
    private enum MissingFields
    {
        None = 0,
        Name = 1 << 0,
        Phone = 1 << 1,
        Birthday = 1 << 2
    }

    private Phase _phase = Phase.Idle;
    private MissingFields _missing = MissingFields.None;
    /// <summary>
    /// -1 means no customer has been handled yet. Real customers must have an Id greater than 0 to
    /// be handled at all.
    /// </summary>
    private int _handledCustomerId = -1;
    private bool _isNewAccount;
    /// <summary>
    /// _busy guards against re-entry while an await is in progress, because state changes made
    /// during collection raise ServiceSelection events again.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// This records whether any field was filled in during this session, which chooses the
    /// "information is updated" closing line.
    /// </summary>
    private bool _updatedSomething;

    private ClientInfoFlowOverride() { }

    public void Start(IServiceProvider services)
    {
        if (_started) return;
        _app = services.GetService(typeof(AppStateViewModel)) as AppStateViewModel;
        _speech = services.GetService(typeof(SpeechViewModel)) as SpeechViewModel;
        _db = services.GetService(typeof(IDatabaseService)) as IDatabaseService;
        // Only the two view models are required. The birthday collector is started before the
        // subscription so it is ready when the first event arrives.
        if (_app == null || _speech == null) return;

        BirthdayCollector.Instance.Start(services);

        _started = true;
        _app.PropertyChanged += OnAppPropertyChanged;
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        if (_app != null) _app.PropertyChanged -= OnAppPropertyChanged;
        BirthdayCollector.Instance.Cancel();
        _app = null;
        _speech = null;
        _db = null;
        // Stop clears per-session state through ResetFlow, which also cancels the birthday
        // collector again.
        ResetFlow();
    }

    private void ResetFlow()
    {
        _phase = Phase.Idle;
        _missing = MissingFields.None;
        _handledCustomerId = -1;
        _isNewAccount = false;
        _busy = false;
        _updatedSomething = false;
        // Any birthday collection still in progress is cancelled so its callback cannot finish a
        // session that has been reset.
        BirthdayCollector.Instance.Cancel();
    }

    private void OnAppPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Like the QR override, a null or empty property name is treated as a CurrentState change.
        if (e.PropertyName is not (nameof(AppStateViewModel.CurrentState) or null or ""))
            return;
        if (_app == null) return;

        var state = _app.CurrentState;

        if (state is AppState.Idle or AppState.Reset)
        {
            ResetFlow();
            return;
        }

        if (state != AppState.ServiceSelection) return;

        // Phone selection screen has its own voice behavior — don't interrupt it
        if (_app.Session.Route == RouteChoice.ByPhone) return;
        // Other overrides advertise through static flags that they own the phone turn, and this
        // handler steps aside while they do.
        if (PhoneCheckInFlow.PhoneCheckInOverride.IsHandling) return;
        if (PhoneDetection.PhoneDetectionOverride.IsHandling || PhoneDetection.PhoneDetectionOverride.PipelineComplete) return;

        // Name search flow has its own selection screen — don't interrupt it
        if (NameDetection.NameDetectionOverride.IsHandling) return;
        if (_app.Session.Route == RouteChoice.ByName) return;

        // QR scan — CheckInFlowOverride handles greeting (don't double-speak)
        if (_app.Session.Route == RouteChoice.ByQr) return;

        // Route by name/phone without identity yet — don't fire before lookup finishes
        if (_app.Session.Customer == null || _app.Session.Customer.Id <= 0)
        {
            // Without a customer id, the work is queued only when a phone with enough digits was
            // entered. HandleServiceSelectionAsync still returns early until a customer with an Id
            // greater than 0 is attached.
            var hasPhoneHint = PhoneSanitizer.IsValid(_app.Session.PhoneInput)
                || PhoneSanitizer.IsValid(_app.PhonePage.PhoneNumber);
            if (!hasPhoneHint)
                return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;

        // Send is the highest dispatcher priority, so the async handler starts ahead of other
        // queued work. The returned operation is discarded.
        _ = dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            await HandleServiceSelectionAsync().ConfigureAwait(true);
        }), System.Windows.Threading.DispatcherPriority.Send);
    }

    private async Task HandleServiceSelectionAsync()
    {
        var app = _app;
        var speech = _speech;
        if (app == null || speech == null) return;
        if (app.CurrentState != AppState.ServiceSelection) return;
        if (_busy) return;
        // While the birthday collector is active, its callback drives completion, so new entries
        // are ignored.
        if (BirthdayCollector.Instance.IsCollecting) return;

        var customer = app.Session.Customer;
        if (customer is null || customer.Id <= 0) return;

        // A customer already finished in this session is not greeted again on later
        // ServiceSelection entries.
        if (_phase == Phase.Done && _handledCustomerId == customer.Id)
            return;

        // This is the user coming back from InputName or InputPhone: the entered values are merged
        // and saved first, then the next missing field is chosen.
        if (_phase is Phase.CollectName or Phase.CollectPhone)
        {
            _busy = true;
            try
            {
                await SyncCollectedIdentityAsync(app, customer).ConfigureAwait(true);
                await ContinueCollectionAsync(app, speech).ConfigureAwait(true);
            }
            finally
            {
                _busy = false;
            }
            return;
        }

        if (_phase is Phase.CollectBirthday)
            return;

        // Fresh customer pick — evaluate missing fields and own the turn (overrides QR welcome if needed)
        _missing = EvaluateMissing(customer);
        _handledCustomerId = customer.Id;
        _isNewAccount = DetectNewAccount(customer, _missing);
        _updatedSomething = false;

        _busy = true;
        try
        {
            speech.Interrupt();
            // SkipVoice is raised before any transition or speech so that default voice prompts do
            // not overlap this flow's own prompts.
            app.Session.SkipVoice = true;

            if (_missing == MissingFields.None)
            {
                await FinishCompleteAsync(app, speech).ConfigureAwait(true);
                return;
            }

            await ContinueCollectionAsync(app, speech).ConfigureAwait(true);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task ContinueCollectionAsync(AppStateViewModel app, SpeechViewModel speech)
    {
        var customer = app.Session.Customer;
        if (customer is null) return;

        // Re-evaluating here means fields are requested in the fixed order name, phone, birthday,
        // one per call. Each collected field drops out on the next pass.
        _missing = EvaluateMissing(customer);

        if (_missing.HasFlag(MissingFields.Name))
        {
            _phase = Phase.CollectName;
            speech.Interrupt();
            app.Session.SkipVoice = true;
            app.StatusMessage = "What's your name? You can say it, or type it.";
            app.NamePage.Clear();
            app.Session.NameInput = string.Empty;
            app.TransitionTo(AppState.InputName, suppressStatusMessage: false);
            return;
        }

        if (_missing.HasFlag(MissingFields.Phone))
        {
            _phase = Phase.CollectPhone;
            speech.Interrupt();
            app.Session.SkipVoice = true;
            app.StatusMessage = "What's your phone number? You can say it, or type it.";
            app.PhonePage.Clear();
            // A phone input that already has seven or more digits is kept so the user does not
            // lose it.
            if (IsPlaceholderPhone(app.Session.PhoneInput))
                app.Session.PhoneInput = string.Empty;
            app.TransitionTo(AppState.InputPhone, suppressStatusMessage: false);
            return;
        }

        if (_missing.HasFlag(MissingFields.Birthday))
        {
            _phase = Phase.CollectBirthday;
            speech.Interrupt();
            app.Session.SkipVoice = true;
            // Collection continues asynchronously, and OnBirthdayCollected finishes the flow when
            // the birthday arrives.
            BirthdayCollector.Instance.BeginCollect(customer, OnBirthdayCollected);
            return;
        }

        await FinishAfterCollectionAsync(app, speech).ConfigureAwait(true);
    }

    private async Task SyncCollectedIdentityAsync(AppStateViewModel app, Customer customer)
    {
        // The name is taken from the first valid source, in this order: spoken or typed session
        // input, then the name page's full name, then the customer's existing name.
        var name = NameSanitizer.Sanitize(app.Session.NameInput);
        if (!NameSanitizer.IsValidPersonName(name))
            name = NameSanitizer.Sanitize(app.NamePage.FullName);
        if (!NameSanitizer.IsValidPersonName(name))
            name = customer.Name;

        // Only digits are kept, and the first source with at least 7 digits wins. For example,
        // "(555) 12" yields 5 digits and falls through to the next source.
        var phone = Digits(app.Session.PhoneInput);
        if (phone.Length < 7)
            phone = Digits(app.PhonePage.PhoneNumber);
        if (phone.Length < 7)
            phone = Digits(customer.Phone);

        var changed = false;
        // The comparison ignores case, so re-entering the same name with different casing is not
        // treated as a change.
        if (NameSanitizer.IsValidPersonName(name) && !string.Equals(customer.Name, name, StringComparison.OrdinalIgnoreCase))
        {
            customer.Name = name.Trim();
            app.Session.NameInput = customer.Name;
            changed = true;
            _updatedSomething = true;
        }
        else if (!NameSanitizer.IsValidPersonName(customer.Name))
        {
            customer.Name = "Guest";
            app.Session.NameInput = string.Empty;
        }

        if (phone.Length >= 7 && customer.Phone != phone)
        {
            customer.Phone = phone;
            app.Session.PhoneInput = phone;
            changed = true;
            _updatedSomething = true;
        }

        if (changed && _db != null)
        {
            // Save failures are ignored; the in-memory customer still carries the new values.
            try { await _db.UpdateCustomerAsync(customer).ConfigureAwait(true); }
            catch { /* best-effort */ }
        }

        app.Session.Customer = customer;
    }

    private async Task FinishCompleteAsync(AppStateViewModel app, SpeechViewModel speech)
    {
        _phase = Phase.Done;
        var name = DisplayName(app.Session.Customer?.Name);
        var line = VoicePhrases.WelcomeToServices(name, true);
        await SpeakExclusiveThenListenAsync(app, speech, line).ConfigureAwait(true);
    }

    private async Task FinishAfterCollectionAsync(AppStateViewModel app, SpeechViewModel speech)
    {
        var customer = app.Session.Customer;
        if (customer != null && _db != null)
        {
            try
            {
                // The visit time is stamped in UTC, so this customer no longer counts as new by
                // the null-LastVisitAt rule on later visits.
                customer.LastVisitAt = DateTime.UtcNow;
                await _db.UpdateCustomerAsync(customer).ConfigureAwait(true);
            }
            catch { /* best-effort */ }
        }

        _phase = Phase.Done;

        // The birthday path never left ServiceSelection, but the name and phone paths may have, so
        // the app returns there before speaking.
        if (app.CurrentState != AppState.ServiceSelection)
            app.TransitionTo(AppState.ServiceSelection, suppressStatusMessage: false);

        string line;
        // New accounts take priority over updated ones. Only a customer with nothing changed is
        // welcomed by name.
        if (_isNewAccount)
            line = "You're all set. Your profile is ready.";
        else if (_updatedSomething)
            line = "All set. Your information is updated.";
        else
        {
            var name = DisplayName(customer?.Name);
            line = VoicePhrases.WelcomeToServices(name, true);
        }

        var followUp = VoicePhrases.PickServicesNudge;
        await SpeakExclusiveThenListenAsync(app, speech, line, followUp).ConfigureAwait(true);
    }

    /// <summary>Speak a line without overlapping QR/identified category welcomes.</summary>
    private static async Task SpeakExclusiveThenListenAsync(
        AppStateViewModel app,
        SpeechViewModel speech,
        string line,
        string? followUp = null)
    {
        app.Session.SkipVoice = true;
        speech.Interrupt();
        // Interrupt runs again after the 150 ms pause, which also stops any speech that began
        // during that gap.
        await Task.Delay(150).ConfigureAwait(true);
        speech.Interrupt();

        // If the welcome is already claimed, the user is dropped straight into listening with no
        // spoken line.
        if (!app.Session.TryClaimCategoryWelcome())
        {
            app.Session.SkipVoice = false;
            speech.StartListening();
            return;
        }

        app.StatusMessage = line;
        try
        {
            await speech.SpeakAsync(line).ConfigureAwait(true);
            // The nudge is skipped when the line already mentions picking or choosing. For
            // example, "All set. Your information is updated." contains neither word, so the nudge
            // follows it.
            if (!string.IsNullOrWhiteSpace(followUp)
                && !line.Contains("pick", StringComparison.OrdinalIgnoreCase)
                && !line.Contains("choose", StringComparison.OrdinalIgnoreCase))
            {
                app.StatusMessage = followUp;
                await speech.SpeakAsync(followUp).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) { }

        app.Session.SkipVoice = false;
        speech.StartListening();
    }

    private MissingFields EvaluateMissing(Customer customer)
    {
        var missing = MissingFields.None;

        if (!NameSanitizer.IsValidPersonName(customer.Name) || IsPlaceholderName(customer.Name))
            missing |= MissingFields.Name;

        // A phone counts as missing when it has fewer than 7 digits.
        if (IsPlaceholderPhone(customer.Phone))
            missing |= MissingFields.Phone;

        // Birthday presence is looked up in the collector by both customer id and phone.
        if (!BirthdayCollector.Instance.HasBirthday(customer.Id, customer.Phone))
            missing |= MissingFields.Birthday;

        return missing;
    }

    private static bool DetectNewAccount(Customer customer, MissingFields missing)
    {
        if (customer.LastVisitAt is null)
            return true;
        if (IsPlaceholderName(customer.Name) || IsPlaceholderPhone(customer.Phone))
            return true;
        // Example: a customer created 3 minutes ago who is still missing a birthday counts as new,
        // even though LastVisitAt is set and the name and phone are real.
        if ((DateTime.UtcNow - customer.CreatedAt).TotalMinutes < 5 && missing != MissingFields.None)
            return true;
        return false;
    }

    private static string DisplayName(string? name)
    {
        // Placeholder or invalid names are replaced by "there" in spoken lines.
        if (!NameSanitizer.IsValidPersonName(name) || IsPlaceholderName(name))
            return "there";
        return name!.Trim();
    }

    private void OnBirthdayCollected()
    {
        _updatedSomething = true;
        // Only the birthday flag is cleared. _phase stays CollectBirthday until
        // FinishAfterCollectionAsync sets it to Done.
        _missing &= ~MissingFields.Birthday;

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;

        // The finish step is marshalled to the UI dispatcher at its default priority, because the
        // collector's callback thread is not known here.
        _ = dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            if (_app == null || _speech == null) return;
            await FinishAfterCollectionAsync(_app, _speech).ConfigureAwait(true);
        }));
    }

    private static bool IsPlaceholderName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return true;
        var n = name.Trim();
        // Examples: "Customer 42" and "QR12345" (7 characters) are placeholders, while "Customers"
        // is not, because it matches neither the exact word nor the "Customer " prefix.
        return n.Equals("Guest", StringComparison.OrdinalIgnoreCase)
            || n.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            || n.Equals("Customer", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("Customer ", StringComparison.OrdinalIgnoreCase)
            || (n.StartsWith("qr", StringComparison.OrdinalIgnoreCase) && n.Length <= 12);
    }

    /// <summary>
    /// For example, "555-12" has 5 digits, so it is treated as a placeholder.
    /// </summary>
    private static bool IsPlaceholderPhone(string? phone) => Digits(phone).Length < 7;

    /// <summary>
    /// A null value yields an empty string, which then counts as a missing phone.
    /// </summary>
    private static string Digits(string? value) =>
        new((value ?? string.Empty).Where(char.IsDigit).ToArray());
}
