/*
 * Drives the by-name check-in on the kiosk. A typed or spoken name is matched against the
 * NameJsonStore list, or the guest is asked to confirm its spelling. The flow then asks for an
 * optional phone number, which creates or updates a profile through ProfileCreationOverride, and
 * an optional birthday. It finishes by ensuring a ticket and moving the app to ServiceSelection.
 * It listens to AppStateViewModel.CurrentState changes to reset the session on Greeting, Idle or
 * Reset, and to pull the guest back when CustomerLookup, ServiceSelection or Confirmation is
 * reached too early. The private _phase, _busy and _sessionEpoch fields and the static IsHandling
 * and PipelineComplete flags are shared across every handler. The public submit methods call
 * EnsureStarted themselves before reading the view models.
 */
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using SalonCheckin.BirthdayFlow;
using SalonCheckin.Models;
using SalonCheckin.ProfileFlow;
using SalonCheckin.Services;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.SpeechEngine;
using SalonCheckin.SpeechEngine.Filters;
using SalonCheckin.SpeechEngine.Language;
using SalonCheckin.SpeechEngine.Sanitizers;
using SalonCheckin.State;
using SalonCheckin.TicketFlow;
using SalonCheckin.VoiceSanitizer;
using SalonCheckin.ViewModels;
using NameSanitizer = SalonCheckin.SpeechEngine.Sanitizers.NameSanitizer;
using PhoneSanitizer = SalonCheckin.VoiceSanitizer.PhoneSanitizer;
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace SalonCheckin.NameDetection;

/// <summary>
/// Voice + typed name route: check JSON seed list → ask optional phone → lookup/add profile → category kiosk.
/// </summary>
public sealed class NameDetectionOverride
{
    /// <summary>
    /// Spoken and shown at the phone step. BeginOptionalPhoneAsync prefixes it with "Welcome
    /// {name}." when a welcome name is passed.
    /// </summary>
    public const string OptionalPhonePrompt =
        "Phone is optional, just for promotions and discounts. You can say your number, or say skip.";

    /// <summary>
    /// Stored in _lastPrompt before it is spoken, so HandleSpeechAsync drops recognition results
    /// that echo it back.
    /// </summary>
    public const string OptionalBirthdayPrompt =
        "Birthday is optional, just for promotions. You can say the month and day, pick it on screen, or say skip.";

    /// <summary>
    /// The constructor is private, so every caller works on this one object and its session fields.
    /// </summary>
    public static NameDetectionOverride Instance { get; } = new();

    /// <summary>
    /// Set by EnsureStarted and set back to null by Stop. Methods copy these into locals and return
    /// early when either view model is null.
    /// </summary>
    private AppStateViewModel _app = null!;
    private SpeechViewModel _speech = null!;
    private ISpeechService _speechService = null!;
    /// <summary>
    /// Becomes true only after the PropertyChanged subscription. It keeps repeated EnsureStarted
    /// calls from attaching the handler twice.
    /// </summary>
    private bool _started;
    /// <summary>
    /// True while a step is transitioning or speaking. HandleSpeechAsync,
    /// InterceptLegacyLookupAsync and BlockPrematureCategoriesAsync return early while it is set,
    /// so the state changes this class causes itself do not re-enter the flow.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// ResetSession increments this. BeginOptionalBirthdayAsync captures it before its awaits and
    /// abandons the step if the value has changed.
    /// </summary>
    private int _sessionEpoch;
    /// <summary>
    /// Selects how HandleSpeechAsync treats recognized text. Speech is ignored in Idle and Done.
    /// </summary>
    private Phase _phase;
    /// <summary>
    /// Best-match candidate waiting for a yes or no while the phase is ConfirmName.
    /// </summary>
    private string _pendingName = string.Empty;
    /// <summary>
    /// Confirmed or matched name. Later steps prefer it over Session.NameInput when it is usable.
    /// </summary>
    private string _acceptedName = string.Empty;
    /// <summary>
    /// Once true, a later name submit skips matching and goes to the phone step, or returns if the
    /// flow is already past it.
    /// </summary>
    private bool _nameAlreadyMatched;
    /// <summary>
    /// Limits NameJsonStore.TryAdd to a single call per session.
    /// </summary>
    private bool _jsonUpdatedThisSession;
    /// <summary>
    /// Set by PrepareReturnFromServiceSelection. The next HandleNameSubmitAsync then skips
    /// matching, phone and birthday, and goes straight to categories.
    /// </summary>
    private bool _resumeAtCategories;
    /// <summary>
    /// Last prompt this flow spoke, kept for echo filtering of recognized speech.
    /// </summary>
    private string _lastPrompt = string.Empty;

    /// <summary>True while this flow owns AppState (blocks Home form re-drive).</summary>
    public static bool IsHandling { get; private set; }

    /// <summary>Calendar / "my name is" — do not fall through to Home lookup.</summary>
    public static bool PipelineComplete { get; private set; }

    private NameDetectionOverride()
    {
    }

    public void Start(IServiceProvider services)
    {
        EnsureStarted(services);
    }

    /// <summary>
    /// Resolves the view models and the speech service, keeping earlier values when a service is
    /// missing. It gives up without subscribing if either view model is still null, so a later call
    /// can retry. The guard, the name list reload and the three collaborating flows run again each
    /// time the early return below is not taken, for example after Stop.
    /// </summary>
    public void EnsureStarted(IServiceProvider services)
    {
        if (_started && _app != null && _speech != null)
        {
            return;
        }

        if (services == null)
        {
            return;
        }

        _app = services.GetService<AppStateViewModel>() ?? _app;
        _speech = services.GetService<SpeechViewModel>() ?? _speech;
        _speechService = services.GetService<ISpeechService>() ?? _speechService;
        if (_app == null || _speech == null)
        {
            return;
        }

        SpeechGuard.Instance.Bind(_speech);
        NameJsonStore.Instance.Reload();
        ProfileCreationOverride.Instance.Start(services);
        TicketFlowOverride.Instance.Start(services);
        BirthdayCollector.Instance.Start(services);

        // Subscribes only once per start. Stop clears the flag and unsubscribes.
        if (!_started)
        {
            _app.PropertyChanged += OnAppPropertyChanged;
            _started = true;
        }
    }

    /// <summary>
    /// Unsubscribes, drops the service references and resets the session. The reset bumps
    /// _sessionEpoch, so an in-flight birthday step abandons itself.
    /// </summary>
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

        _app = null!;
        _speech = null!;
        _speechService = null!;
        ResetSession();
    }

    /// <summary>
    /// Returns every session field to its start value and clears both static flags, so other
    /// screens are no longer blocked by this flow.
    /// </summary>
    private void ResetSession()
    {
        _sessionEpoch++;
        _phase = Phase.Idle;
        _pendingName = string.Empty;
        _acceptedName = string.Empty;
        _busy = false;
        _nameAlreadyMatched = false;
        _jsonUpdatedThisSession = false;
        _resumeAtCategories = false;
        _lastPrompt = string.Empty;
        IsHandling = false;
        PipelineComplete = false;

        // Stops recognition, so no pending result from the old session reaches the handlers.
        SpeechGuard.Instance.StopListening();
    }

    /// <summary>
    /// States in which the guest has left or the visit has ended. PrintTicket counts here, although
    /// OnAppPropertyChanged resets only on the other three.
    /// </summary>
    private static bool IsSessionAborted(AppStateViewModel app) =>
        app.CurrentState is AppState.Greeting or AppState.Idle or AppState.Reset or AppState.PrintTicket;

    /// <summary>
    /// Typed submit from the custom name panel — replace vanilla lookup.
    /// </summary>
    public async Task HandleNameSubmitAsync(string rawName)
    {
        // Called with App.Services because this can be reached from the name panel before Start
        // has run.
        EnsureStarted(App.Services);
        var app = _app;
        var speech = _speech;
        if (app == null || speech == null)
        {
            return;
        }

        // After categories are reached, name submits are ignored until
        // PrepareReturnFromServiceSelection or a reset clears the flag.
        if (PipelineComplete)
        {
            return;
        }

        // OnAppPropertyChanged acts only on sessions routed by name, so this marks the session as
        // owned by this flow.
        app.Session.Route = RouteChoice.ByName;
        IsHandling = true;

        // Resume path: the first usable name among the raw text, NamePage.FullName,
        // Session.NameInput and _acceptedName is taken, and the flow goes straight to categories.
        if (_resumeAtCategories)
        {
            var resumeName = NameExtractor.Extract(rawName);
            if (!NameExtractor.IsUsable(resumeName))
            {
                resumeName = NameExtractor.Extract(app.NamePage.FullName);
            }

            if (!NameExtractor.IsUsable(resumeName))
            {
                resumeName = NameExtractor.Extract(app.Session.NameInput);
            }

            if (!NameExtractor.IsUsable(resumeName))
            {
                resumeName = _acceptedName;
            }

            // Nothing usable is found, so the resume request is dropped and the guest is asked for
            // a name. IsHandling is released back to the Home screen.
            if (!NameExtractor.IsUsable(resumeName))
            {
                _resumeAtCategories = false;
                app.StatusMessage = "What's your name?";
                IsHandling = false;
                return;
            }

            _acceptedName = resumeName;
            _nameAlreadyMatched = true;
            _resumeAtCategories = false;
            app.Session.NameInput = resumeName;
            app.NamePage.SetName(resumeName);
            await FinishWithCategoriesAsync(app, speech).ConfigureAwait(true);
            return;
        }

        // Checks the raw text and both stored copies of the name, because the fallback chains
        // below read NamePage.FullName and Session.NameInput.
        var gate = NameSanitizer.SanitizeWithProfanityCheck(rawName);
        if (gate.IsProfane
            || ProfanityFilter.IsProfane(app.NamePage.FullName)
            || ProfanityFilter.IsProfane(app.Session.NameInput))
        {
            // Clearing both stored copies keeps the rejected text from being picked up by a later
            // fallback chain.
            app.NamePage.Clear();
            app.Session.NameInput = string.Empty;
            // The detected language chooses which retry message is shown and spoken.
            var language = LanguageDetector.Instance.Detect(rawName);
            var line = ProfanityFilter.RetryMessage(language);
            app.StatusMessage = line;
            IsHandling = false;
            if (speech != null)
            {
                // A cancelled utterance is ignored. The retry message is already on screen through
                // StatusMessage.
                try
                {
                    await SpeakGuardedAsync(speech, line, resumeListening: true).ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                }
            }

            return;
        }

        // The name is already matched, so there is no second lookup. On the name screen, or in
        // Idle or OptionalPhone, the name is re-derived with _acceptedName as the last fallback
        // and the phone step restarts. In other phases, such as ConfirmName off the name screen,
        // the phone step simply restarts.
        if (_nameAlreadyMatched && NameExtractor.IsUsable(_acceptedName))
        {
            if (app.CurrentState == AppState.InputName
                || _phase == Phase.Idle
                || _phase == Phase.OptionalPhone)
            {
                var phoneName = NameExtractor.Extract(rawName);
                if (!NameExtractor.IsUsable(phoneName))
                {
                    phoneName = NameExtractor.Extract(app.NamePage.FullName);
                }

                if (!NameExtractor.IsUsable(phoneName))
                {
                    phoneName = NameExtractor.Extract(app.Session.NameInput);
                }

                if (!NameExtractor.IsUsable(phoneName))
                {
                    phoneName = _acceptedName;
                }

                _acceptedName = phoneName;
                app.Session.NameInput = phoneName;
                app.NamePage.SetName(phoneName);
                await BeginOptionalPhoneAsync(app, speech).ConfigureAwait(true);
                return;
            }

            // Birthday and Done are past the phone step, so the submit only releases IsHandling.
            if (_phase is Phase.OptionalBirthday or Phase.Done)
            {
                IsHandling = false;
                return;
            }

            await BeginOptionalPhoneAsync(app, speech).ConfigureAwait(true);
            return;
        }

        // Blocks speech handling and the state-change interceptors while matching. The finally
        // clears the flag even if a step throws.
        _busy = true;
        // Stops recognition so spoken input cannot race the typed submit.
        SpeechGuard.Instance.StopListening();

        try
        {
            // Same fallback chain as the resume path, but without _acceptedName, because no name
            // is matched yet.
            var typed = NameExtractor.Extract(rawName);
            if (!NameExtractor.IsUsable(typed))
            {
                typed = NameExtractor.Extract(app.NamePage.FullName);
            }

            if (!NameExtractor.IsUsable(typed))
            {
                typed = NameExtractor.Extract(app.Session.NameInput);
            }

            // No usable name is found, so the guest stays on or returns to InputName, is asked
            // again, and IsHandling is released.
            if (!NameExtractor.IsUsable(typed))
            {
                app.StatusMessage = "What's your name?";
                app.TransitionTo(AppState.InputName, skipVoice: true);
                await SpeakGuardedAsync(speech, "What's your name? You can say it, or type it.", resumeListening: true).ConfigureAwait(true);
                IsHandling = false;
                return;
            }

            // Continue pressed again with the same name while the spelling question waits is the
            // guest's yes.
            if (_phase == Phase.ConfirmName && string.Equals(typed, _pendingName, StringComparison.OrdinalIgnoreCase))
            {
                // Passing the literal "yes" takes the spoken-yes path: the pending name is added
                // to the list once and then accepted.
                await HandleConfirmSpeechAsync(app, speech, "yes").ConfigureAwait(true);
                return;
            }

            // The match result's Name is used in both branches: it is the accepted name when
            // Accepted is true, and otherwise the candidate to confirm.
            var names = NameJsonStore.Instance.GetNames();
            var match = NameMatcher.FindBest(typed, names);
            if (match.Accepted)
            {
                _nameAlreadyMatched = true;
                // addToJson is false because a matched name is already in the list.
                await AcceptNameAndContinueAsync(app, speech, match.Name, addToJson: false).ConfigureAwait(true);
            }
            else
            {
                // An unmatched name becomes the best candidate, which the guest confirms with yes or
                // no, or by pressing Continue again with it.
                _pendingName = match.Name;
                // ConfirmName sends the next recognized speech to HandleConfirmSpeechAsync.
                _phase = Phase.ConfirmName;
                var keyboardText = app.NamePage.FullName?.Trim() ?? string.Empty;
                if (!string.Equals(keyboardText, _pendingName, StringComparison.OrdinalIgnoreCase))
                {
                    app.NamePage.Clear();
                }

                app.Session.NameInput = string.Empty;
                app.TransitionTo(AppState.InputName, skipVoice: true);

                var confirm = "I couldn't find that name. Is the spelling right? Just say yes or no.";
                if (!string.IsNullOrWhiteSpace(keyboardText) && string.Equals(keyboardText, _pendingName, StringComparison.OrdinalIgnoreCase))
                {
                    confirm = $"I have your name as {_pendingName}. Does that sound right?";
                }

                // Recorded so the spoken question is filtered out if the microphone picks it up.
                _lastPrompt = confirm;
                app.StatusMessage = confirm;
                await SpeakGuardedAsync(speech, confirm, resumeListening: true).ConfigureAwait(true);
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Inactivity / keyboard submit while owner session is actually on category kiosk.</summary>
    public void PrepareReturnFromServiceSelection()
    {
        // Clears PipelineComplete so the next name submit is accepted and takes the resume path.
        // Later phases are rewound to Idle, but ConfirmName is kept.
        _resumeAtCategories = true;
        PipelineComplete = false;
        if (_phase is Phase.Done or Phase.OptionalPhone or Phase.OptionalBirthday)
        {
            _phase = Phase.Idle;
        }

        IsHandling = false;
        _busy = false;
    }

    /// <summary>
    /// Does nothing after completion. Otherwise the phone and birthday phases are rewound to Idle,
    /// so the next name submit takes the matched-name branch and restarts the phone step.
    /// </summary>
    public void PrepareReturnToNameEdit()
    {
        if (PipelineComplete)
        {
            return;
        }

        if (_phase is Phase.OptionalPhone or Phase.OptionalBirthday)
        {
            _phase = Phase.Idle;
        }

        IsHandling = false;
        _busy = false;
    }

    private void OnAppPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property changed under the
        // INotifyPropertyChanged convention, so those events are treated like a CurrentState
        // change.
        if (e.PropertyName is not nameof(AppStateViewModel.CurrentState) and not null and not "")
        {
            return;
        }

        if (_app == null)
        {
            return;
        }

        var state = _app.CurrentState;
        if (state is AppState.Greeting or AppState.Idle or AppState.Reset)
        {
            ResetSession();
            return;
        }

        // Owner session from another screen — never hijack.
        if (_app.Session.Route != RouteChoice.ByName)
        {
            return;
        }

        // Follow-up work is queued with BeginInvoke rather than run inline, so this handler
        // returns before the flow calls TransitionTo again.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        // CustomerLookup is replaced with HandleNameSubmitAsync using Session.NameInput.
        if (state == AppState.CustomerLookup && !PipelineComplete)
        {
            dispatcher.BeginInvoke(new Func<Task>(InterceptLegacyLookupAsync), DispatcherPriority.Send);
            return;
        }

        // The 'or' pattern binds before '&&', so !PipelineComplete applies to both states.
        if (state is AppState.ServiceSelection or AppState.Confirmation && !PipelineComplete)
        {
            dispatcher.BeginInvoke(new Func<Task>(BlockPrematureCategoriesAsync), DispatcherPriority.Send);
        }
    }

    /// <summary>
    /// Re-checks the state after dispatch, because the guest may have moved on or another step may
    /// be running.
    /// </summary>
    private async Task InterceptLegacyLookupAsync()
    {
        var app = _app;
        if (app == null || PipelineComplete || _busy)
        {
            return;
        }

        if (app.CurrentState != AppState.CustomerLookup)
        {
            return;
        }

        await HandleNameSubmitAsync(app.Session.NameInput).ConfigureAwait(true);
    }

    /// <summary>
    /// Pulls the guest back from ServiceSelection or Confirmation reached before completion. In
    /// ConfirmName the guest returns to InputName to answer. With a known name, the pending
    /// birthday or phone step resumes. Otherwise the guest returns to InputName.
    /// </summary>
    private async Task BlockPrematureCategoriesAsync()
    {
        var app = _app;
        var speech = _speech;
        if (app == null || speech == null || PipelineComplete || _busy)
        {
            return;
        }

        if (IsSessionAborted(app))
        {
            return;
        }

        IsHandling = true;
        SpeechGuard.Instance.StopListening();

        if (_phase == Phase.ConfirmName)
        {
            app.TransitionTo(AppState.InputName);
            SpeechGuard.Instance.BeginListening();
            return;
        }

        // Name is set — resume at the pending optional step.
        if (_nameAlreadyMatched || NameExtractor.IsUsable(_acceptedName))
        {
            // Covers the case where only the matched flag is set, by taking the name from the
            // session.
            if (!NameExtractor.IsUsable(_acceptedName))
            {
                _acceptedName = NameExtractor.Extract(app.Session.NameInput);
            }

            if (_phase == Phase.OptionalBirthday)
            {
                await BeginOptionalBirthdayAsync(app, speech).ConfigureAwait(true);
                return;
            }

            await BeginOptionalPhoneAsync(app, speech).ConfigureAwait(true);
            return;
        }

        app.TransitionTo(AppState.InputName);
        SpeechGuard.Instance.BeginListening();
    }

    /// <summary>
    /// Entry point for recognizer text. HandleSpeechAsync repeats these checks and adds the busy
    /// and echo filters.
    /// </summary>
    public async Task HandleClientSpeechAsync(string text)
    {
        if (PipelineComplete)
        {
            return;
        }

        if (SpeechGuard.Instance.IgnoreKioskSpeech)
        {
            return;
        }

        await HandleSpeechAsync(text).ConfigureAwait(true);
    }

    private async Task HandleSpeechAsync(string text)
    {
        var app = _app;
        var speech = _speech;
        if (app == null || speech == null || _busy || PipelineComplete)
        {
            return;
        }

        if (SpeechGuard.Instance.IgnoreKioskSpeech)
        {
            return;
        }

        // Drops text that resembles what the kiosk last said or this flow's last prompt.
        if (SpeechGuard.LooksLikeEcho(text, speech.LastSpoken) || SpeechGuard.LooksLikeEcho(text, _lastPrompt))
        {
            return;
        }

        switch (_phase)
        {
            case Phase.ConfirmName:
                await HandleConfirmSpeechAsync(app, speech, text).ConfigureAwait(true);
                break;
            case Phase.OptionalPhone:
                // Phone speech counts only while the phone screen is showing.
                if (app.CurrentState != AppState.InputPhone)
                {
                    return;
                }

                await HandlePhoneSpeechAsync(app, speech, text).ConfigureAwait(true);
                break;
            case Phase.OptionalBirthday:
                await HandleBirthdaySpeechAsync(app, speech, text).ConfigureAwait(true);
                break;
        }
    }

    /// <summary>
    /// IsYes is tested first, so text matching both tests, such as "yes no", counts as yes. Text
    /// matching neither is ignored, and the question stays open.
    /// </summary>
    private async Task HandleConfirmSpeechAsync(AppStateViewModel app, SpeechViewModel speech, string text)
    {
        if (IsYes(text))
        {
            // The candidate is added to the list here, so the accept call passes addToJson false.
            TryAddToJsonOnce(_pendingName);
            _nameAlreadyMatched = true;
            await AcceptNameAndContinueAsync(app, speech, _pendingName, addToJson: false).ConfigureAwait(true);
        }
        else if (IsNo(text))
        {
            // Returns to Idle with every name field cleared, so the next submit is matched from
            // scratch.
            _pendingName = string.Empty;
            _acceptedName = string.Empty;
            _nameAlreadyMatched = false;
            _phase = Phase.Idle;
            app.NamePage.Clear();
            app.Session.NameInput = string.Empty;
            app.StatusMessage = "Sorry, I missed that. What's your name again?";
            await SpeakGuardedAsync(
                speech,
                "Sorry, I missed that. What's your name again?",
                resumeListening: true).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Commits the name to the page and session, and clears any phone. It sets a placeholder
    /// Customer with Id 0, and the birthday step asks only when Session.Customer has an Id above 0.
    /// </summary>
    private async Task AcceptNameAndContinueAsync(
        AppStateViewModel app,
        SpeechViewModel speech,
        string name,
        bool addToJson)
    {
        if (addToJson)
        {
            TryAddToJsonOnce(name);
        }

        _nameAlreadyMatched = true;
        _acceptedName = name;
        _pendingName = string.Empty;
        app.NamePage.SetName(name);
        app.Session.NameInput = name;
        app.Session.Route = RouteChoice.ByName;
        app.Session.PhoneInput = string.Empty;
        app.PhonePage.Clear();
        app.Session.Customer = new Customer { Id = 0, Name = name, Phone = string.Empty };

        await BeginOptionalPhoneAsync(app, speech, name).ConfigureAwait(true);
    }

    /// <summary>
    /// Either TryAdd result marks the session done, so TryAdd is called at most once until
    /// ResetSession.
    /// </summary>
    private void TryAddToJsonOnce(string name)
    {
        if (_jsonUpdatedThisSession)
        {
            return;
        }

        if (NameJsonStore.Instance.TryAdd(name))
        {
            _jsonUpdatedThisSession = true;
        }
        else
        {
            // Already in seed list or persisted earlier — still mark done this session.
            _jsonUpdatedThisSession = true;
        }
    }

    /// <summary>Single welcome + optional phone prompt (name step + phone step may run together).</summary>
    private async Task BeginOptionalPhoneAsync(AppStateViewModel app, SpeechViewModel speech, string? welcomeName = null)
    {
        if (PipelineComplete)
        {
            return;
        }

        _busy = true;
        IsHandling = true;

        try
        {
            _phase = Phase.OptionalPhone;
            SpeechGuard.Instance.StopListening();
            app.PhonePage.Clear();
            app.Session.SkipVoice = true;
            app.TransitionTo(AppState.InputPhone);

            // For example, welcomeName "Ana" gives "Welcome Ana. Phone is optional...". A null or
            // blank name gives the prompt alone.
            var line = string.IsNullOrWhiteSpace(welcomeName)
                ? OptionalPhonePrompt
                : $"Welcome {welcomeName}. {OptionalPhonePrompt}";

            _lastPrompt = line;
            app.StatusMessage = line;
            await SpeakGuardedAsync(speech, line, resumeListening: true).ConfigureAwait(true);
            // The guest may have skipped or submitted during the prompt. SkipVoice is then left to
            // whichever step now owns it.
            if (PipelineComplete
                || _phase != Phase.OptionalPhone
                || app.CurrentState != AppState.InputPhone)
            {
                return;
            }

            app.Session.SkipVoice = false;
        }
        finally
        {
            // SkipVoice is cleared only if the phone step is still current. A later step that set
            // it keeps its own value.
            if (!PipelineComplete && _phase == Phase.OptionalPhone)
            {
                app.Session.SkipVoice = false;
            }

            _busy = false;
        }
    }

    /// <summary>
    /// Typed phone submit, with null treated as empty text for the skip test. Skip words finish as
    /// a walk-in. Text that fails validation is asked for again. A valid number goes on to the
    /// profile and birthday steps.
    /// </summary>
    public async Task HandleOptionalPhoneSubmitAsync(string? phone)
    {
        EnsureStarted(App.Services);
        var app = _app;
        var speech = _speech;
        if (app == null || speech == null)
        {
            return;
        }

        if (PipelineComplete)
        {
            return;
        }

        IsHandling = true;
        _phase = Phase.OptionalPhone;

        try
        {
            // Errors from interrupting speech are ignored. The mute is cleared and listening
            // stopped before the next step speaks.
            speech.Interrupt();
        }
        catch
        {
        }

        SpeechGuard.Instance.ForceClearMute();
        SpeechGuard.Instance.StopListening();

        // For example, "no phone please" contains "no phone" and counts as a skip.
        if (IsSkip(phone ?? string.Empty))
        {
            await FinishWalkInAsync(app, speech).ConfigureAwait(true);
            return;
        }

        if (!PhoneSanitizer.IsValid(phone))
        {
            app.StatusMessage = "I need all ten digits of your phone number. Could you say it again?";
            await SpeakGuardedAsync(speech, "I need all ten digits of your phone number. Could you say it again?", resumeListening: true)
                .ConfigureAwait(true);
            return;
        }

        await ApplyPhoneAndContinueAsync(app, speech, phone!).ConfigureAwait(true);
    }

    private async Task HandlePhoneSpeechAsync(AppStateViewModel app, SpeechViewModel speech, string text)
    {
        if (IsSkip(text))
        {
            try
            {
                speech.Interrupt();
            }
            catch
            {
            }

            SpeechGuard.Instance.ForceClearMute();
            SpeechGuard.Instance.StopListening();
            await FinishWalkInAsync(app, speech).ConfigureAwait(true);
            return;
        }

        // Speech with no digits at all is ignored without a reply. Some digits that fail
        // validation get the re-ask.
        var digits = PhoneSanitizer.Sanitize(text);
        if (PhoneSanitizer.IsValid(digits))
        {
            try
            {
                speech.Interrupt();
            }
            catch
            {
            }

            SpeechGuard.Instance.ForceClearMute();
            SpeechGuard.Instance.StopListening();
            app.PhonePage.SetPhone(digits);
            await ApplyPhoneAndContinueAsync(app, speech, digits).ConfigureAwait(true);
        }
        else if (digits.Length > 0)
        {
            app.StatusMessage = "I need all ten digits of your phone number. Could you say it again?";
            await SpeakGuardedAsync(speech, "I need all ten digits of your phone number. Could you say it again?", resumeListening: true)
                .ConfigureAwait(true);
        }
    }

    private async Task ApplyPhoneAndContinueAsync(AppStateViewModel app, SpeechViewModel speech, string phone)
    {
        if (PipelineComplete)
        {
            return;
        }

        // The number is normalized before it is stored and passed to the profile step. The name
        // falls back to Session.NameInput when _acceptedName is unusable.
        var clean10 = PhoneSanitizer.SanitizeValid(phone);
        var name = NameExtractor.IsUsable(_acceptedName) ? _acceptedName : NameExtractor.Extract(app.Session.NameInput);
        app.Session.PhoneInput = clean10;

        await ProfileCreationOverride.Instance
            .TryCreateOrUpdateAsync(name, clean10, app.Session.Customer)
            .ConfigureAwait(true);

        await BeginOptionalBirthdayAsync(app, speech).ConfigureAwait(true);
    }

    private async Task BeginOptionalBirthdayAsync(AppStateViewModel app, SpeechViewModel speech)
    {
        if (PipelineComplete)
        {
            return;
        }

        if (IsSessionAborted(app))
        {
            return;
        }

        var cust = app.Session.Customer;
        // A birthday is asked only for a customer with a positive Id and a valid phone who has
        // none stored. Every other case goes straight to categories.
        if (cust == null || cust.Id <= 0 || !PhoneSanitizer.IsValid(app.Session.PhoneInput))
        {
            await FinishWithCategoriesAsync(app, speech).ConfigureAwait(true);
            return;
        }

        if (BirthdayCollector.Instance.HasBirthday(cust.Id, cust.Phone))
        {
            await FinishWithCategoriesAsync(app, speech).ConfigureAwait(true);
            return;
        }

        // The epoch is captured before the transition and the prompt, so a reset during either
        // await makes the step return without clearing SkipVoice.
        var epoch = _sessionEpoch;
        _phase = Phase.OptionalBirthday;
        _busy = true;
        IsHandling = true;

        try
        {
            if (epoch != _sessionEpoch || IsSessionAborted(app))
            {
                return;
            }

            SpeechGuard.Instance.StopListening();
            app.BirthdayPage.Reset();
            app.Session.SkipVoice = true;
            app.TransitionTo(AppState.InputBirthday);

            if (epoch != _sessionEpoch || app.CurrentState != AppState.InputBirthday)
            {
                return;
            }

            _lastPrompt = OptionalBirthdayPrompt;
            app.StatusMessage = OptionalBirthdayPrompt;
            await SpeakGuardedAsync(speech, OptionalBirthdayPrompt, resumeListening: true).ConfigureAwait(true);
            if (epoch != _sessionEpoch || PipelineComplete
                || _phase != Phase.OptionalBirthday
                || app.CurrentState != AppState.InputBirthday)
            {
                return;
            }

            app.Session.SkipVoice = false;
        }
        finally
        {
            if (!PipelineComplete && _phase == Phase.OptionalBirthday)
            {
                app.Session.SkipVoice = false;
            }

            _busy = false;
        }
    }

    public async Task HandleBirthdaySubmitAsync(int month, int day)
    {
        EnsureStarted(App.Services);
        var app = _app;
        var speech = _speech;
        if (app == null || speech == null)
        {
            return;
        }

        if (PipelineComplete)
        {
            return;
        }

        // Only month 1 to 12 and day of at least 1 get past here. Other input returns with nothing
        // changed.
        if (month is < 1 or > 12 || day < 1)
        {
            return;
        }

        _phase = Phase.OptionalBirthday;

        IsHandling = true;

        try
        {
            speech.Interrupt();
        }
        catch
        {
        }

        SpeechGuard.Instance.ForceClearMute();
        SpeechGuard.Instance.StopListening();

        var cust = app.Session.Customer;
        // Without a positive customer Id nothing is saved, but the flow still continues to
        // categories.
        if (cust != null && cust.Id > 0)
        {
            BirthdayCollector.Instance.Save(cust.Id, cust.Phone, month, day);
        }

        app.BirthdayPage.SetMonthDay(month, day);
        await FinishWithCategoriesAsync(app, speech).ConfigureAwait(true);
    }

    public async Task SkipBirthdayAsync()
    {
        EnsureStarted(App.Services);
        var app = _app;
        var speech = _speech;
        if (app == null || speech == null)
        {
            return;
        }

        if (PipelineComplete)
        {
            return;
        }

        _phase = Phase.OptionalBirthday;

        IsHandling = true;

        try
        {
            speech.Interrupt();
        }
        catch
        {
        }

        SpeechGuard.Instance.ForceClearMute();
        SpeechGuard.Instance.StopListening();
        await FinishWithCategoriesAsync(app, speech).ConfigureAwait(true);
    }

    /// <summary>
    /// Unparsed speech is ignored, so the birthday question stays open.
    /// </summary>
    private async Task HandleBirthdaySpeechAsync(AppStateViewModel app, SpeechViewModel speech, string text)
    {
        if (IsSkip(text))
        {
            await SkipBirthdayAsync().ConfigureAwait(true);
            return;
        }

        if (!BirthdayCollector.TryParseMonthDay(text, out var month, out var day))
        {
            return;
        }

        app.BirthdayPage.SetMonthDay(month, day);
        await HandleBirthdaySubmitAsync(month, day).ConfigureAwait(true);
    }

    /// <summary>
    /// Clears the phone and replaces Customer with an Id 0 walk-in, so no profile or birthday step
    /// follows.
    /// </summary>
    private async Task FinishWalkInAsync(AppStateViewModel app, SpeechViewModel speech)
    {
        var name = NameExtractor.IsUsable(_acceptedName) ? _acceptedName : NameExtractor.Extract(app.Session.NameInput);
        app.Session.PhoneInput = string.Empty;
        app.Session.Customer = new Customer { Id = 0, Name = name, Phone = string.Empty };
        await FinishWithCategoriesAsync(app, speech).ConfigureAwait(true);
    }

    private async Task FinishWithCategoriesAsync(AppStateViewModel app, SpeechViewModel speech)
    {
        // For example, a repeated call after completion while still on ServiceSelection returns.
        // Once PrepareReturnFromServiceSelection clears PipelineComplete, it runs again.
        if (PipelineComplete && _phase == Phase.Done && app.CurrentState == AppState.ServiceSelection)
        {
            return;
        }

        _busy = true;
        IsHandling = true;

        try
        {
            var name = NameExtractor.IsUsable(_acceptedName) ? _acceptedName : NameExtractor.Extract(app.Session.NameInput);
            if (!NameExtractor.IsUsable(name))
            {
                // "Guest" is used when neither _acceptedName nor Session.NameInput yields a usable
                // name.
                name = "Guest";
            }

            app.Session.NameInput = name;
            app.Session.Route = RouteChoice.ByName;

            // The ticket is awaited before completion is marked. If it throws, the finally clears
            // the flags and PipelineComplete stays false.
            await TicketFlowOverride.Instance.EnsureTicketAsync().ConfigureAwait(true);

            _phase = Phase.Done;
            // Set before TransitionTo(ServiceSelection), so OnAppPropertyChanged does not queue
            // BlockPrematureCategoriesAsync for this transition.
            PipelineComplete = true;

            try
            {
                speech.Interrupt();
            }
            catch
            {
            }

            SpeechGuard.Instance.ForceClearMute();
            SpeechGuard.Instance.StopListening();
            app.Session.SkipVoice = true;
            app.TransitionTo(AppState.ServiceSelection);

            var line = VoicePhrases.ThanksAndPickServices(name);
            _lastPrompt = line;
            app.StatusMessage = line;
            // The category welcome is spoken only if this session can still claim it. Otherwise
            // the flow just resumes listening.
            if (app.Session.TryClaimCategoryWelcome())
            {
                await SpeakGuardedAsync(speech, line, resumeListening: true).ConfigureAwait(true);
            }
            else
            {
                SpeechGuard.Instance.BeginListening();
            }

            app.Session.SkipVoice = false;
        }
        finally
        {
            _busy = false;
            IsHandling = false;
            app.Session.SkipVoice = false;
        }
    }

    /// <summary>
    /// All speech goes through SpeechGuard, which also handles muting and whether listening
    /// resumes.
    /// </summary>
    private static Task SpeakGuardedAsync(SpeechViewModel speech, string line, bool resumeListening)
    {
        return SpeechGuard.Instance.SpeakAsync(speech, line, resumeListening);
    }

    private static bool IsSkip(string text)
    {
        var t = text.Trim().ToLowerInvariant();
        return t is "skip" or "nope" or "pass" or "next" or "no" or "nah" or "continue" or "walk in" or "walk-in"
            || t.Contains("skip", StringComparison.Ordinal)
            || t.Contains("no phone", StringComparison.Ordinal)
            || t.Contains("no birthday", StringComparison.Ordinal)
            || t.Contains("don't", StringComparison.Ordinal)
            || t.Contains("do not", StringComparison.Ordinal)
            || t.Contains("without", StringComparison.Ordinal);
    }

    /// <summary>
    /// For example, "yes it is" matches the word-boundary regex, while "yesterday" matches neither
    /// the exact words nor the regex.
    /// </summary>
    private static bool IsYes(string text)
    {
        var t = text.Trim().ToLowerInvariant();
        return t is "yes" or "yep" or "yup" or "yeah" or "sure" or "okay" or "correct" or "right" or "ok"
            || Regex.IsMatch(t, @"\byes\b")
            || t.Contains("that's right", StringComparison.Ordinal)
            || t.Contains("that is correct", StringComparison.Ordinal);
    }

    /// <summary>
    /// Anything containing "skip" is never treated as no. The regex accepts text starting with
    /// "no", "not" or "nope" as a whole word, unless "number" appears: "not quite" is a no, while
    /// "no my number is" and "nobody" are not.
    /// </summary>
    private static bool IsNo(string text)
    {
        var t = text.Trim().ToLowerInvariant();
        if (t.Contains("skip", StringComparison.Ordinal))
        {
            return false;
        }

        return t is "no" or "nope" or "nah" or "wrong"
            || t.Contains("incorrect", StringComparison.Ordinal)
            || t.Contains("try again", StringComparison.Ordinal)
            || (Regex.IsMatch(t, @"^no(t|pe)?\b") && !t.Contains("number", StringComparison.Ordinal));
    }

    /// <summary>
    /// Steps in flow order: name confirmation, phone, birthday, then Done once categories are
    /// shown.
    /// </summary>
    private enum Phase
    {
        Idle,
        ConfirmName,
        OptionalPhone,
        OptionalBirthday,
        Done
    }
}
