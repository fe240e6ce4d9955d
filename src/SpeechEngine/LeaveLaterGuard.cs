/*
 * Runs a spoken yes/no confirmation before resetting the kiosk when a customer says they will come
 * back later. The single shared instance holds the bound view models, a pending flag, a one-retry
 * flag and a silence timer. OfferAsync asks the question and marks the guard pending, and
 * HandleReplyAsync then interprets each reply. A yes, or ten seconds of silence after a prompt,
 * speaks a goodbye and returns to the welcome page. A no speaks a stay line and clears the pending
 * state.
 */
using SalonCheckin.Services;
using SalonCheckin.State;
using SalonCheckin.ViewModels;

namespace SalonCheckin.SpeechEngine;

/// <summary>
/// Confirms before resetting the kiosk after the user asks to come back later.
/// </summary>
internal sealed class LeaveLaterGuard
{
    /// <summary>
    /// Seconds of silence after a prompt before the kiosk leaves on its own.
    /// </summary>
    private const int SilenceSeconds = 10;

    public static LeaveLaterGuard Instance { get; } = new();
    public bool IsPending => _pending;

    private AppStateViewModel? _app;
    private SpeechViewModel? _speech;
    private System.Windows.Threading.DispatcherTimer? _silenceTimer;
    private bool _pending;
    private bool _askedOnce;

    private LeaveLaterGuard()
    {
    }

    public void Bind(AppStateViewModel app, SpeechViewModel speech)
    {
        // A null argument keeps the previously bound value, so a partial rebind does not unbind
        // anything.
        _app = app ?? _app;
        _speech = speech ?? _speech;
    }

    public bool CanOffer(AppStateViewModel app)
    {
        if (app.IsAdminMode)
        {
            return false;
        }

        // The offer is never made on the welcome, method, listening, idle, confirmation,
        // QR-detected or daily check-ins pages.
        return app.CurrentState is not (
            AppState.Greeting or AppState.RouteChoice or AppState.Listening
            or AppState.Idle or AppState.Confirmation or AppState.QRScanDetected
            or AppState.DailyCheckIns);
    }

    public bool LooksLikeLeave(string text, AppState state)
    {
        // Order matters. Skip phrases never count, and a back phrase counts only if it is also an
        // explicit leave-later phrase. Explicit leave-later phrases count on any page, before the
        // page-specific checks below.
        if (SpokenNavPhrases.IsSkip(text))
        {
            return false;
        }

        if (SpokenNavPhrases.IsBack(text) && !SpokenNavPhrases.IsLeaveLater(text))
        {
            return false;
        }

        if (SpokenNavPhrases.IsLeaveLater(text))
        {
            return true;
        }

        // Softer leave wording is ignored on the QR, greeting and route-choice pages and accepted
        // only elsewhere.
        if (state == AppState.QRScanDetected)
        {
            return false;
        }

        if (state is AppState.Greeting or AppState.RouteChoice)
        {
            return false;
        }

        return SpokenNavPhrases.IsSoftLeave(text);
    }

    public async Task<bool> OfferAsync()
    {
        var app = _app;
        var speech = _speech;
        if (app is null || speech is null)
        {
            return false;
        }

        if (!CanOffer(app))
        {
            return false;
        }

        // Any older timer is stopped and the retry flag is reset, so each new offer allows one
        // clarifying re-ask.
        StopSilenceTimer();
        _pending = true;
        _askedOnce = false;
        app.RecordUserActivity();

        try
        {
            speech.Interrupt();
        }
        catch
        {
            // ignored
        }

        SpeechGuard.Instance.ForceClearMute();

        var prompt = VoicePhrases.LeaveLaterConfirm;
        app.StatusMessage = prompt;
        try
        {
            await SpeechGuard.Instance.SpeakAsync(speech, prompt, clearMute: true).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }

        // If the pending state was cleared while the prompt was speaking, no timer is started.
        // True still reports that the offer was handled.
        if (!_pending)
        {
            return true;
        }

        StartSilenceTimer();
        return true;
    }

    public async Task<bool> HandleReplyAsync(string text)
    {
        var app = _app;
        var speech = _speech;
        // When the guard is unbound, the pending state is dropped and the reply is still reported
        // as consumed.
        if (app is null || speech is null)
        {
            Clear();
            return true;
        }

        // Yes is tested before no, so "yes, stay" leaves because it contains "yes".
        if (IsYes(text))
        {
            await LeaveAsync(app, speech).ConfigureAwait(true);
            return true;
        }

        if (IsNo(text))
        {
            await StayAsync(app, speech).ConfigureAwait(true);
            return true;
        }

        // The first unclear reply re-asks and restarts the ten-second timer. Later unclear replies
        // are consumed silently while that timer keeps running, so silence after the re-ask still
        // ends in leaving.
        if (!_askedOnce)
        {
            _askedOnce = true;
            app.RecordUserActivity();
            var again = VoicePhrases.LeaveLaterConfirmAgain;
            app.StatusMessage = again;
            try
            {
                await SpeechGuard.Instance.SpeakAsync(speech, again, clearMute: true).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
            }

            StartSilenceTimer();
            return true;
        }

        return true;
    }

    public void Clear()
    {
        StopSilenceTimer();
        _pending = false;
        _askedOnce = false;
    }

    private void StartSilenceTimer()
    {
        StopSilenceTimer();
        // Without a WPF application dispatcher no timer is created. The silence path then never
        // fires, and only an explicit reply resolves the prompt.
        if (System.Windows.Application.Current?.Dispatcher is null)
        {
            return;
        }

        // A fresh timer is made for each prompt at Background priority. The tick handler stops it,
        // so it fires only once.
        _silenceTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(SilenceSeconds),
        };
        _silenceTimer.Tick += OnSilenceTick;
        _silenceTimer.Start();
    }

    private void StopSilenceTimer()
    {
        if (_silenceTimer is null)
        {
            return;
        }

        _silenceTimer.Stop();
        _silenceTimer.Tick -= OnSilenceTick;
        _silenceTimer = null;
    }

    private void OnSilenceTick(object? sender, EventArgs e)
    {
        StopSilenceTimer();
        // A tick that arrives after the prompt was resolved does nothing.
        if (!_pending)
        {
            return;
        }

        var app = _app;
        var speech = _speech;
        if (app is null)
        {
            Clear();
            return;
        }

        // Fire-and-forget. A null speech view model skips the goodbye but still resets the kiosk.
        _ = LeaveAsync(app, speech);
    }

    private async Task LeaveAsync(AppStateViewModel app, SpeechViewModel? speech)
    {
        // Clearing first makes IsPending false and stops the timer before the goodbye plays.
        Clear();
        if (speech is not null)
        {
            var bye = VoicePhrases.LeaveLaterBye;
            app.StatusMessage = bye;
            try
            {
                await SpeechGuard.Instance.SpeakAsync(speech, bye, clearMute: false).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Reached even if the goodbye was cancelled.
        app.ResetToWelcomePage();
    }

    private async Task StayAsync(AppStateViewModel app, SpeechViewModel speech)
    {
        Clear();
        var stay = VoicePhrases.LeaveLaterStay;
        app.StatusMessage = stay;
        try
        {
            await SpeechGuard.Instance.SpeakAsync(speech, stay, clearMute: true).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static bool IsYes(string text)
    {
        var lower = text.Trim().ToLowerInvariant();
        // Exact short answers, after trimming and lower-casing, including Spanish si with or
        // without the accent.
        if (lower is "yes" or "yep" or "yup" or "yeah" or "sure" or "okay" or "ok" or "si" or "sí")
        {
            return true;
        }

        return lower.Contains("yes", StringComparison.Ordinal)
               || (lower.Contains("leaving", StringComparison.Ordinal) && !lower.Contains("not leaving", StringComparison.Ordinal))
               || lower.Contains("i am leaving", StringComparison.Ordinal)
               || lower.Contains("that's right", StringComparison.Ordinal)
               || lower.Contains("come back later", StringComparison.Ordinal);
    }

    private static bool IsNo(string text)
    {
        var lower = text.Trim().ToLowerInvariant();
        // Text that is itself a leave-later phrase is never read as no, even when a check below
        // would match it.
        if (SpokenNavPhrases.IsLeaveLater(lower))
        {
            return false;
        }

        if (lower is "no" or "nope" or "nah" or "stay")
        {
            return true;
        }

        return lower.Contains("keep going", StringComparison.Ordinal)
               || lower.Contains("continue", StringComparison.Ordinal)
               || lower.Contains("not leaving", StringComparison.Ordinal)
               || lower.Contains("stay", StringComparison.Ordinal);
    }
}
