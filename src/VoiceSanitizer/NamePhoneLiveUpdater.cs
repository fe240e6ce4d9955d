/*
 * Turns live speech recognition into on-screen phone digits and names during check-in. Start
 * resolves the view models and speech service, starts NameSanitizer and subscribes to partial and
 * final transcripts. Each transcript goes through ApplyLive, which moves onto the dispatcher and
 * runs the phone update before the name update. _lastPhone and _lastName suppress writes of a
 * value already applied. After a final transcript in InputPhone with the wrong number of digits, a
 * Background-priority pass speaks a re-prompt, throttled to one every three seconds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.Models;
using SalonCheckin.NameDetection;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.SpeechEngine;
using SalonCheckin.State;
using SalonCheckin.ViewModels;
using NameExtractor = SalonCheckin.NameDetection.NameExtractor;
using SpeechGuard = SalonCheckin.SpeechEngine.SpeechGuard;

namespace SalonCheckin.VoiceSanitizer;

/// <summary>
/// Keeps PhonePage / NamePage visual state in sync with live speech.
/// Hooks existing speech + state; uses existing VMs. Safe to call Stop/Start for shutdown.
/// </summary>
public sealed class NamePhoneLiveUpdater
{
    public static NamePhoneLiveUpdater Instance { get; } = new();

    private AppStateViewModel? _app;
    private SpeechViewModel? _speech;
    private ISpeechService? _speechService;
    private bool _started;
    /// <summary>
    /// Set only while the re-prompt is being spoken, so overlapping final transcripts cannot start
    /// a second prompt.
    /// </summary>
    private bool _busy;
    private string _lastName = string.Empty;
    private string _lastPhone = string.Empty;
    /// <summary>
    /// Starting at MinValue means the first invalid-phone prompt is never throttled.
    /// </summary>
    private DateTime _lastInvalidPhonePromptUtc = DateTime.MinValue;

    private NamePhoneLiveUpdater()
    {
    }

    public void Start(IServiceProvider services)
    {
        // If the view model or speech service cannot be resolved, _started stays false, so a later
        // Start call can try again. _speech may be null; name echo checks then see no LastSpoken,
        // and the re-prompt path returns early.
        if (_started)
            return;

        _app = services.GetService<AppStateViewModel>();
        _speech = services.GetService<SpeechViewModel>();
        _speechService = services.GetService<ISpeechService>();

        if (_app == null || _speechService == null)
            return;

        NameSanitizer.Instance.Start(services);

        _started = true;

        _speechService.SpeechRecognizing += OnSpeechRecognizing;
        _speechService.SpeechRecognized += OnSpeechRecognized;
    }

    public void Stop()
    {
        if (!_started)
            return;

        // Only the references and value caches are cleared; _busy and the prompt timestamp keep
        // their values across a restart.
        _started = false;

        if (_speechService != null)
        {
            _speechService.SpeechRecognizing -= OnSpeechRecognizing;
            _speechService.SpeechRecognized -= OnSpeechRecognized;
        }

        _app = null;
        _speech = null;
        _speechService = null;
        _lastName = string.Empty;
        _lastPhone = string.Empty;
    }

    /// <summary>Used when starting a new check-in so we don't block legit same-value updates.</summary>
    public void ResetSessionCaches()
    {
        // Without this, a guest who says the same name or number as the previous session would be
        // ignored by the equality checks.
        _lastName = string.Empty;
        _lastPhone = string.Empty;
    }

    private void OnSpeechRecognizing(object? sender, string partial)
    {
        if (!_started || string.IsNullOrWhiteSpace(partial))
            return;

        ApplyLive(partial, isFinal: false);
    }

    private void OnSpeechRecognized(object? sender, string text)
    {
        if (!_started || string.IsNullOrWhiteSpace(text))
            return;

        // The partial pass and the final pass share the caches, so a final identical to the last
        // partial makes no second write.
        ApplyLive(text, isFinal: true);

        // Keep existing InputPhone callbacks intact; add one defensive retry path.
        // Runs at Background priority so the Send-priority live update from ApplyLive has already
        // applied.
        Application.Current?.Dispatcher?.BeginInvoke(() => OnFinalPhoneValidationAsync(text), DispatcherPriority.Background);
    }

    private void ApplyLive(string text, bool isFinal)
    {
        var app = _app;
        if (app is null)
            return;

        // Not during admin screens.
        if (app.IsAdminMode || app.CurrentState is AppState.AdminLogin)
            return;

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
            return;

        // On the UI thread the updates run synchronously. From a recognizer thread they are queued
        // at Send priority, ahead of the Background validation pass.
        if (dispatcher.CheckAccess())
        {
            TryUpdatePhone(app, text, isFinal);
            TryUpdateName(app, text, isFinal);
        }
        else
        {
            dispatcher.BeginInvoke(() =>
            {
                TryUpdatePhone(app, text, isFinal);
                TryUpdateName(app, text, isFinal);
            }, DispatcherPriority.Send);
        }
    }

    private void TryUpdatePhone(AppStateViewModel app, string text, bool isFinal)
    {
        // Text that does not look like a phone utterance is still processed in Listening,
        // RouteChoice and InputPhone. In the other listed states it must look like a phone number.
        if (!PhoneSanitizer.LooksLikePhoneUtterance(text) &&
            app.CurrentState is not (AppState.Listening or AppState.RouteChoice or AppState.InputPhone))
            return;

        var cleaned = PhoneSanitizer.Sanitize(text);
        if (cleaned.Length == 0)
            return;

        switch (app.CurrentState)
        {
            case AppState.Greeting:
            case AppState.Listening:
            case AppState.RouteChoice:
            case AppState.InputPhone:
            case AppState.InputName:
            case AppState.CustomerLookup:
            case AppState.ServiceSelection:
                // Ordinal comparison means each growing partial, such as "555" then "5551", is
                // written to the page.
                if (!string.Equals(cleaned, _lastPhone, StringComparison.Ordinal))
                {
                    _lastPhone = cleaned;
                    app.PhonePage.SetPhone(cleaned);
                }

                // The page may show incomplete digits, but Session.PhoneInput receives only a
                // number that passes IsValid.
                if (PhoneSanitizer.IsValid(cleaned))
                    app.Session.PhoneInput = cleaned;
                break;
        }
    }

    /// <summary>
    /// Update NamePage + session without stomping scans/QR or non-name capture states.
    /// </summary>
    private void TryUpdateName(AppStateViewModel app, string text, bool isFinal)
    {
        // Echo / ambiguity guard
        var speech = _speech;
        // Any transcript heard while the kiosk is speaking, or while kiosk speech is flagged to be
        // ignored, is dropped, so the kiosk's own voice never becomes a name.
        if (speech?.IsSpeaking == true || (_speechService?.IsSpeaking ?? false) || (SpeechGuard.Instance.IsKioskSpeaking || SpeechGuard.Instance.IgnoreKioskSpeech))
            return;

        if (NameExtractor.LooksLikeKioskPrompt(text))
            return;

        if (AudioFilter.IsTextEcho(text, speech?.LastSpoken) || !AudioFilter.ShouldAcceptRecognizedText(text, speech?.LastSpoken, false))
            return;

        // Phone-first final transcripts must not invent names
        if (PhoneSanitizer.Sanitize(text).Length >= 7 && !LooksLikeNameUtterance(text) && app.CurrentState != AppState.InputName)
            return;

        // Only operate in name-relevant or neutral states
        if (!LooksLikeNameUtterance(text) && app.CurrentState != AppState.InputName)
            return;

        var cleaned = NameSanitizer.Sanitize(text);
        if (!NameSanitizer.IsValidPersonName(cleaned) || !NameExtractor.IsUsable(cleaned))
        {
            // A rejected final utterance clears the page only in InputName and only when the
            // current FullName is itself not a valid name, so a good typed name survives.
            if (isFinal && app.CurrentState == AppState.InputName && LooksLikeNameUtterance(text) && !NameSanitizer.IsValidPersonName(app.NamePage.FullName))
                app.NamePage.SetName(string.Empty);
            return;
        }

        // Never replace a real name with a different spoken name while the guest is typing.
        if (NameExtractor.IsUsable(app.NamePage.FullName) &&
            !LooksLikeNameUtterance(text) &&
            !string.Equals(cleaned, app.NamePage.FullName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The comparison ignores case, so "ana" after "Ana" makes no second write.
        if (string.Equals(cleaned, _lastName, StringComparison.OrdinalIgnoreCase))
            return;

        _lastName = cleaned;
        app.NamePage.SetName(cleaned);
        app.Session.NameInput = cleaned;
    }

    private async Task OnFinalPhoneValidationAsync(string text)
    {
        var app = _app;
        var speech = _speech;
        if (app == null || speech == null || _busy)
            return;

        if (app.CurrentState != AppState.InputPhone)
            return;

        // Ends when not in InputPhone, when the digits are empty, or when they already reach
        // RequiredLength. Only a partial or overlong number is re-prompted.
        if (!PhoneSanitizer.LooksLikePhoneUtterance(text) && PhoneSanitizer.Sanitize(text).Length == 0)
            return;

        var cleaned = PhoneSanitizer.Sanitize(text);
        if (cleaned.Length == PhoneSanitizer.RequiredLength)
            return;
        if (cleaned.Length == 0)
            return;

        // The timestamp is set before speaking, so a second final within three seconds is
        // throttled even while the first prompt is still playing.
        if ((DateTime.UtcNow - _lastInvalidPhonePromptUtc).TotalSeconds < 3)
            return;
        _lastInvalidPhonePromptUtc = DateTime.UtcNow;

        _busy = true;
        try
        {
            const string guidance = "I need all ten digits of your phone number. Could you say it again?";
            app.StatusMessage = guidance;
            try
            {
                // ConfigureAwait(true) resumes on the dispatcher, so StartListening and the _busy
                // reset run on the UI thread. A cancelled prompt still restarts listening.
                await speech.SpeakAsync(guidance, CancellationToken.None).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
            }
            speech.StartListening();
        }
        finally
        {
            _busy = false;
        }
    }

    private static bool LooksLikeNameUtterance(string text)
    {
        if (NameExtractor.LooksLikeKioskPrompt(text))
            return false;

        var lower = text.Trim().ToLowerInvariant();
        if (lower.Contains("my name", StringComparison.Ordinal) ||
            lower.Contains("i am ", StringComparison.Ordinal) ||
            lower.Contains("i'm ", StringComparison.Ordinal) ||
            lower.Contains("this is ", StringComparison.Ordinal) ||
            lower.Contains("name is", StringComparison.Ordinal) ||
            lower.Contains("check in for", StringComparison.Ordinal) ||
            lower.Contains("check in under", StringComparison.Ordinal) ||
            lower.Contains("me llamo", StringComparison.Ordinal) ||
            lower.Contains("mi nombre", StringComparison.Ordinal))
        {
            return !NameExtractor.LooksLikeKioskPrompt(text);
        }

        // Don't treat long digit strings as a "name" via the name-extractor heuristic.
        if (PhoneSanitizer.Sanitize(text).Length >= 7)
            return false;
        return NameExtractor.IsUsable(NameExtractor.Extract(text));
    }
}
