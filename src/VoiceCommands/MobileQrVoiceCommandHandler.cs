/*
 * Listens for recognized speech and opens the QR scanner when an utterance counts as a mobile or
 * QR check-in request while the app is idle, greeting or choosing a route. Start resolves the
 * speech service and app state from the service provider, subscribes to recognition events and
 * adds the check-in phrases to the listening vocabulary, and Stop undoes this. Each accepted
 * utterance passes a busy flag and a 2.5-second debounce, then runs on the UI dispatcher. There
 * the assistant speaks a prompt, and then either the scan override service or the app's QR route
 * with a live camera scan takes over. ActivateFromEngineAsync enters the same activation path
 * directly.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.Helpers;
using SalonCheckin.QrScanner;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.State;
using SalonCheckin.ViewModels;

namespace SalonCheckin.VoiceCommands;

/// <summary>
/// Active listening: recognizes mobile / QR check-in commands and activates the unified QR scanner.
/// </summary>
public sealed partial class MobileQrVoiceCommandHandler
{
    public static MobileQrVoiceCommandHandler Instance { get; } = new();

    /// <summary>Extra phrases for the listening vocabulary so common spoken check-in requests are recognized.</summary>
    private static readonly string[] VocabularyPhrases =
    {
        "I want to check in by mobile",
        "I want to check in by mobile QR code",
        "I want to check in by QR",
        "mobile check-in",
        "mobile check in",
        "scan my QR",
        "scan my QR code",
        "scan my mobile QR code",
        "QR check-in",
        "QR code check-in",
        "check in with QR",
        "check in by QR",
        "check in by mobile",
    };

    private ISpeechService? _speechService;
    private SpeechViewModel? _speechUi;
    private AppStateViewModel? _app;
    private bool _started;
    private bool _busy;
    /// <summary>
    /// Time of the last activation. MinValue lets the first command through the debounce.
    /// Engine-triggered activations also set it, so a spoken command right after one of them is
    /// ignored.
    /// </summary>
    private DateTime _lastActivateUtc = DateTime.MinValue;

    private MobileQrVoiceCommandHandler()
    {
    }

    public void Start(IServiceProvider services)
    {
        if (_started)
            return;

        _speechService = services.GetService<ISpeechService>();
        _speechUi = services.GetService<SpeechViewModel>();
        _app = services.GetService<AppStateViewModel>();
        // Without the speech service or app state the handler stays unstarted, so a later Start or
        // EnsureStarted call can retry the resolution.
        if (_speechService is null || _app is null)
            return;

        _started = true;
        _speechService.SpeechRecognized += OnSpeechRecognized;
        // A failure here is swallowed; the handler stays started and subscribed.
        try
        {
            _speechService.UpdateListeningVocabulary(VocabularyPhrases);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Starts the handler if it is not running yet, otherwise fills in services that were not available
    /// when <see cref="Start"/> ran.
    /// </summary>
    public void EnsureStarted(IServiceProvider? services)
    {
        if (services is null)
            return;

        if (!_started)
        {
            Start(services);
            return;
        }

        // Only references that are still missing are filled; the speech service and its
        // subscription stay as Start set them.
        _speechUi ??= services.GetService<SpeechViewModel>();
        _app ??= services.GetService<AppStateViewModel>();
    }

    public Task ActivateFromEngineAsync()
    {
        EnsureStarted(App.Services);
        _lastActivateUtc = DateTime.UtcNow;
        return ActivateQrFromVoiceAsync();
    }

    public void Stop()
    {
        if (!_started)
            return;

        _started = false;
        if (_speechService is not null)
            _speechService.SpeechRecognized -= OnSpeechRecognized;
        // Clearing the references means a later Start resolves services afresh.
        _speechService = null;
        _speechUi = null;
        _app = null;
    }

    private void OnSpeechRecognized(object? sender, string text)
    {
        if (!_started || _busy)
            return;

        if (!IsQrVoiceCommand(text))
            return;

        var app = _app;
        if (app is null)
            return;

        if (!AcceptsQrAt(app.CurrentState))
            return;

        // Debounce example: a repeat recognized 1.2 s after the last activation is dropped, while
        // one at 3 s proceeds.
        if ((DateTime.UtcNow - _lastActivateUtc).TotalSeconds < 2.5)
            return;

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;

        // Both the busy flag and the timestamp are set before dispatching, so recognitions that
        // arrive while activation runs are rejected. The finally block clears the flag even if
        // activation throws.
        _busy = true;
        _lastActivateUtc = DateTime.UtcNow;
        _ = dispatcher.BeginInvoke(async () =>
        {
            try
            {
                await ActivateQrFromVoiceAsync().ConfigureAwait(true);
            }
            finally
            {
                _busy = false;
            }
        });
    }

    internal static bool AcceptsQrAt(AppState state) => state is AppState.Idle or AppState.Greeting or AppState.RouteChoice;

    private async Task ActivateQrFromVoiceAsync()
    {
        if (_app is not AppStateViewModel app)
            return;

        var ui = _speechUi;
        // Any speech in progress is cut off so the prompt below plays at once.
        ui?.Interrupt();

        app.Session.SkipVoice = true;
        app.StatusMessage = "Sure. Hold your phone up to the camera, and I'll scan your QR code.";
        if (ui is not null)
        {
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so when this runs on the
                // dispatcher the scanner activation below stays on the UI thread.
                await ui.SpeakAsync("Sure. Hold your phone up to the camera, and I'll scan your QR code.").ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Still open scanner; speech was interrupted (e.g. TTS cancelled).
            }
        }

        if (ScanButtonOverrideService.Instance is not null)
            ScanButtonOverrideService.Instance.ActivateUnifiedScan();
        else
        {
            // Fallback when no override service exists: switch the app to the QR route, and start
            // the live camera scan only if the scanner is already started.
            app.ChooseQrRoute();
            if (UnifiedQrScanner.Instance.IsStarted)
                UnifiedQrScanner.Instance.ActivateLiveCameraScan();
        }
    }
}
