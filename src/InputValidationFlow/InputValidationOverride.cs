/*
 * Gates the check-in flow through a shared singleton. Once Start hooks state changes, entering a
 * capture state clears the gate flag and session caches, while entering lookup, service, upsell,
 * technician or confirmation queues EnforceProfileGateAsync on the dispatcher. That method yields
 * to active voice overrides and unfinished route pipelines and copies page input into the session.
 * It then lets the flow pass, starts birthday collection, or sends the kiosk back to name or phone
 * entry with a spoken prompt. During a redirect, voice and listening are switched off and restored
 * afterwards.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.BirthdayFlow;
using SalonCheckin.Models;
using SalonCheckin.NameDetection;
using SalonCheckin.PhoneCheckInFlow;
using SalonCheckin.PhoneDetection;
using SalonCheckin.ViewModels;
using SalonCheckin.State;
using SalonCheckin.VoiceSanitizer;
using System.Windows;

namespace SalonCheckin.InputValidationFlow;

/// <summary>
/// Enforces name + phone (name only on the by-name route) before
/// lookup/service/upsell/confirm.
/// </summary>
public sealed class InputValidationOverride
{
    /// <summary>
    /// There is one shared instance; the private constructor prevents others, and Start and Stop
    /// switch it on and off.
    /// </summary>
    public static InputValidationOverride Instance { get; } = new();

    private const string NeedBothPrompt =
        "I still need your name and a valid phone number before we continue.";

    private const string NeedNamePrompt = "What's your name?";

    private AppStateViewModel? _app;
    private SpeechViewModel? _speech;
    private bool _started;
    /// <summary>
    /// True while a redirect is speaking and transitioning, so any gate run queued in the meantime
    /// returns at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set when this class has redirected or started birthday collection; cleared when the flow
    /// passes, when a capture state is entered, or by Stop.
    /// </summary>
    private bool _gateActive;

    private InputValidationOverride() { }

    public void Start(IServiceProvider services)
    {
        // A repeated call is ignored. If either view model cannot be resolved, the method returns
        // before marking itself started, so a later call can retry.
        if (_started)
            return;

        _app = services.GetService<AppStateViewModel>();
        _speech = services.GetService<SpeechViewModel>();
        if (_app == null || _speech == null)
            return;

        // Sanitizer / validation layers.
        NameSanitizer.Instance.Start(services);
        NamePhoneLiveUpdater.Instance.Start(services);

        // Profile / other overrides
        BirthdayCollector.Instance.Start(services);

        _started = true;
        // The handler subscribes only after the helpers are started and the flag is set.
        _app.PropertyChanged += OnAppPropertyChanged;
    }

    public void Stop()
    {
        if (!_started)
            return;

        // Drops the subscription and the references and clears both flags; a later Start resolves
        // the services again.
        _started = false;
        if (_app != null)
            _app.PropertyChanged -= OnAppPropertyChanged;
        _app = null;
        _speech = null;
        _busy = false;
        _gateActive = false;
    }

    private void OnAppPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name signals that every property may have changed, so it is
        // handled like a CurrentState change.
        if (e.PropertyName != nameof(AppStateViewModel.CurrentState)
            && !string.IsNullOrEmpty(e.PropertyName))
            return;

        if (_app == null)
            return;

        var state = _app.CurrentState;

        // Idle, greeting, reset and input states count as capture states, where the gate never
        // acts.
        if (state is AppState.Idle or AppState.Greeting or AppState.Reset
            or AppState.InputName or AppState.InputPhone)
        {
            _gateActive = false;
            // Capture changed state → non-current caches must drop.
            NamePhoneLiveUpdater.Instance.ResetSessionCaches();
            return;
        }

        if (state is AppState.CustomerLookup
            or AppState.ServiceSelection
            or AppState.UpsellSelection
            or AppState.TechnicianSelection
            or AppState.Confirmation)
        {
            var disp = Application.Current?.Dispatcher;
            if (disp == null)
                return;

            // Queued at Send, the highest dispatcher priority, so the check runs after this
            // notification returns but ahead of other pending work; the returned operation is
            // discarded.
            _ = disp.BeginInvoke(new Func<Task>(EnforceProfileGateAsync), DispatcherPriority.Send);
        }
    }

    private async Task EnforceProfileGateAsync()
    {
        // The fields are copied to locals, so a Stop during an await cannot null them under the
        // running check.
        var app = _app;
        var speech = _speech;
        if (app == null || speech == null)
            return;

        if (_busy)
            return;

        // Voice overrides own their flows — never redirect mid-capture.
        if (NameDetectionOverride.IsHandling)
            return;
        if (PhoneDetectionOverride.IsHandling)
            return;

        // Phone route: the phone pipeline owns capture until it completes.
        if (app.Session.Route == RouteChoice.ByPhone && !PhoneDetectionOverride.PipelineComplete)
            return;
        // On the phone route, a finished pipeline passes here before any name or phone test.
        if (app.Session.Route == RouteChoice.ByPhone
            && PhoneDetectionOverride.PipelineComplete)
        {
            _gateActive = false;
            return;
        }

        // Name route: wait until the name pipeline completes.
        if (app.Session.Route == RouteChoice.ByName
            && !NameDetectionOverride.PipelineComplete)
        {
            return;
        }

        // Runs first so that the checks below see sanitized page input already copied into the
        // session.
        SyncSessionFromPages(app);

        var hasName = HasValidName(app);
        var hasPhone = HasValidPhone(app);
        // By-name route: phone is optional.
        var byNameOptionalPhone = IsByNameOptionalPhone(app);

        // At CustomerLookup a missing name always redirects, but a missing phone redirects only
        // off the by-name route; for example, by-name with a name and no phone passes.
        if (app.CurrentState == AppState.CustomerLookup
            && (!hasName || (!hasPhone && !byNameOptionalPhone)))
        {
            await RedirectForMissingAsync(app, speech, hasName, hasPhone, byNameOptionalPhone).ConfigureAwait(true);
            return;
        }

        // CustomerLookup with enough input ends here, as does any state outside these four.
        if (app.CurrentState is not (AppState.ServiceSelection
            or AppState.UpsellSelection
            or AppState.TechnicianSelection
            or AppState.Confirmation))
        {
            return;
        }

        // By-name walk-ins with a finished name pipeline pass the gate.
        if (byNameOptionalPhone && NameDetectionOverride.PipelineComplete)
        {
            _gateActive = false;
            return;
        }

        if (app.Session.Route == RouteChoice.ByName
            && !NameDetectionOverride.PipelineComplete)
        {
            return;
        }

        if (hasName && hasPhone)
        {
            if (app.Session.Route == RouteChoice.ByPhone
                || PhoneCheckInOverride.IsHandling
                || PhoneDetectionOverride.IsHandling
                || PhoneDetectionOverride.PipelineComplete)
            {
                _gateActive = false;
                return;
            }

            // The by-name and QR routes pass without the birthday step.
            if (app.Session.Route is RouteChoice.ByName or RouteChoice.ByQr)
            {
                _gateActive = false;
                return;
            }

            // On any other route at ServiceSelection, a saved customer (Id above zero) with no
            // stored birthday starts collection, unless collection is already running.
            if (app.CurrentState == AppState.ServiceSelection
                && app.Session.Customer is { Id: > 0 }
                && !BirthdayCollector.Instance.IsCollecting
                && !BirthdayCollector.Instance.HasBirthday(
                    app.Session.Customer.Id,
                    app.Session.Customer.Phone))
            {
                // Voice is interrupted and muted while the collector runs; its callback clears the
                // flag, unmutes, and restarts listening while ignoring any listening error.
                _gateActive = true;
                speech.Interrupt();
                app.Session.SkipVoice = true;
                BirthdayCollector.Instance.BeginCollect(app.Session.Customer, () =>
                {
                    _gateActive = false;
                    app.Session.SkipVoice = false;
                    try
                    {
                        speech.StartListening();
                    }
                    catch { /* best-effort */ }
                });
                return;
            }

            _gateActive = false;
            return;
        }

        // If we already redirected for a gate, do not redirect again.
        if (_gateActive
            && app.CurrentState is AppState.InputName or AppState.InputPhone)
        {
            return;
        }

        // This point is reached with a name or phone missing in a post-lookup state, on a route
        // other than by-name.
        await RedirectForMissingAsync(app, speech, hasName, hasPhone, byNameOptionalPhone).ConfigureAwait(true);
    }

    /// <summary>
    /// Only the by-name route treats the phone as optional; every other route, QR included,
    /// requires it.
    /// </summary>
    private static bool IsByNameOptionalPhone(AppStateViewModel app)
        => app.Session.Route == RouteChoice.ByName;

    private async Task RedirectForMissingAsync(
        AppStateViewModel app,
        SpeechViewModel speech,
        bool hasName,
        bool hasPhone,
        bool byNameWalkIn = false)
    {
        // _busy is released and voice and listening restored in finally, so a faulted speech call
        // or transition cannot lock the gate or leave the kiosk's voice off.
        _busy = true;
        _gateActive = true;
        try
        {
            speech.Interrupt();
            app.Session.SkipVoice = true;

            // Examples: no name and no phone off the by-name route gives the both-prompt; no name
            // on the by-name route gives the name-only prompt here; no name with a phone on
            // another route takes the next branch.
            if (!hasName && (byNameWalkIn || !hasPhone))
            {
                var prompt = byNameWalkIn ? NeedNamePrompt : NeedBothPrompt;
                app.StatusMessage = prompt;
                await SpeakAsync(speech, prompt).ConfigureAwait(true);
                app.NamePage.Clear();
                app.TransitionTo(AppState.InputName);
            }
            else if (!hasName)
            {
                app.StatusMessage = NeedNamePrompt;
                await SpeakAsync(speech, NeedNamePrompt).ConfigureAwait(true);
                app.NamePage.Clear();
                app.TransitionTo(AppState.InputName);
            }
            else
            {
                // The name is present here, so the by-name route only clears the flag and speaks
                // no prompt, while the finally block still restores voice and listening.
                if (byNameWalkIn)
                {
                    // Walk-in by name: name is satisfied; phone is
                    // optional. Never clear phone or bounce to InputPhone.
                    _gateActive = false;
                }
                else
                {
                    const string phonePrompt = "I need all ten digits of your phone number. Could you say it again?";
                    app.StatusMessage = phonePrompt;
                    await SpeakAsync(speech, phonePrompt).ConfigureAwait(true);
                    // The phone page is cleared only when the session phone fails validation.
                    if (!PhoneSanitizer.IsValid(app.Session.PhoneInput))
                        app.PhonePage.Clear();
                    app.TransitionTo(AppState.InputPhone);
                }
            }
        }
        finally
        {
            _busy = false;
            app.Session.SkipVoice = false;
            speech.StartListening();
        }
    }

    private static void SyncSessionFromPages(AppStateViewModel app)
    {
        // A valid sanitized page name overwrites the session name. A non-blank invalid page name
        // empties the session name only if that name is also invalid. A blank page leaves the
        // session unchanged.
        var fromPage = NameSanitizer.Sanitize(app.NamePage.FullName);
        if (NameSanitizer.IsValidPersonName(fromPage))
        {
            app.Session.NameInput = fromPage;
        }
        else if (!string.IsNullOrWhiteSpace(app.NamePage.FullName)
            && !NameSanitizer.IsValidPersonName(app.Session.NameInput))
        {
            // Page still holds garbage — do not copy into session.
            app.Session.NameInput = string.Empty;
        }

        // A valid sanitized page number overwrites the session phone; otherwise an invalid session
        // value is emptied unless its sanitized form has exactly the required length.
        var phonePage = PhoneSanitizer.Sanitize(app.PhonePage.PhoneNumber);
        if (PhoneSanitizer.IsValid(phonePage))
        {
            app.Session.PhoneInput = phonePage;
        }
        else if (!PhoneSanitizer.IsValid(app.Session.PhoneInput))
        {
            var raw = PhoneSanitizer.Sanitize(app.Session.PhoneInput);
            if (raw.Length != PhoneSanitizer.RequiredLength)
                app.Session.PhoneInput = string.Empty;
        }

        // Fill placeholder customer fields from verified session input.
        if (app.Session.Customer != null)
        {
            // The customer's name is replaced only when it is blank or a placeholder, and the
            // phone only when the stored one is invalid, so usable customer values stay.
            if (NameSanitizer.IsValidPersonName(app.Session.NameInput)
                && IsPlaceholderName(app.Session.Customer.Name))
                app.Session.Customer.Name = app.Session.NameInput;

            if (PhoneSanitizer.IsValid(app.Session.PhoneInput)
                && !PhoneSanitizer.IsValid(app.Session.Customer.Phone))
                app.Session.Customer.Phone = PhoneSanitizer.SanitizeValid(app.Session.PhoneInput);
        }
    }

    /// <summary>
    /// Any one source is enough, tried in order: session input, then the name page, then the
    /// looked-up customer.
    /// </summary>
    private static bool HasValidName(AppStateViewModel app)
    {
        if (NameSanitizer.IsValidPersonName(app.Session.NameInput) && !IsPlaceholderName(app.Session.NameInput))
            return true;
        if (NameSanitizer.IsValidPersonName(app.NamePage.FullName) && !IsPlaceholderName(app.NamePage.FullName))
            return true;
        if (app.Session.Customer != null
            && NameSanitizer.IsValidPersonName(app.Session.Customer.Name)
            && !IsPlaceholderName(app.Session.Customer.Name))
            return true;
        return false;
    }

    /// <summary>
    /// Uses the same three sources as the name check, with no placeholder test for phones.
    /// </summary>
    private static bool HasValidPhone(AppStateViewModel app)
    {
        if (PhoneSanitizer.IsValid(app.Session.PhoneInput))
            return true;
        if (PhoneSanitizer.IsValid(app.PhonePage.PhoneNumber))
            return true;
        if (app.Session.Customer != null && PhoneSanitizer.IsValid(app.Session.Customer.Phone))
            return true;
        return false;
    }

    /// <summary>
    /// Blank counts as a placeholder, as do "Guest", "Unknown", "Customer" and any name starting
    /// with "Customer " (for example "Customer 12"), all compared without regard to case.
    /// </summary>
    private static bool IsPlaceholderName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return true;
        var n = name.Trim();
        return n.Equals("Guest", StringComparison.OrdinalIgnoreCase)
            || n.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            || n.Equals("Customer", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("Customer ", StringComparison.OrdinalIgnoreCase);
    }

    private static async Task SpeakAsync(SpeechViewModel speech, string line)
    {
        // Only cancellation is swallowed, so an interrupted line still lets the redirect continue;
        // any other error propagates to the caller's finally block.
        try
        {
            await speech.SpeakAsync(line).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Navigation / interrupt.
        }
    }

}
