/*
 * Speaks kiosk prompts and turns microphone speech into transcripts and intents. It uses the Azure
 * Speech SDK synthesizer and recognizer when a key and region are set, and the System.Speech
 * engines when Azure init, auth, microphone or start fails and FallbackToWindows is on. The flags
 * _useWindows, _azureAuthFailed and _azureMicFailed decide which engine each later start or speak
 * uses. SpeakAsync keeps recognition running while it talks, so a final transcript heard
 * mid-prompt is checked against the prompt text for echo and, if it passes, stops the speech
 * before it is published. _listenGate serializes listening starts and stops, and _speakGate
 * serializes prompts. ParseIntent is a separate static rule chain that maps one transcript to a
 * SpeechIntent, with the first matching rule deciding the result.
 */
using System.Globalization;
using System.Linq;
using System.Speech.Recognition;
using System.Text.RegularExpressions;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using SpeechRecognizer = Microsoft.CognitiveServices.Speech.SpeechRecognizer;
using SalonCheckin.Configuration;
using SalonCheckin.Models;
using SalonCheckin.Models.Settings;
using SalonCheckin.NameDetection;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services;

/// <summary>
/// Azure Speech SDK TTS/STT with robust Windows System.Speech fallback.
/// Name detection uses heuristics (service/tech lists) — not NLP deep learning.
/// </summary>
public sealed class SpeechService : ISpeechService, IDisposable
{
    /// <summary>
    /// Read for FallbackToWindows throughout; ApplyVoiceSettings also writes VoiceName back into
    /// this shared options object.
    /// </summary>
    private readonly AzureSpeechOptions _options;
    /// <summary>
    /// Synthesis and recognition get separate configs, so voice changes and recognition properties
    /// never touch each other.
    /// </summary>
    private SpeechConfig? _synthConfig;
    private SpeechConfig? _recoConfig;
    private SpeechSynthesizer? _azureSynthesizer;
    private SpeechRecognizer? _azureRecognizer;
    private System.Speech.Synthesis.SpeechSynthesizer? _windowsSynthesizer;
    private System.Speech.Recognition.SpeechRecognitionEngine? _windowsRecognizer;
    private readonly object _sync = new();
    /// <summary>
    /// Held by both EnsureListeningAsync and EnsureStoppedListeningAsync, so a start and a stop
    /// never run at the same time; a stop asked for during a start runs after it.
    /// </summary>
    private readonly SemaphoreSlim _listenGate = new(1, 1);
    /// <summary>
    /// Allows one SpeakAsync at a time; a second prompt waits here until the first has finished its
    /// cleanup.
    /// </summary>
    private readonly SemaphoreSlim _speakGate = new(1, 1);
    /// <summary>
    /// Linked to the caller's token for the current prompt. CancelSpeech, InterruptSpeakingAsync
    /// and StopSpeakingInternalAsync cancel it under _sync.
    /// </summary>
    private CancellationTokenSource? _speakCts;
    private bool _disposed;
    /// <summary>
    /// Both _listening and _sttReady must be true before a final transcript is published; every
    /// stop and failure path clears both.
    /// </summary>
    private bool _listening;
    /// <summary>
    /// True only while EnsureListeningAsync holds the gate, so StopListening still acts when a
    /// start is in progress but _listening is not yet set.
    /// </summary>
    private bool _listenStarting;
    private bool _sttReady;
    /// <summary>
    /// After construction these three flags are only ever set to true, so a switch to the Windows
    /// engines lasts for the life of the service.
    /// </summary>
    private bool _azureAuthFailed;
    private bool _azureMicFailed;
    private bool _useWindows;
    private string _currentSpeakText = string.Empty;
    /// <summary>
    /// Read by IsHumanVoice to ignore transcripts in the first 350 ms of a prompt.
    /// </summary>
    private DateTime _speakStartedUtc = DateTime.MinValue;
    /// <summary>
    /// 0 or 1, changed with Interlocked. SpeakAsync resets it to 0; the first barge-in of a prompt
    /// sets it to 1, so each prompt publishes at most one interrupting transcript.
    /// </summary>
    private int _bargeInPublished;
    /// <summary>
    /// 0 or 1; keeps OnSpeechStart and OnSpeechEnd paired for each caller utterance, however many
    /// partial hypotheses arrive.
    /// </summary>
    private int _clientUtteranceActive;

    /// <summary>
    /// The only text the UI sees for any error; the technical details go to OnSpeechError instead.
    /// </summary>
    private const string FriendlySpeechUnavailable =
        "Speech service is unavailable. Please try again.";

    public bool IsSpeaking { get; private set; }
    public bool IsListening => _listening;
    public bool IsConfigured { get; private set; }
    public string? LastError { get; private set; }

    public event EventHandler<string>? SpeechRecognized;
    public event EventHandler<string>? SpeechRecognizing;
    public event EventHandler? SpeechStarted;
    public event EventHandler? SpeechCompleted;
    public event EventHandler? ListeningStarted;
    public event EventHandler? ListeningStopped;
    public event EventHandler<string>? ErrorOccurred;

    /// <summary>
    /// Raised both when a prompt starts and when a caller utterance begins, so subscribers see
    /// either side of the conversation start.
    /// </summary>
    public event EventHandler? OnSpeechStart;

    public event EventHandler? OnSpeechEnd;

    /// <summary>
    /// Receives raw technical text from SafeHandleError and ReportSpeechError, whether or not the
    /// UI is notified.
    /// </summary>
    public event EventHandler<string>? OnSpeechError;

    /// <summary>
    /// Builds the Windows synthesizer first, so a voice exists even when Azure is not set up. Azure
    /// is set up only when both the key and the region are non-blank after trimming. A blank voice
    /// defaults to en-US-AvaNeural and a blank language to en-US.
    /// </summary>
    public SpeechService(AzureSpeechOptions options)
    {
        _options = options;

        var key = options.SubscriptionKey?.Trim() ?? string.Empty;
        var region = options.Region?.Trim() ?? string.Empty;
        var hasAzureConfig =
            !string.IsNullOrWhiteSpace(key) &&
            !string.IsNullOrWhiteSpace(region);

        try
        {
            // A failure here is reported but not thrown, so the service can still run on Azure
            // alone.
            EnsureWindowsSynthesizer();
        }
        catch (Exception ex)
        {
            SafeHandleError($"Windows TTS init failed: {ex.Message}", notifyUi: true);
        }

        if (hasAzureConfig)
        {
            try
            {
                _synthConfig = SpeechConfig.FromSubscription(key, region);
                _synthConfig.SpeechSynthesisVoiceName = string.IsNullOrWhiteSpace(options.VoiceName)
                    ? "en-US-AvaNeural"
                    : options.VoiceName;
                _synthConfig.SpeechSynthesisLanguage = string.IsNullOrWhiteSpace(options.Language)
                    ? "en-US"
                    : options.Language;
                _azureSynthesizer = new SpeechSynthesizer(_synthConfig, AudioConfig.FromDefaultSpeakerOutput());

                _recoConfig = SpeechConfig.FromSubscription(key, region);
                _recoConfig.SpeechRecognitionLanguage = string.IsNullOrWhiteSpace(options.Language)
                    ? "en-US"
                    : options.Language;
                // Recognition waits up to 5000 ms for speech to begin, and 1500 ms of silence ends
                // an utterance.
                _recoConfig.SetProperty("SpeechServiceConnection_EchoCancellation", "true");
                _recoConfig.SetProperty(PropertyId.SpeechServiceConnection_InitialSilenceTimeoutMs, "5000");
                _recoConfig.SetProperty(PropertyId.SpeechServiceConnection_EndSilenceTimeoutMs, "1500");
                // Kiosk profile: snappier finals without hammering Azure on every comma.
                _recoConfig.SetProperty("SpeechServiceConnection_InitialSilenceTimeoutMs", "5000");
                _recoConfig.SetProperty("SpeechServiceConnection_EndSilenceTimeoutMs", "1500");
                _recoConfig.SetProperty("Speech_SegmentationSilenceTimeoutMs", "1500");

                // This point is reached only after both Azure objects were built; any exception
                // above leaves IsConfigured false here.
                IsConfigured = true;
            }
            catch (Exception ex)
            {
                SafeHandleError($"Azure Speech init failed: {ex.Message}", notifyUi: true);
                _azureAuthFailed = true;
                // An Azure setup failure counts as an auth failure, so SpeakAsync skips Azure and
                // listening prefers Windows.
                _useWindows = options.FallbackToWindows;
            }
        }
        else
        {
            _useWindows = options.FallbackToWindows;
            SafeHandleError(
                "Azure Speech key/region missing — using Windows speech.",
                notifyUi: false);
        }

        // True when any synthesizer exists, so Windows speech alone counts as configured.
        IsConfigured = IsConfigured || _windowsSynthesizer != null || _azureSynthesizer != null;

        // Demo-first: if Azure creds are missing/rejected and fallback is enabled,
        // use Windows voice/STT immediately (avoids silent startup + repeated 401 flow).
        if (_options.FallbackToWindows && (_azureAuthFailed || !hasAzureConfig))
        {
            _useWindows = true;
        }
    }

    /// <summary>
    /// Idempotent: later calls reuse the first engine. Rate 0 is normal speed and Volume 100 is the
    /// engine's maximum.
    /// </summary>
    private void EnsureWindowsSynthesizer()
    {
        if (_windowsSynthesizer != null) return;
        _windowsSynthesizer = new System.Speech.Synthesis.SpeechSynthesizer();
        _windowsSynthesizer.SetOutputToDefaultAudioDevice();
        _windowsSynthesizer.Rate = 0;
        _windowsSynthesizer.Volume = 100;
    }

    /// <summary>
    /// Built lazily on the first Azure listen. Nothing is built after a microphone failure, without
    /// Azure config, or when one already exists. Any construction exception marks the microphone as
    /// failed for good, which sends every later start to Windows.
    /// </summary>
    private void EnsureAzureRecognizer()
    {
        if (_azureMicFailed || _recoConfig == null || _azureRecognizer != null)
            return;

        try
        {
            _azureRecognizer = new SpeechRecognizer(_recoConfig, AudioConfig.FromDefaultMicrophoneInput());
            _azureRecognizer.Recognizing += OnAzureRecognizing;
            _azureRecognizer.Recognized += OnAzureRecognized;
            _azureRecognizer.Canceled += OnAzureCanceled;
            _azureRecognizer.SessionStopped += OnAzureSessionStopped;
        }
        catch (Exception)
        {
            _azureMicFailed = true;
            _azureRecognizer = null;
        }
    }

    /// <summary>
    /// Tries an en-US engine first; an ArgumentException there means no such recognizer is
    /// installed, so the machine's default engine is used. A dictation grammar accepts free speech.
    /// On any failure the field stays null and callers check it.
    /// </summary>
    private void EnsureWindowsRecognizer()
    {
        if (_windowsRecognizer != null) return;
        try
        {
            System.Speech.Recognition.SpeechRecognitionEngine engine;
            try
            {
                engine = new System.Speech.Recognition.SpeechRecognitionEngine(new CultureInfo("en-US"));
            }
            catch (ArgumentException)
            {
                engine = new System.Speech.Recognition.SpeechRecognitionEngine();
            }
            engine.SetInputToDefaultAudioDevice();
            engine.LoadGrammar(new DictationGrammar());
            engine.SpeechRecognized += OnWindowsRecognized;
            engine.SpeechHypothesized += OnWindowsHypothesized;
            _windowsRecognizer = engine;
        }
        catch (Exception ex)
        {
            SafeHandleError($"Windows STT init failed: {ex.Message}", notifyUi: false);
            _windowsRecognizer = null;
        }
    }

    /// <summary>
    /// Case-insensitive substring test on the SDK's error text, e.g. "AuthenticationFailure — ..."
    /// gives true; null or empty gives false.
    /// </summary>
    private static bool IsAuthFailure(string? details) =>
        !string.IsNullOrEmpty(details) &&
        (details.Contains("401", StringComparison.OrdinalIgnoreCase) ||
         details.Contains("AuthenticationFailure", StringComparison.OrdinalIgnoreCase) ||
         details.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase) ||
         details.Contains("invalid subscription", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the first call acts; later auth errors return at once, so the UI is told once. With
    /// fallback on, setting _useWindows makes the next listen use Windows, and SpeakAsync skips
    /// Azure because _azureAuthFailed is set.
    /// </summary>
    private void MarkAzureAuthFailed(string details)
    {
        if (_azureAuthFailed) return;
        _azureAuthFailed = true;
        if (_options.FallbackToWindows)
        {
            _useWindows = true;
            SafeHandleError(
                $"Azure Speech 401 — falling back to Windows. ({details})",
                notifyUi: true);
        }
        else
        {
            SafeHandleError($"Azure Speech auth failed: {details}", notifyUi: true);
        }
    }

    /// <summary>
    /// The Azure session ending also makes finals unpublishable until the next successful start
    /// sets both flags again.
    /// </summary>
    private void OnAzureSessionStopped(object? sender, SessionEventArgs e)
    {
        _listening = false;
        _sttReady = false;
        ListeningStopped?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only true partial results count; the first non-blank one of an utterance raises
    /// OnSpeechStart through BeginClientUtterance.
    /// </summary>
    private void OnAzureRecognizing(object? sender, SpeechRecognitionEventArgs e)
    {
        if (e.Result.Reason != ResultReason.RecognizingSpeech)
            return;
        var hypothesis = e.Result.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(hypothesis))
            return;
        BeginClientUtterance();
        SpeechRecognizing?.Invoke(this, hypothesis);
    }

    /// <summary>
    /// Decides whether a final heard during a prompt is the caller rather than the kiosk. With
    /// nothing playing, any text of two or more characters passes. While speaking, text in the
    /// first 350 ms is dropped, and later text is dropped when IsLikelyKioskEcho matches it against
    /// the prompt being spoken.
    /// </summary>
    private bool IsHumanVoice(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var trimmed = text.Trim();
        if (trimmed.Length < 2)
            return false;
        // Ignore recognizer onset right as TTS starts.
        if (IsSpeaking && DateTime.UtcNow - _speakStartedUtc < TimeSpan.FromMilliseconds(350))
            return false;
        // Allow interrupt while speaking, but if transcript looks like the kiosk's own prompt
        // (acoustic echo), do NOT treat as barge-in — avoids mid-prompt name extraction echos.
        if (!IsSpeaking)
            return true;
        return !IsLikelyKioskEcho(trimmed, _currentSpeakText);
    }

    /// <summary>
    /// Both texts are normalized first, and either side under 4 characters is never echo. One
    /// contained in the other is echo. Otherwise at least half the heard words, and never fewer
    /// than 2, must appear in the prompt; words of one letter never count. Example: prompt
    /// "Welcome, what is your name?" and heard "your name please" give 2 matches against needed
    /// max(2, (3+1)/2) = 2, so it is echo.
    /// </summary>
    private static bool IsLikelyKioskEcho(string heard, string kioskSpeech)
    {
        if (string.IsNullOrWhiteSpace(heard) || string.IsNullOrWhiteSpace(kioskSpeech))
            return false;
        var heardNorm = NormalizeVoice(heard);
        var spokenNorm = NormalizeVoice(kioskSpeech);
        if (heardNorm.Length < 4 || spokenNorm.Length < 4)
            return false;
        if (spokenNorm.Contains(heardNorm, StringComparison.Ordinal) ||
            heardNorm.Contains(spokenNorm, StringComparison.Ordinal))
            return true;
        var heardWords = heardNorm.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var spokenWords = new HashSet<string>(spokenNorm.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (heardWords.Length == 0)
            return false;
        var matches = heardWords.Count(w => w.Length > 1 && spokenWords.Contains(w));
        var needed = Math.Max(2, (heardWords.Length + 1) / 2);
        return matches >= needed;
    }

    /// <summary>
    /// Lower-cases, turns every non-letter, non-digit into a space and collapses runs of spaces,
    /// e.g. "What's your NAME?" becomes "what s your name".
    /// </summary>
    private static string NormalizeVoice(string value) =>
        Regex.Replace(
            new string(value.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : ' ').ToArray()),
            @"\s+",
            " ").Trim();

    /// <summary>
    /// Stops both engines, then cancels the prompt token and clears IsSpeaking. Errors from the
    /// stops are swallowed so the cancel is always reached and SpeakAsync's await ends.
    /// </summary>
    private async Task InterruptSpeakingAsync()
    {
        try
        {
            if (_azureSynthesizer != null)
                await _azureSynthesizer.StopSpeakingAsync().ConfigureAwait(false);
        }
        catch
        {
            // ignore
        }

        try
        {
            _windowsSynthesizer?.SpeakAsyncCancelAll();
        }
        catch
        {
            // ignore
        }

        lock (_sync)
        {
            try { _speakCts?.Cancel(); } catch { }
            IsSpeaking = false;
        }
    }

    /// <summary>
    /// Filters run in order: no match or a non-speech result, text under 2 characters or a filler,
    /// then recognition not ready. Each drop still ends the caller utterance, so OnSpeechEnd pairs
    /// with any earlier OnSpeechStart.
    /// </summary>
    private void OnAzureRecognized(object? sender, SpeechRecognitionEventArgs e)
    {
        if (e.Result.Reason == ResultReason.NoMatch)
        {
            EndClientUtterance();
            return;
        }

        if (e.Result.Reason != ResultReason.RecognizedSpeech)
        {
            EndClientUtterance();
            return;
        }

        var text = e.Result.Text?.Trim() ?? string.Empty;
        // Fillers from IsNoiseOnly are discarded here.
        if (string.IsNullOrWhiteSpace(text) || text.Length < 2 || IsNoiseOnly(text))
        {
            EndClientUtterance();
            return;
        }

        if (!_sttReady || !_listening)
        {
            EndClientUtterance();
            return;
        }

        // During a prompt, echo is dropped and human speech goes to the barge-in path without
        // waiting, so this SDK callback returns at once.
        if (IsSpeaking)
        {
            if (!IsHumanVoice(text))
            {
                EndClientUtterance();
                return;
            }

            _ = PublishRecognizedAfterInterruptAsync(text);
            return;
        }

        EndClientUtterance();
        SpeechRecognized?.Invoke(this, text);
    }

    /// <summary>
    /// Listening state is checked again because it can change before this runs. The speech is
    /// stopped and awaited before publishing, so the subscriber acts after the kiosk has gone
    /// quiet. The exchange lets only the first barge-in of a prompt through; later ones are dropped
    /// until the next SpeakAsync resets the flag.
    /// </summary>
    private async Task PublishRecognizedAfterInterruptAsync(string text)
    {
        if (!_sttReady || !_listening)
        {
            EndClientUtterance();
            return;
        }

        await InterruptSpeakingAsync().ConfigureAwait(false);
        EndClientUtterance();
        if (Interlocked.Exchange(ref _bargeInPublished, 1) != 0)
            return;
        SpeechRecognized?.Invoke(this, text);
    }

    /// <summary>
    /// The utterance is ended for every cancellation, including normal teardown.
    /// </summary>
    private void OnAzureCanceled(object? sender, SpeechRecognitionCanceledEventArgs e)
    {
        EndClientUtterance();

        // Ignore normal session teardown.
        if (e.Reason != CancellationReason.Error)
            return;

        var details = $"{e.ErrorCode} — {e.ErrorDetails}";
        // Microphone failures are checked before auth failures and handled on their own path,
        // which already schedules the Windows restart.
        if (IsMicrophoneFailure(details))
        {
            HandleAzureMicrophoneFailure();
            return;
        }
        if (IsAuthFailure(details))
        {
            MarkAzureAuthFailed(details);
        }
        else
        {
            SafeHandleError($"STT canceled: {details}", notifyUi: true);
        }

        ReportSpeechError($"recognizer exception: {e.ErrorCode}");

        _listening = false;
        _sttReady = false;

        // With fallback in force, recognition is restarted on Windows in the background. It stops
        // first, and both calls pass through _listenGate, so the restart does not race another
        // start.
        if (_useWindows || (_azureAuthFailed && _options.FallbackToWindows))
        {
            _useWindows = true;
            _ = Task.Run(async () =>
            {
                try
                {
                    await EnsureStoppedListeningAsync().ConfigureAwait(false);
                    await EnsureListeningAsync(allowWhileSpeaking: true).ConfigureAwait(false);
                }
                catch { /* ignore */ }
            });
        }
    }

    /// <summary>
    /// Case-insensitive substring tests on the SDK error code and details text.
    /// </summary>
    private static bool IsMicrophoneFailure(string details) =>
        details.Contains("SPXERR_MIC", StringComparison.OrdinalIgnoreCase) ||
        details.Contains("0x15", StringComparison.OrdinalIgnoreCase) ||
        details.Contains("microphone", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The recognizer is dropped without Dispose every time, but only the first failure reports or
    /// reschedules. With fallback, after a 1200 ms pause EnsureListeningAsync runs again and now
    /// goes to Windows because _azureMicFailed is set; the pause is skipped when the service was
    /// disposed meanwhile.
    /// </summary>
    private void HandleAzureMicrophoneFailure()
    {
        var alreadyFailed = _azureMicFailed;
        _azureMicFailed = true;
        _listening = false;
        _sttReady = false;
        AbandonAzureRecognizerWithoutDispose();

        if (alreadyFailed)
            return;

        if (!_options.FallbackToWindows)
        {
            SafeHandleError("Microphone unavailable.", notifyUi: true);
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(1200).ConfigureAwait(false);
                if (_disposed)
                    return;
                await EnsureListeningAsync(allowWhileSpeaking: true).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>Avoid Dispose() while Azure may still be tearing down the native session.</summary>
    private void AbandonAzureRecognizerWithoutDispose()
    {
        var recognizer = _azureRecognizer;
        if (recognizer == null)
            return;

        try { recognizer.Recognizing -= OnAzureRecognizing; } catch { }
        try { recognizer.Recognized -= OnAzureRecognized; } catch { }
        try { recognizer.Canceled -= OnAzureCanceled; } catch { }
        try { recognizer.SessionStopped -= OnAzureSessionStopped; } catch { }
        // Only unhooked here, not disposed, so late SDK events no longer reach this service, and
        // the next EnsureAzureRecognizer call returns early because _azureMicFailed is set.
        _azureRecognizer = null;
    }

    /// <summary>
    /// Same role as OnAzureRecognizing for the Windows engine: the first non-blank hypothesis of an
    /// utterance raises OnSpeechStart.
    /// </summary>
    private void OnWindowsHypothesized(object? sender, System.Speech.Recognition.SpeechHypothesizedEventArgs e)
    {
        var hypothesis = e.Result.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(hypothesis))
            return;
        BeginClientUtterance();
        SpeechRecognizing?.Invoke(this, hypothesis);
    }

    /// <summary>
    /// Stricter than the Azure path: results under 0.35 confidence or under 4 characters are
    /// dropped. The rest follows the same ready, echo and barge-in steps as OnAzureRecognized.
    /// </summary>
    private void OnWindowsRecognized(object? sender, System.Speech.Recognition.SpeechRecognizedEventArgs e)
    {
        if (e.Result.Confidence < 0.35f)
        {
            EndClientUtterance();
            return;
        }

        var text = e.Result.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text) || text.Length < 4 || IsNoiseOnly(text))
        {
            EndClientUtterance();
            return;
        }

        if (!_sttReady || !_listening)
        {
            EndClientUtterance();
            return;
        }

        if (IsSpeaking)
        {
            if (!IsHumanVoice(text))
            {
                EndClientUtterance();
                return;
            }

            _ = PublishRecognizedAfterInterruptAsync(text);
            return;
        }

        EndClientUtterance();
        SpeechRecognized?.Invoke(this, text);
    }

    /// <summary>
    /// Blank text and a wait cancelled by the caller both return without speaking or raising any
    /// event. Under the gate, any earlier speech is stopped, the barge-in flag is reset and
    /// recognition is kept running. A fresh linked token source is created, Azure is tried first
    /// unless auth failed, and Windows speaks when Azure returns false and fallback is on.
    /// </summary>
    public async Task SpeakAsync(string text, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        try
        {
            await _speakGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            await StopSpeakingInternalAsync().ConfigureAwait(false);

            // Reset before the new prompt starts, so this prompt can accept one barge-in.
            Interlocked.Exchange(ref _bargeInPublished, 0);
            _currentSpeakText = text;
            _speakStartedUtc = DateTime.UtcNow;
            // Keep continuous recognition alive so barge-in can hear human voice.
            _ = EnsureListeningAsync(allowWhileSpeaking: true);

            lock (_sync)
            {
                _speakCts?.Dispose();
                // The earlier source is disposed under _sync, the same lock the cancel paths take,
                // so none of them cancels a disposed source.
                _speakCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            }

            var token = _speakCts.Token;
            IsSpeaking = true;
            _speakStartedUtc = DateTime.UtcNow;
            SpeechStarted?.Invoke(this, EventArgs.Empty);
            OnSpeechStart?.Invoke(this, EventArgs.Empty);
            try
            {
                // With no Azure synthesizer, or after an auth failure, Windows speaks directly,
                // whatever FallbackToWindows says.
                if (_azureSynthesizer != null && !_azureAuthFailed)
                {
                    var ok = await SpeakAzureAsync(text, token).ConfigureAwait(false);
                    if (!ok && _options.FallbackToWindows)
                    {
                        await SpeakWindowsAsync(text, token).ConfigureAwait(false);
                    }
                }
                else
                {
                    await SpeakWindowsAsync(text, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Expected during barge-in.
            }
            finally
            {
                // Runs whether the prompt finished, failed or was interrupted. It clears the
                // prompt text so echo checks stop and raises both completion events. It then asks
                // listening to start, which does nothing if it already runs.
                IsSpeaking = false;
                _currentSpeakText = string.Empty;
                SpeechCompleted?.Invoke(this, EventArgs.Empty);
                OnSpeechEnd?.Invoke(this, EventArgs.Empty);
                StartListening();
            }
        }
        finally
        {
            _speakGate.Release();
        }
    }

    /// <summary>
    /// True means the prompt is done and needs no fallback, which covers normal completion and
    /// every kind of cancellation. False means Azure could not speak it, so SpeakAsync may repeat
    /// it on Windows. Cancelling the token asks the synthesizer to stop without waiting for it.
    /// </summary>
    private async Task<bool> SpeakAzureAsync(string text, CancellationToken token)
    {
        if (_azureSynthesizer == null) return false;

        using var reg = token.Register(() =>
        {
            try { _azureSynthesizer.StopSpeakingAsync(); } catch { /* ignore */ }
        });

        try
        {
            var result = await _azureSynthesizer.SpeakTextAsync(text).ConfigureAwait(false);
            if (token.IsCancellationRequested)
                return true;

            if (result.Reason == ResultReason.SynthesizingAudioCompleted)
            {
                LastError = null;
                return true;
            }

            if (result.Reason == ResultReason.Canceled)
            {
                var details = SpeechSynthesisCancellationDetails.FromResult(result);
                var errorText = $"{details.ErrorCode} — {details.ErrorDetails}";
                // A stop from the caller, from a barge-in or at end of stream counts as done, so a
                // barge-in never triggers the Windows fallback voice.
                if (details.Reason == CancellationReason.EndOfStream || token.IsCancellationRequested ||
                    Volatile.Read(ref _bargeInPublished) == 1)
                    return true;
                if (IsAuthFailure(errorText))
                {
                    MarkAzureAuthFailed(errorText);
                    return false;
                }
                SafeHandleError($"TTS failed: {errorText}");
                return false;
            }

            SafeHandleError($"TTS unexpected result: {result.Reason}");
            return false;
        }
        catch (OperationCanceledException)
        {
            return true;
        }
        catch (Exception ex)
        {
            SafeHandleError($"{FriendlySpeechUnavailable} ({ex.Message})");
            return false;
        }
    }

    /// <summary>
    /// SpeakAsync on the Windows engine returns at once, so completion is tracked with a
    /// TaskCompletionSource that the SpeakCompleted handler sets. Continuations run asynchronously,
    /// off the engine's event thread.
    /// </summary>
    private async Task SpeakWindowsAsync(string text, CancellationToken token)
    {
        EnsureWindowsSynthesizer();
        if (_windowsSynthesizer == null)
        {
            SafeHandleError("Windows TTS unavailable.", notifyUi: true);
            return;
        }

        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        var prompt = new System.Speech.Synthesis.Prompt(text);
        void Handler(object? s, System.Speech.Synthesis.PromptEventArgs e)
        {
            // SpeakCompleted also fires for a cancelled earlier prompt; only this prompt's own
            // completion, finished or cancelled, ends this task.
            if (e.Prompt != prompt)
                return;
            _windowsSynthesizer.SpeakCompleted -= Handler;
            tcs.TrySetResult();
        }

        // Cancelling stops all queued Windows speech and faults the task as cancelled, so the
        // await throws OperationCanceledException, which SpeakAsync catches.
        using var reg = token.Register(() =>
        {
            try
            {
                _windowsSynthesizer.SpeakAsyncCancelAll();
            }
            catch { /* ignore */ }
            tcs.TrySetCanceled(token);
        });

        _windowsSynthesizer.SpeakCompleted += Handler;
        _windowsSynthesizer.SpeakAsync(prompt);
        LastError = null;
        await tcs.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous and does not take _speakGate. It cancels the current prompt's token and fires
    /// both stops without waiting for them. A running SpeakAsync still reaches its finally block
    /// and raises SpeechCompleted.
    /// </summary>
    public void CancelSpeech()
    {
        lock (_sync)
        {
            try { _speakCts?.Cancel(); } catch { }
            IsSpeaking = false;
        }

        try { _azureSynthesizer?.StopSpeakingAsync(); } catch { }
        try { _windowsSynthesizer?.SpeakAsyncCancelAll(); } catch { }
    }

    /// <summary>
    /// Called by SpeakAsync while it holds _speakGate, so an earlier prompt started from another
    /// path is stopped before the new one plays. It awaits the Azure stop, unlike CancelSpeech.
    /// </summary>
    private async Task StopSpeakingInternalAsync()
    {
        lock (_sync)
        {
            try { _speakCts?.Cancel(); } catch { }
        }

        try
        {
            if (_azureSynthesizer != null)
                await _azureSynthesizer.StopSpeakingAsync().ConfigureAwait(false);
        }
        catch { }

        try { _windowsSynthesizer?.SpeakAsyncCancelAll(); } catch { }
        IsSpeaking = false;
    }

    /// <summary>
    /// Fire-and-forget; the gate and the _listening check in EnsureListeningAsync make repeated
    /// calls harmless.
    /// </summary>
    public void StartListening()
    {
        if (_disposed)
            return;

        _ = EnsureListeningAsync(allowWhileSpeaking: true);
    }

    /// <summary>
    /// Runs on a thread-pool thread: a full stop through the gate, then a new start. A failure
    /// reaches OnSpeechError only and is not thrown.
    /// </summary>
    public void RestartListening()
    {
        if (_disposed)
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                await EnsureStoppedListeningAsync().ConfigureAwait(false);
                StartListening();
            }
            catch (Exception ex)
            {
                ReportSpeechError($"restart failed: {ex.Message}");
            }
        });
    }

    public void ReportSpeechError(string reason)
    {
        OnSpeechError?.Invoke(this, reason);
    }

    /// <summary>
    /// The compare-exchange moves 0 to 1 only once, so a stream of partial hypotheses raises
    /// OnSpeechStart a single time.
    /// </summary>
    private void BeginClientUtterance()
    {
        if (Interlocked.CompareExchange(ref _clientUtteranceActive, 1, 0) == 0)
            OnSpeechStart?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raises OnSpeechEnd only when an utterance was active, so the many drop paths that call this
    /// never produce an end without a start.
    /// </summary>
    private void EndClientUtterance()
    {
        if (Interlocked.Exchange(ref _clientUtteranceActive, 0) == 1)
            OnSpeechEnd?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The whole trimmed text must equal one filler, English or Spanish; "um hello" is not noise,
    /// "Um" is.
    /// </summary>
    private static bool IsNoiseOnly(string text)
    {
        var t = text.Trim().ToLowerInvariant();
        if (t.Length == 0) return true;
        return t is "uh" or "um" or "ah" or "eh" or "mm" or
            "uhm" or "hmm" or "pues" or "este" or "bueno";
    }

    /// <summary>
    /// Under _listenGate it returns at once when disposed or already listening. Otherwise Windows
    /// is used when any fallback flag is set. Azure is tried only while none is set, and it falls
    /// back to Windows when the recognizer is missing, fails, times out or reports a microphone
    /// failure during the start.
    /// </summary>
    private async Task EnsureListeningAsync(bool allowWhileSpeaking)
    {
        await _listenGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
                return;
            if (_listening)
                return;

            _listenStarting = true;

            if (ShouldPreferWindowsStt())
            {
                await StartWindowsListeningAsync().ConfigureAwait(false);
                return;
            }

            try
            {
                EnsureAzureRecognizer();
                if (_azureRecognizer == null || _azureMicFailed)
                {
                    await StartWindowsListeningAsync().ConfigureAwait(false);
                    return;
                }

                var startTask = _azureRecognizer.StartContinuousRecognitionAsync();
                // The Azure start is capped at 3 s when the Windows recognizer can take over. The
                // late Azure start is then stopped once it completes. Without fallback the start is
                // awaited however long it takes.
                var completed = await Task.WhenAny(startTask, Task.Delay(3000)).ConfigureAwait(false);

                // A Canceled or microphone event can set these flags during the wait above, and in
                // that case Windows takes over unless it is already listening.
                if (_azureMicFailed || _useWindows)
                {
                    if (!_listening)
                        await StartWindowsListeningAsync().ConfigureAwait(false);
                    return;
                }

                if (completed != startTask)
                {
                    SafeHandleError("Azure StartListening timed out.", notifyUi: false);
                    if (_options.FallbackToWindows)
                    {
                        _useWindows = true;
                        var late = _azureRecognizer;
                        // The Azure recognizer is stopped once its late start completes, so it
                        // does not run alongside the Windows engine.
                        _ = startTask.ContinueWith(_ => late.StopContinuousRecognitionAsync(), TaskScheduler.Default);
                        await StartWindowsListeningAsync().ConfigureAwait(false);
                        return;
                    }
                }

                // Reached when the start finished or no fallback is allowed; awaiting it here
                // surfaces any start exception to the catch below.
                await startTask.ConfigureAwait(false);
                if (_azureMicFailed)
                {
                    // Mic error fired after start completed; Windows fallback already scheduled.
                    if (!_listening)
                        await StartWindowsListeningAsync().ConfigureAwait(false);
                    return;
                }
                // Only set after a confirmed start, so transcripts arriving before this point are
                // dropped by the recognized handlers.
                _listening = true;
                _sttReady = true;
                LastError = null;
                ListeningStarted?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _sttReady = false;
                // The exception message is checked with the same substring rules as SDK
                // cancellation details, so a microphone error thrown at start takes the microphone
                // failure path.
                if (IsMicrophoneFailure(ex.Message))
                {
                    HandleAzureMicrophoneFailure();
                    return;
                }

                SafeHandleError($"Azure StartListening failed: {ex.Message}", notifyUi: false);
                if (_options.FallbackToWindows)
                {
                    _useWindows = true;
                    await StartWindowsListeningAsync().ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _listenStarting = false;
            _listenGate.Release();
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. A missing engine, or a RecognizeAsync
    /// exception, leaves both ready flags false, so no transcript is published.
    /// </summary>
    private Task StartWindowsListeningAsync()
    {
        EnsureWindowsRecognizer();
        if (_windowsRecognizer == null)
        {
            _sttReady = false;
            SafeHandleError("Windows microphone unavailable.", notifyUi: false);
            return Task.CompletedTask;
        }

        try
        {
            // Any state other than Stopped means the engine is still running from an earlier
            // start, or is still finishing a stop that RecognizeAsyncStop only requested. Calling
            // RecognizeAsync now would throw, so the flags and the event are set, and recognition
            // is started again once that run completes, if listening is still wanted then.
            if (_windowsRecognizer.AudioState != System.Speech.Recognition.AudioState.Stopped)
            {
                var engine = _windowsRecognizer;
                void Resume(object? s, System.Speech.Recognition.RecognizeCompletedEventArgs e)
                {
                    engine.RecognizeCompleted -= Resume;
                    if (_listening && !_disposed)
                        try { engine.RecognizeAsync(System.Speech.Recognition.RecognizeMode.Multiple); } catch { }
                }
                engine.RecognizeCompleted += Resume;
                _listening = true;
                _sttReady = true;
                ListeningStarted?.Invoke(this, EventArgs.Empty);
                return Task.CompletedTask;
            }

            // Multiple mode keeps recognizing utterance after utterance until RecognizeAsyncStop
            // is called.
            _windowsRecognizer.RecognizeAsync(System.Speech.Recognition.RecognizeMode.Multiple);
            _listening = true;
            _sttReady = true;
            ListeningStarted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _listening = false;
            _sttReady = false;
            SafeHandleError($"Windows StartListening failed: {ex.Message}", notifyUi: false);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing when neither listening nor starting. Otherwise the stop runs in the background
    /// behind _listenGate, so a stop asked for during a start takes effect after that start ends.
    /// </summary>
    public void StopListening()
    {
        if (!_listening && !_listenStarting)
            return;

        _ = EnsureStoppedListeningAsync();
    }

    /// <summary>
    /// A null argument does nothing. A new voice name rebuilds the Azure synthesizer only when one
    /// already exists, and the Windows engine does not get the voice name. Rate maps 1.0 to 0 in
    /// tenths: 1.5 gives 5, 0.5 gives -5, and 2.5 gives 15, clamped to 10. Volume 0.8 gives 80,
    /// clamped to 0–100.
    /// </summary>
    public void ApplyVoiceSettings(VoiceSettings voice)
    {
        if (voice == null)
            return;

        try
        {
            if (_synthConfig != null && !string.IsNullOrWhiteSpace(voice.VoiceName))
            {
                _synthConfig.SpeechSynthesisVoiceName = voice.VoiceName.Trim();
                // A synthesizer reads its config only when it is built, so the one built at start
                // is built again to speak with the new voice.
                var previous = _azureSynthesizer;
                if (previous != null)
                {
                    // The new synthesizer is assigned before the old one is disposed, so the field
                    // is never left pointing at a disposed object.
                    _azureSynthesizer = new SpeechSynthesizer(_synthConfig, AudioConfig.FromDefaultSpeakerOutput());
                    try { previous.Dispose(); } catch { }
                }
            }
            if (_options != null && !string.IsNullOrWhiteSpace(voice.VoiceName))
                _options.VoiceName = voice.VoiceName.Trim();
            if (_windowsSynthesizer != null)
            {
                var rateDelta = (int)Math.Clamp(Math.Round((voice.SpeechRate - 1.0) * 10), -10, 10);
                _windowsSynthesizer.Rate = rateDelta;
                _windowsSynthesizer.Volume = (int)Math.Clamp(Math.Round(voice.Volume * 100), 0, 100);
            }
            if (_recoConfig != null)
            {
                // Written to the shared recognition config that EnsureAzureRecognizer builds
                // recognizers from.
                _recoConfig.SetProperty(
                    "SpeechServiceConnection_EchoCancellation",
                    voice.EchoCancellation ? "true" : "false");
            }
        }
        catch (Exception ex)
        {
            SafeHandleError($"ApplyVoiceSettings failed: {ex.Message}", notifyUi: false);
        }
    }

    /// <summary>
    /// The Azure stop is awaited only on the Azure path. RecognizeAsyncStop on the Windows engine
    /// only asks it to stop after the current utterance, which is why StartWindowsListeningAsync
    /// checks AudioState. ListeningStopped is raised only when listening was actually on.
    /// </summary>
    private async Task EnsureStoppedListeningAsync()
    {
        await _listenGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_azureRecognizer != null && !_azureMicFailed &&
                (_listening || _listenStarting) && !_useWindows)
            {
                try
                {
                    await _azureRecognizer.StopContinuousRecognitionAsync().ConfigureAwait(false);
                }
                catch { }
            }

            if (_windowsRecognizer != null)
            {
                try { _windowsRecognizer.RecognizeAsyncStop(); } catch { }
            }

            if (_listening)
            {
                _listening = false;
                _sttReady = false;
                ListeningStopped?.Invoke(this, EventArgs.Empty);
            }
        }
        finally
        {
            _listenGate.Release();
        }
    }

    /// <summary>
    /// Every error reaches OnSpeechError with its technical text. With notifyUi, the UI gets only
    /// the friendly sentence, through LastError and ErrorOccurred. The default notifies the UI.
    /// </summary>
    private void SafeHandleError(string technicalDetails, bool notifyUi = true)
    {
        OnSpeechError?.Invoke(this, technicalDetails);
        if (!notifyUi)
            return;

        LastError = FriendlySpeechUnavailable;
        ErrorOccurred?.Invoke(this, FriendlySpeechUnavailable);
    }

    /// <summary>
    /// True for "go back", "start over", "restart", or "back" as a whole word; "backpack" does not
    /// match because \b needs a boundary after "back".
    /// </summary>
    private static bool IsNavigationIntent(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var lower = text.Trim().ToLowerInvariant();
        if (lower.Contains("go back", StringComparison.Ordinal))
            return true;
        if (lower.Contains("start over", StringComparison.Ordinal))
            return true;
        if (lower.Contains("restart", StringComparison.Ordinal))
            return true;
        return Regex.IsMatch(lower, @"\bback\b");
    }

    // A phrase starts at a word, so the name "Kim Goodwin" holds no "im good".
    private static bool IsSkipIntent(string lower) =>
        new[] {
            "skip", "no thanks", "no thank you", "no upgrades", "no upgrade", "without upgrades",
            "continue without", "nothing else", "that's all", "thats all", "i'm good", "im good",
            "no add-ons", "no add ons" }.Any(p => Regex.IsMatch(lower, @"\b" + Regex.Escape(p))) ||
        lower is "continue" or "next" or "done";

    /// <summary>
    /// Three tiers, tried in order. First, a catalogue match wins when the text has an add cue or
    /// looks like that item, and it returns the catalogue Name. Without a cue nothing else can
    /// match. Second come fixed keywords, returned as the keyword itself. Third, any text after
    /// add, upgrade or include is returned raw. The cues need a trailing space or hyphen, so "no
    /// upgrade" at the end of a sentence has no cue.
    /// </summary>
    private static bool IsUpsellIntent(string lower, out string? upsellValue)
    {
        upsellValue = null;
        var matched = UpsellService.FindBySpokenName(lower);
        var hasAddCue = ContainsAny(lower, "add ", "add-", "upgrade ", "include ");

        if (matched != null && (hasAddCue || LooksLikeUpsellUtterance(lower, matched)))
        {
            upsellValue = matched.Name;
            return true;
        }

        if (!hasAddCue)
            return false;

        var upsellKeywords = new[] { "hot stone", "jelly", "callus", "paraffin", "aroma", "collagen", "gel polish", "spa scrub", "shellac" };
        foreach (var keyword in upsellKeywords)
        {
            if (lower.Contains(keyword))
            {
                upsellValue = keyword;
                return true;
            }
        }

        var addCue = Regex.Match(lower, @"\b(?:add|upgrade|include)\s+(.+)");
        if (addCue.Success)
        {
            upsellValue = addCue.Groups[1].Value.Trim();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Three tests on lower-cased text. First, a multi-word Id with hyphens as spaces must appear
    /// in the utterance, or contain all of it. Second, an utterance of two or more words must
    /// contain the name or sit inside it. Third, a name word longer than 3 letters must appear.
    /// Example: name "Hot Stone Massage" and "hot stone please" pass the third test through
    /// "stone".
    /// </summary>
    private static bool LooksLikeUpsellUtterance(string lower, UpsellService matched)
    {
        var idPhrase = matched.Id.Replace('-', ' ');
        var name = matched.Name.ToLowerInvariant();

        if (idPhrase.Contains(' ') &&
            (lower.Contains(idPhrase, StringComparison.Ordinal) || idPhrase.Contains(lower, StringComparison.Ordinal)))
            return true;

        var words = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length >= 2 &&
            (name.Contains(lower, StringComparison.Ordinal) || lower.Contains(name, StringComparison.Ordinal)))
            return true;

        return words.Length >= 2 &&
            name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Count(w => w.Length > 3 && lower.Contains(w, StringComparison.Ordinal)) >= 1;
    }

    /// <summary>
    /// Does nothing until the Azure recognizer exists, which happens on the first Azure listen; the
    /// Windows engine is never given phrases. The list is replaced, not appended: blanks are
    /// dropped, phrases are trimmed and de-duplicated ignoring case, and only the first 100 are
    /// kept.
    /// </summary>
    public void UpdateListeningVocabulary(IEnumerable<string> phrases)
    {
        if (_azureRecognizer == null)
            return;

        try
        {
            var phraseList = PhraseListGrammar.FromRecognizer(_azureRecognizer);
            phraseList.Clear();
            foreach (var phrase in phrases
                         .Where(p => !string.IsNullOrWhiteSpace(p))
                         .Select(p => p.Trim())
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .Take(100))
            {
                phraseList.AddPhrase(phrase);
            }
        }
        catch (Exception ex)
        {
            SafeHandleError($"Phrase list update failed: {ex.Message}", notifyUi: false);
        }
    }

    public SpeechIntent ParseIntent(
        string text,
        IEnumerable<string>? serviceNames = null,
        IEnumerable<string>? technicianNames = null,
        IEnumerable<string>? categoryNames = null)
    {
        // Strip Azure/TTS sentence punctuation ("By phone." → "By phone") before routing match().
        var raw = text.Trim().TrimEnd('.', '!', '?');
        // Text such as "?" trims to empty and returns Unknown at 0.1 confidence before any rule
        // runs.
        if (raw.Length < 2)
            return Intent(SpeechIntentType.Unknown, raw, confidence: 0.1);

        var lower = raw.ToLowerInvariant();

        if (IsNavigationIntent(raw))
        {
            // Restart is tested before go back, so "go back and start over" is a Restart.
            if (lower.Contains("start over", StringComparison.Ordinal) ||
                lower.Contains("restart", StringComparison.Ordinal))
                return Intent(SpeechIntentType.Restart, raw, confidence: 0.92);
            if (lower.Contains("go back", StringComparison.Ordinal) ||
                Regex.IsMatch(lower, @"\bback\b"))
                return Intent(SpeechIntentType.GoBack, raw, confidence: 0.92);
        }

        // Ordinal tests on the lower-cased text; each rule below returns at once, so the order of
        // these blocks sets priority.
        if (ContainsAny(lower, "change my service", "change service", "different service"))
            return Intent(SpeechIntentType.ChangeService, raw, confidence: 0.90);
        if (ContainsAny(lower, "change my technician", "change technician", "different technician", "change tech"))
            return Intent(SpeechIntentType.ChangeTechnician, raw, confidence: 0.90);
        // A cued number comes before the phone route, which "my phone" would otherwise take.
        var phoneCue = Regex.Match(raw, @"phone(?:\s+number)?\s+is\s+(.+)", RegexOptions.IgnoreCase);
        // Example: "My phone number is 555-123-4567" gives digits 5551234567, 10 long, so Phone at
        // 0.93. With under 7 digits, as in "my phone is off", the next rule sends it to
        // RouteByPhone.
        if (phoneCue.Success)
        {
            var afterCue = DigitsOnly(phoneCue.Groups[1].Value);
            if (afterCue.Length >= 7)
                return Intent(SpeechIntentType.Phone, raw, afterCue, 0.93);
        }

        if (ContainsAny(lower, "by phone", "use phone", "with phone", "phone check in", "phone check-in", "my phone") ||
            Regex.IsMatch(lower, @"\bphone\b"))
            return Intent(SpeechIntentType.RouteByPhone, raw, confidence: 0.88);

        // Cued names ("my name is …") are strict — reject noise. A skip phrase ("I'm good") is no name.
        var cuedName = TryExtractCuedName(raw);
        if (!string.IsNullOrWhiteSpace(cuedName) && !IsSkipIntent(lower))
            return Intent(SpeechIntentType.Name, raw, cuedName, 0.93);

        // "name" alone, or "my name", routes by name. So does "name" as a word when the text does
        // not clean to a usable name.
        if (ContainsAny(lower, "by name", "use name", "with name", "name check in", "name check-in") ||
            Regex.IsMatch(lower, @"^(my\s+)?name$") ||
            (Regex.IsMatch(lower, @"\bname\b") && !NameExtractor.IsUsable(CleanName(raw))))
            return Intent(SpeechIntentType.RouteByName, raw, confidence: 0.88);

        // Only numerals count, so 7 to 15 digits anywhere in the text give a Phone intent at 0.85;
        // spoken number words do not.
        var digits = DigitsOnly(raw);
        if (digits.Length is >= 7 and <= 15)
            return Intent(SpeechIntentType.Phone, raw, digits, 0.85);

        // "yes" must be a whole word, so "yesterday" does not confirm.
        if (ContainsAny(lower, "confirm", "that's right", "that is correct", "looks good") || Regex.IsMatch(lower, @"\byes\b"))
            return Intent(SpeechIntentType.Confirm, raw, confidence: 0.88);
        if (ContainsAny(lower, "cancel", "never mind"))
            return Intent(SpeechIntentType.Cancel, raw, confidence: 0.85);

        // Checked before upsell matching so "no upgrades" is not stolen by a service name substring.
        if (IsSkipIntent(lower))
            return Intent(SpeechIntentType.SkipUpsell, raw, confidence: 0.90);

        // Runs after the skip check, so "no upgrades" is SkipUpsell even when it names an upsell.
        if (IsUpsellIntent(lower, out var upsellValue))
            return Intent(SpeechIntentType.UpsellChoice, raw, upsellValue, 0.9);

        if (categoryNames != null)
        {
            // A name said exactly comes first, then longer names, so "gel pedicure" wins over
            // "pedicure". The needle.Contains(lower) test also lets a short utterance match a longer
            // category name. A longer service said in full ("deluxe pedicure") is left to the services.
            foreach (var category in categoryNames
                         .OrderByDescending(c => c.Equals(lower, StringComparison.OrdinalIgnoreCase))
                         .ThenByDescending(c => c.Length))
            {
                var needle = category.ToLowerInvariant();
                // A service name longer than the category that also appears in the utterance
                // blocks this category, so the text falls through to the service loop.
                if ((lower.Equals(needle, StringComparison.Ordinal) ||
                    lower.Contains(needle) ||
                    needle.Contains(lower)) &&
                    serviceNames?.Any(s => s.Length > needle.Length && lower.Contains(s.ToLowerInvariant())) != true)
                {
                    return Intent(SpeechIntentType.CategoryChoice, raw, category, 0.92);
                }
            }
        }

        if (serviceNames != null)
        {
            // Longest service first, with substring tests in both directions, so the most specific
            // service name contained in the text wins.
            foreach (var service in serviceNames.OrderByDescending(s => s.Length))
            {
                var needle = service.ToLowerInvariant();
                if (lower.Contains(needle) || needle.Contains(lower))
                    return Intent(SpeechIntentType.ServiceChoice, raw, service, 0.9);
            }
        }

        // Keywords are tried in list order. pedicure, manicure and spa always return a
        // CategoryChoice at 0.8, using the longest category name containing the keyword, or the
        // keyword itself. Other keywords need want, like, pedicure or manicure in the text.
        // Example: "gel manicure please" hits "gel manicure" first and returns ServiceChoice "gel
        // manicure" at 0.72.
        var categoryKeywords = new[] { "jelly", "golden", "deluxe", "classic", "gel manicure", "gel pedicure", "manicure", "pedicure", "spa" };
        foreach (var keyword in categoryKeywords)
        {
            if (!lower.Contains(keyword))
                continue;
            if (keyword is "pedicure" or "manicure" or "spa")
            {
                var matched = categoryNames?
                    .OrderByDescending(c => c.Length)
                    .FirstOrDefault(c =>
                        c.Equals(keyword, StringComparison.OrdinalIgnoreCase) ||
                        c.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                        keyword.Contains(c, StringComparison.OrdinalIgnoreCase));
                return Intent(SpeechIntentType.CategoryChoice, raw, matched ?? keyword, 0.8);
            }

            if (lower.Contains("want") || lower.Contains("like") || lower.Contains("pedicure") || lower.Contains("manicure"))
                return Intent(SpeechIntentType.ServiceChoice, raw, keyword, 0.72);
        }

        // Technicians are checked in the order given, and the first name found as a substring
        // wins.
        if (technicianNames != null)
        {
            foreach (var tech in technicianNames)
            {
                if (lower.Contains(tech.ToLowerInvariant()))
                    return Intent(SpeechIntentType.TechnicianChoice, raw, tech, 0.9);
            }
        }

        var candidateName = CleanName(raw);
        // This is the fallback name guess. It is rejected when the text contains any digit or a
        // greeting word.
        if (NameExtractor.IsUsable(candidateName) &&
            !NameExtractor.LooksLikeKioskPrompt(raw) &&
            digits.Length == 0 &&
            !Regex.IsMatch(lower, @"\b(hello|hi|hey)\b"))
        {
            return Intent(SpeechIntentType.Name, raw, candidateName, 0.78);
        }

        // Reached when no rule matched; 0.2 is kept above the 0.1 used for text too short to
        // parse.
        return Intent(SpeechIntentType.Unknown, raw, confidence: 0.2);
    }

    private static SpeechIntent Intent(
        SpeechIntentType type,
        string raw,
        string? value = null,
        double confidence = 0.8) =>
        new()
        {
            Type = type,
            RawText = raw,
            ExtractedValue = value,
            Confidence = confidence,
        };

    /// <summary>
    /// Ordinal and case-sensitive, so callers pass already lower-cased text and lower-case needles.
    /// </summary>
    private static bool ContainsAny(string haystack, params string[] needles) =>
        needles.Any(n => haystack.Contains(n, StringComparison.Ordinal));

    /// <summary>
    /// Keeps every char that char.IsDigit accepts and drops spaces, dashes and parentheses.
    /// </summary>
    private static string DigitsOnly(string value) =>
        new(value.Where(char.IsDigit).ToArray());

    private static string CleanName(string value) => NameExtractor.Extract(value);

    /// <summary>Returns a name only when the speaker said a cue (“my name is …”, “me llamo …”, etc.).</summary>
    private static string? TryExtractCuedName(string raw)
    {
        string[] cuePatterns =
        {
            @"my name is\s+(.+)",
            @"me llamo\s+(.+)",
            @"mi nombre es\s+(.+)",
            @"call me\s+(.+)",
            @"i am\s+(.+)",
            @"i'm\s+(.+)",
            @"this is\s+(.+)",
        };

        foreach (var cue in cuePatterns)
        {
            var match = Regex.Match(raw, cue, RegexOptions.IgnoreCase);
            if (!match.Success)
                continue;
            var candidate = CleanName(match.Groups[1].Value);
            if (NameExtractor.IsUsable(candidate) && !NameExtractor.LooksLikeKioskPrompt(raw))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Any one of the three flags sends EnsureListeningAsync straight to the Windows engine.
    /// </summary>
    private bool ShouldPreferWindowsStt() =>
        _azureMicFailed || _azureAuthFailed || _useWindows;

    /// <summary>
    /// After a microphone failure the recognizer is only unhooked, in line with
    /// AbandonAzureRecognizerWithoutDispose; otherwise it is unhooked and then disposed.
    /// </summary>
    private void DisposeAzureRecognizer()
    {
        if (_azureMicFailed)
        {
            AbandonAzureRecognizerWithoutDispose();
            return;
        }

        if (_azureRecognizer == null)
            return;

        _azureRecognizer.Recognizing -= OnAzureRecognizing;
        _azureRecognizer.Recognized -= OnAzureRecognized;
        _azureRecognizer.Canceled -= OnAzureCanceled;
        _azureRecognizer.SessionStopped -= OnAzureSessionStopped;
        try { _azureRecognizer.Dispose(); } catch { }
        _azureRecognizer = null;
    }

    /// <summary>
    /// _disposed is set first, so the background restarts and listening starts that check it stop
    /// early. The listening stop is requested without waiting, speech is cancelled, and then each
    /// engine is unhooked and disposed. The gates are disposed last. Repeated calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        StopListening();
        CancelSpeech();
        DisposeAzureRecognizer();

        try { _azureSynthesizer?.Dispose(); } catch { }
        _azureSynthesizer = null;

        if (_windowsRecognizer != null)
        {
            _windowsRecognizer.SpeechRecognized -= OnWindowsRecognized;
            _windowsRecognizer.SpeechHypothesized -= OnWindowsHypothesized;
            try { _windowsRecognizer.Dispose(); } catch { }
            _windowsRecognizer = null;
        }

        try { _windowsSynthesizer?.Dispose(); } catch { }
        _windowsSynthesizer = null;

        _speakCts?.Dispose();
        _listenGate.Dispose();
        _speakGate.Dispose();
    }
}
