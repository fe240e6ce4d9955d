/*
 * Intercepts speech-to-text results while the name-input page is active, sanitizes them, matches
 * them against the names from NameJsonStore, and passes accepted or usable names to
 * NameDetectionOverride.HandleNameSubmitAsync. Start binds the view models and listens for state
 * changes. TryProcessSilentAsync returns false when the caller should run the full name pipeline
 * itself and true when the text was consumed or deliberately dropped. Per-session flags reset when
 * the app returns to Idle, Greeting or Reset. A two-second rejection memory suppresses the same
 * unmatched name when it is heard again.
 */
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.Models;
using SalonCheckin.NameDetection;
using SalonCheckin.SpeechEngine.Language;
using SalonCheckin.State;
using SalonCheckin.ViewModels;

namespace SalonCheckin.SpeechEngine;

/// <summary>
/// Silent companion to <see cref="NameDetectionOverride"/>: validates names recognized by STT against the
/// stored name list and hands accepted matches over to it.
/// </summary>
public sealed class BackgroundNameListener
{
    public static BackgroundNameListener Instance { get; } = new();

    private AppStateViewModel? _app;
    private SpeechViewModel? _speech;
    private bool _started;
    /// <summary>
    /// Set across the awaited submit so that overlapping calls are swallowed rather than submitting
    /// twice.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Once a match is accepted, later text is swallowed until a reset state clears this.
    /// </summary>
    private bool _matchAcceptedThisSession;
    /// <summary>
    /// Together with _lastRejectedUtc, this remembers the last unmatched name so a repeat within
    /// two seconds is ignored.
    /// </summary>
    private string _lastRejected = string.Empty;
    private DateTime _lastRejectedUtc = DateTime.MinValue;

    private BackgroundNameListener() { }

    public void Start(IServiceProvider services)
    {
        // If either view model is missing, the method returns without marking itself started, so a
        // later call can try again.
        if (_started)
            return;
        _app = services.GetService<AppStateViewModel>();
        _speech = services.GetService<SpeechViewModel>();
        if (_app is null || _speech is null)
            return;

        // Loads the name list before any matching and binds the speech guard used for muting and
        // speaking.
        NameJsonStore.Instance.Reload();
        SpeechGuard.Instance.Bind(_speech, _app);
        _started = true;
        _app.PropertyChanged += OnAppPropertyChanged;
    }

    public void Stop()
    {
        if (!_started)
            return;
        _started = false;
        if (_app is not null)
            _app.PropertyChanged -= OnAppPropertyChanged;
        _app = null;
        _speech = null;
        _matchAcceptedThisSession = false;
    }

    private void OnAppPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AppStateViewModel.CurrentState))
            return;
        if (_app is null)
            return;

        var state = _app.CurrentState;
        // Starts a fresh session; the rejection time is left, but with an empty name no repeat can
        // match it.
        if (state is AppState.Idle or AppState.Greeting or AppState.Reset)
        {
            _matchAcceptedThisSession = false;
            _lastRejected = string.Empty;
        }
    }

    /// <summary>
    /// Returns true when STT heard a name (or at least a name-like utterance) and was handled silently
    /// in the background — <see cref="NameDetectionOverride"/> should still run its full pipeline when this returns false.
    /// </summary>
    public async Task<bool> TryProcessSilentAsync(string rawText)
    {
        // Later steps use these locals rather than the fields, which Stop sets to null.
        var app = _app;
        var speech = _speech;
        if (app is null || speech is null)
            return false;
        if (!_started)
            return false;
        if (!IsNameInputPage(app))
            return false;
        if (NameDetectionOverride.PipelineComplete)
            return false;
        if (NameDetectionOverride.IsHandling)
            return false;
        // Returns true from here on, so the text is swallowed instead of falling through to the
        // full pipeline.
        if (_busy || _matchAcceptedThisSession)
            return true;
        if (SpeechGuard.Instance.IsKioskSpeaking || speech.IsSpeaking)
            return true;

        if (NameExtractor.LooksLikeKioskPrompt(rawText))
            return true;

        // QR, phone and start intents return false so the main pipeline can handle them.
        var intent = IntentRouter.ParseCheckInMethod(rawText);
        if (intent is CheckInMethodIntent.Qr or CheckInMethodIntent.Phone or CheckInMethodIntent.Start)
            return false;

        if (!AudioFilter.ShouldAcceptRecognizedText(rawText, speech.LastSpoken, speech.IsSpeaking))
            return true;

        var prof = SalonCheckin.SpeechEngine.Sanitizers.NameSanitizer.SanitizeWithProfanityCheck(rawText);
        // Profane input clears the name field and speaks a retry message in the detected language;
        // a cancelled speech is ignored.
        if (prof.IsProfane)
        {
            var lang = LanguageDetector.Instance.Detect(rawText);
            app.NamePage.Clear();
            app.Session.NameInput = string.Empty;
            var retry = SalonCheckin.SpeechEngine.Filters.ProfanityFilter.RetryMessage(lang);
            app.StatusMessage = retry;
            try
            {
                await SpeechGuard.Instance.SpeakAsync(speech, retry, autoRestart: true).ConfigureAwait(true);
            }
            catch (OperationCanceledException) { }
            return true;
        }

        var spoken = prof.CleanName;
        // When the profanity check leaves no clean name, the plain sanitizer is used instead.
        if (string.IsNullOrWhiteSpace(spoken))
            spoken = SalonCheckin.SpeechEngine.Sanitizers.NameSanitizer.Sanitize(rawText);
        if (!SalonCheckin.SpeechEngine.Sanitizers.NameSanitizer.IsValid(spoken))
            return true;

        // A name rejected at time t is ignored if heard again at t+1.5 seconds, but matched again
        // at t+2.5 seconds.
        if (string.Equals(spoken, _lastRejected, StringComparison.OrdinalIgnoreCase)
            && (DateTime.UtcNow - _lastRejectedUtc).TotalSeconds < 2)
            return true;

        var candidates = NameJsonStore.Instance.GetNames();
        var result = NameMatcher.FindBest(spoken, candidates);
        // A match must be both accepted and at or above AcceptThreshold.
        if (!result.Accepted || result.Score < NameMatcher.AcceptThreshold)
        {
            _lastRejected = spoken;
            _lastRejectedUtc = DateTime.UtcNow;
            // Unusable or prompt-like text is only recorded as rejected and swallowed.
            if (NameExtractor.IsUsable(spoken) && !NameExtractor.LooksLikeKioskPrompt(rawText))
            {
                // An unmatched but usable name fills the name field and goes to the name flow as a
                // typed one does, which asks whether the spelling is right.
                app.NamePage.SetName(spoken);
                app.Session.NameInput = spoken;
                NameDetectionOverride.Instance.EnsureStarted(App.Services);
                await NameDetectionOverride.Instance.HandleNameSubmitAsync(spoken).ConfigureAwait(true);
            }

            return true;
        }

        _busy = true;
        try
        {
            _matchAcceptedThisSession = true;
            // Mute is paired with EndMuteForSpeech in finally, so it is lifted even if the submit
            // throws.
            SpeechGuard.Instance.BeginMuteForSpeech();
            app.NamePage.SetName(result.Name);
            app.Session.NameInput = result.Name;
            app.Session.Route = RouteChoice.ByName;
            app.StatusMessage = "Welcome " + result.Name;

            NameDetectionOverride.Instance.EnsureStarted(App.Services);
            await NameDetectionOverride.Instance.HandleNameSubmitAsync(result.Name).ConfigureAwait(true);
            return true;
        }
        finally
        {
            SpeechGuard.Instance.EndMuteForSpeech();
            _busy = false;
        }
    }

    public static bool IsNameInputPage(AppStateViewModel app)
    {
        // Only the InputName state with route ByName, None or ByPhone counts as the name page.
        var onName = app.CurrentState == AppState.InputName;
        if (onName)
        {
            var route = app.Session.Route;
            onName = route == RouteChoice.ByName || route == RouteChoice.None
                     || route == RouteChoice.ByPhone;
        }

        return onName;
    }
}
