/*
 * Mirrors a speech service's speaking, listening and error state into observable properties for
 * the kiosk UI, and turns recognized text into intents. Property updates are marshalled to the WPF
 * dispatcher through SetOnUi. Recognized text passes a chain of filters before the smart engine
 * gets first chance at it and ProcessIntentAsync parses the rest: the disabled flag, minimum
 * length, barge-in during kiosk speech, echo of the last prompt, and the audio filter.
 * _promptActive is set when a prompt starts and cleared on interrupt or reset, so a barge-in is
 * raised at most once per prompt. Listening restarts after a prompt finishes unless speech is
 * temporarily disabled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SalonCheckin.Models;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.SpeechEngine;
using SalonCheckin.State;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SalonCheckin.ViewModels;

public partial class SpeechViewModel : ObservableObject
{
    private readonly ISpeechService _speech;
    private readonly IServiceCatalogService _catalog;
    private readonly ITechnicianService _technicians;
    private readonly IInactivityService _inactivity;
    private readonly IMotionMonitorService _motionMonitor;

    [ObservableProperty]
    private bool _isSpeaking;
    [ObservableProperty]
    private bool _isListening;
    [ObservableProperty]
    private string _lastHeard = string.Empty;
    [ObservableProperty]
    private string _lastPartial = string.Empty;
    [ObservableProperty]
    private string _lastSpoken = string.Empty;
    [ObservableProperty]
    private bool _isConfigured;
    [ObservableProperty]
    private string _lastError = string.Empty;
    [ObservableProperty]
    private bool _isTemporarilyDisabled;

    /// <summary>
    /// True while a kiosk prompt is in progress; recognized speech arriving then counts as a
    /// barge-in.
    /// </summary>
    private bool _promptActive = false;

    public event EventHandler<SpeechIntent>? IntentRecognized;
    public event EventHandler? BargeInDetected;
    public event EventHandler<string>? SpeechError;

    public SpeechViewModel(ISpeechService speech, IServiceCatalogService catalog, ITechnicianService technicians, IInactivityService inactivity, IMotionMonitorService motionMonitor)
    {
        _speech = speech;
        _catalog = catalog;
        _technicians = technicians;
        _inactivity = inactivity;
        _motionMonitor = motionMonitor;

        // Initial snapshot only; later errors arrive through ErrorOccurred, OnSpeechError and
        // SpeakAsync's finally block.
        IsConfigured = speech.IsConfigured;
        LastError = speech.LastError ?? string.Empty;

        _speech.SpeechRecognizing += OnSpeechRecognizing;
        _speech.SpeechRecognized += OnSpeechRecognized;
        // Inactivity and motion monitoring are paused for the length of the customer's utterance;
        // OnSpeechEnd resumes both.
        _speech.OnSpeechStart += (_, _) =>
        {
            _inactivity.Pause();
            _motionMonitor.Pause();
        };
        _speech.OnSpeechEnd += (_, _) =>
        {
            _inactivity.Resume();
            _motionMonitor.Resume();
        };
        _speech.OnSpeechError += (_, reason) =>
        {
            // Reasons mentioning noise or empty are dropped silently, so a reason of "Empty
            // result" returns here with no message; any other reason, including null, shows a
            // generic message and raises SpeechError with the raw reason.
            if (!string.IsNullOrWhiteSpace(reason) &&
                (reason.Contains("noise", StringComparison.OrdinalIgnoreCase) ||
                 reason.Contains("empty", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            SetOnUi(() => LastError = "I'm having trouble hearing you.");
            SpeechError?.Invoke(this, reason);
        };
        _speech.SpeechStarted += (_, _) =>
        {
            SetOnUi(() =>
            {
                IsSpeaking = true;
                // Mark the prompt as active as soon as TTS starts so a
                // barge-in during the prompt can be detected.
                _promptActive = true;
            });
        };
        _speech.SpeechCompleted += (_, _) =>
        {
            SetOnUi(() =>
            {
                IsSpeaking = false;
                // When TTS completes, listening resumes automatically unless speech is temporarily
                // disabled.
                if (!IsTemporarilyDisabled)
                {
                    StartListening();
                }
            });
        };
        _speech.ListeningStarted += (_, _) => SetOnUi(() => IsListening = true);
        _speech.ListeningStopped += (_, _) => SetOnUi(() => IsListening = false);
        // A blank message is replaced with a fixed fallback, so this event never sets LastError to
        // whitespace.
        _speech.ErrorOccurred += (_, message) => SetOnUi(() => LastError = string.IsNullOrWhiteSpace(message) ? "Speech service is unavailable. Please try again." : message);
    }

    /// <summary>
    /// Runs the action inline when there is no WPF application or the caller is already on the UI
    /// thread. Otherwise it blocks on a synchronous Invoke at Send priority, so the property is
    /// updated by the time this returns.
    /// </summary>
    private static void SetOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }
        dispatcher.Invoke(action, System.Windows.Threading.DispatcherPriority.Send);
    }

    private void OnSpeechRecognizing(object? sender, string partial)
    {
        // Partials are dropped while disabled; on the name-input surface before a route is chosen
        // they are blanked instead of shown.
        if (IsTemporarilyDisabled) return;
        SetOnUi(() =>
        {
            if (IsSilentNameListenSurface())
            {
                LastPartial = string.Empty;
                return;
            }

            LastPartial = partial;
        });
    }

    /// <summary>
    /// This async void handler is awaited by nothing, so it catches everything itself: cancellation
    /// is swallowed, and other failures show a retry message and raise SpeechError.
    /// </summary>
    private async void OnSpeechRecognized(object? sender, string text)
    {
        try
        {
            if (IsTemporarilyDisabled) return;
            // Text under two characters after trimming, such as "a" or " k ", is ignored.
            if (string.IsNullOrWhiteSpace(text) || text.Trim().Length < 2) return;

            SmartSpeechEngine.Instance.EnsureStarted(App.Services);

            // On the route choice or greeting screen, if the guard ignores kiosk speech while
            // nothing is actually being spoken, the guard is told to begin listening again.
            if (SpeechGuard.Instance.IgnoreKioskSpeech &&
                !SpeechGuard.Instance.IsKioskSpeaking &&
                !IsSpeaking &&
                !_speech.IsSpeaking &&
                IsRouteChoiceSurface())
                SpeechGuard.Instance.BeginListening();
            var bargeIn = false;
            // Text heard while the kiosk is speaking continues only if the router treats it as an
            // interrupt candidate; then TTS is cancelled and the guard's mute is cleared before
            // processing goes on.
            if (SpeechGuard.Instance.IsKioskSpeaking || _speech.IsSpeaking || IsSpeaking)
            {
                if (!SalonIntentRouter.Instance.IsInterruptCandidate(text))
                    return;
                // Read before Interrupt, which clears the prompt flag.
                bargeIn = _promptActive;
                try { Interrupt(); } catch { /* best effort */ }
                SpeechGuard.Instance.ForceClearMute();
            }

            // Text resembling the last prompt is dropped unless it is also an interrupt candidate.
            if (SpeechGuard.LooksLikeEcho(text, LastSpoken) &&
                !SalonIntentRouter.Instance.IsInterruptCandidate(text))
                return;

            if (!SalonCheckin.SpeechEngine.AudioFilter.ShouldAcceptRecognizedText(text, LastSpoken, false))
                return;

            // On the silent name surface LastHeard is cleared instead of showing the recognized
            // text.
            if (!IsSilentNameListenSurface())
            {
                SetOnUi(() => LastHeard = text);
            }
            else
            {
                SetOnUi(() => LastHeard = string.Empty);
            }

            // The smart engine gets first refusal; if it reports the text handled, no intent is
            // raised here.
            if (await SmartSpeechEngine.Instance.TryHandleRecognizedAsync(text).ConfigureAwait(true))
            {
                return;
            }

            // Both branches parse the intent; only while the service is still listening can
            // BargeInDetected fire first.
            if (!_speech.IsListening)
            {
                await ProcessIntentAsync(text);
            }
            else
            {
                // A barge-in is speech that cut into a prompt, reported at most once per prompt:
                // Interrupt cleared the flag, and SpeakAsync or the SpeechStarted handler sets it again.
                if (bargeIn)
                {
                    _promptActive = false;
                    BargeInDetected?.Invoke(this, EventArgs.Empty);
                }
                await ProcessIntentAsync(text);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            SetOnUi(() => LastError = "Sorry, I didn't catch that. Say it once more, or use the screen.");
            SpeechError?.Invoke(this, ex.Message);
        }
    }

    /// <summary>
    /// True only in the name-input state while the session has no route chosen; false if the app
    /// state view model can't be resolved.
    /// </summary>
    private static bool IsSilentNameListenSurface()
    {
        var state = App.Services?.GetService(typeof(AppStateViewModel)) as AppStateViewModel;
        if (state?.CurrentState != AppState.InputName) return false;
        return state.Session.Route == RouteChoice.None;
    }

    /// <summary>
    /// False when the app state view model can't be resolved or the state is any other screen.
    /// </summary>
    private static bool IsRouteChoiceSurface()
    {
        var state = App.Services?.GetService(typeof(AppStateViewModel)) as AppStateViewModel;
        return state?.CurrentState is SalonCheckin.State.AppState.RouteChoice or
                                      SalonCheckin.State.AppState.Greeting;
    }

    /// <summary>
    /// LastSpoken is set before speaking so echo checks compare against this prompt, and
    /// _promptActive is set before TTS so an early barge-in is reported. Cancellation is swallowed;
    /// the finally block unmutes the guard, resyncs the flags from the service, and restarts
    /// listening unless disabled.
    /// </summary>
    public async Task SpeakAsync(string text, CancellationToken cancellationToken = default)
    {
        LastSpoken = text;
        _promptActive = true;
        SpeechGuard.Instance.Bind(this, null);
        SpeechGuard.Instance.PauseDuringKioskSpeech();
        SetOnUi(() => IsSpeaking = true);
        try
        {
            await _speech.SpeakAsync(text, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            SpeechGuard.Instance.EndMuteForSpeech();
            SetOnUi(() =>
            {
                IsSpeaking = _speech.IsSpeaking;
                IsListening = _speech.IsListening;
                if (!string.IsNullOrWhiteSpace(_speech.LastError))
                {
                    LastError = _speech.LastError;
                }
            });

            if (!IsTemporarilyDisabled)
            {
                SpeechGuard.Instance.BeginListening();
                StartListening();
            }
        }
    }

    /// <summary>
    /// Clears the prompt flag so a later utterance is not reported as a barge-in, and resumes the
    /// monitors that OnSpeechStart may have paused.
    /// </summary>
    public void CancelSpeech()
    {
        _promptActive = false;
        _speech.CancelSpeech();
        _inactivity.Resume();
        _motionMonitor.Resume();
    }

    /// <summary>
    /// Stops any in-flight TTS. Called on barge-in so the kiosk stops
    /// talking when the customer cuts in.
    /// </summary>
    public void Interrupt()
    {
        CancelSpeech();
    }

    public void StartListening()
    {
        if (IsTemporarilyDisabled) return;
        _speech.StartListening();
    }

    public void StopListening() => _speech.StopListening();

    public void RestartListening()
    {
        if (IsTemporarilyDisabled) return;
        _speech.RestartListening();
    }

    public void ReportSpeechError(string reason) => _speech.ReportSpeechError(reason);

    /// <summary>
    /// The flag is set first, so the StartListening calls made after completion or in SpeakAsync's
    /// finally block do nothing while disabled.
    /// </summary>
    public void DisableTemporarily()
    {
        IsTemporarilyDisabled = true;
        StopListening();
        Interrupt();
    }

    public void EnableSpeech()
    {
        IsTemporarilyDisabled = false;
        StartListening();
    }

    public void StopAll()
    {
        Interrupt();
        StopListening();
    }

    /// <summary>
    /// Uses ForceResume on both monitors and clears the UI flags, but leaves the speech service
    /// alone: it neither cancels TTS nor stops listening.
    /// </summary>
    public void ResetStateMachine()
    {
        _promptActive = false;
        IsTemporarilyDisabled = false;
        _inactivity.ForceResume();
        _motionMonitor.ForceResume();
        SetOnUi(() =>
        {
            IsSpeaking = false;
            IsListening = false;
            LastPartial = string.Empty;
        });
    }

    public void ApplyVoiceSettings(Models.Settings.VoiceSettings voice) => _speech.ApplyVoiceSettings(voice);

    public void UpdateListeningVocabulary(IEnumerable<string> phrases) => _speech.UpdateListeningVocabulary(phrases);

    /// <summary>
    /// Repeats the recognition handler's guards because this method is public. It loads services,
    /// categories and technicians (passing null), refreshes the recognizer vocabulary with their
    /// names plus upsell names, then parses the text against those lists and raises
    /// IntentRecognized.
    /// </summary>
    public async Task ProcessIntentAsync(string text)
    {
        if (IsTemporarilyDisabled) return;
        if (string.IsNullOrWhiteSpace(text)) return;
        if (text.Trim().Length < 2) return;

        if (!IsSilentNameListenSurface())
        {
            SetOnUi(() => LastHeard = text);
        }
        else
        {
            SetOnUi(() => LastHeard = string.Empty);
        }

        var services = await _catalog.GetServicesAsync();
        var categories = await _catalog.GetCategoriesAsync();
        var technicians = await _technicians.GetAvailableTechniciansAsync(null);
        var phrases = categories.Select(c => c.Name)
            .Concat(services.Select(s => s.Name))
            .Concat(technicians.Select(t => t.Name))
            .Concat(UpsellService.Catalog.Select(u => u.Name));

        _speech.UpdateListeningVocabulary(phrases);
        var intent = _speech.ParseIntent(text, services.Select(s => s.Name), technicians.Select(t => t.Name), categories.Select(c => c.Name));
        IntentRecognized?.Invoke(this, intent);
    }
}
