/*
 * Acts on a user utterance that has already been classified, possibly while the kiosk is still
 * speaking. HandleAsync first stops playback, clears any forced mute and records activity. It then
 * dispatches on the intent kind to a handler that answers a service question, clears and reopens
 * an input page, or moves to another check-in route. The edit, switch and answer handlers here set
 * the status message to the line they speak, so screen and voice match. A false result means the
 * phrase is ignored: unknown kinds, edits in admin mode or on idle pages, and blank answers.
 */
using SalonCheckin.State;
using SalonCheckin.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SalonCheckin.SpeechEngine;

/// <summary>
/// Handles mid-playback user utterances: repeat, edit, services Q&amp;A, switch mode, safe fallback.
/// </summary>
public sealed class InterruptHandler
{
    public static InterruptHandler Instance { get; } = new();

    private InterruptHandler()
    {
    }

    /// <summary>Dispatches a classified interrupt. Returns false if the phrase should be ignored silently.</summary>
    public async Task<bool> HandleAsync(
        SalonIntent intent,
        AppStateViewModel app,
        SpeechViewModel speech,
        IServiceProvider services)
    {
        // Runs before the dispatch because most branches below ask the response engine for their
        // text.
        SalonResponseEngine.Instance.EnsureLoaded(services);

        // Stopping playback is best-effort. A failure must not block handling the interrupt, so
        // any exception is swallowed.
        try { speech.Interrupt(); } catch { /* best-effort */ }
        SpeechGuard.Instance.ForceClearMute();
        app.RecordUserActivity();

        var lang = intent.Language;

        return intent.Kind switch
        {
            SalonIntentKind.Repeat => await HandleRepeatAsync(app, speech, lang).ConfigureAwait(true),

            SalonIntentKind.EditName => await HandleEditNameAsync(app, speech, lang).ConfigureAwait(true),
            SalonIntentKind.EditBirthday => await HandleEditBirthdayAsync(app, speech, lang).ConfigureAwait(true),
            SalonIntentKind.EditPhone => await HandleEditPhoneAsync(app, speech, lang).ConfigureAwait(true),

            SalonIntentKind.ServiceIncludes => await SpeakAndResumeAsync(
                    app, speech, SalonResponseEngine.Instance.AnswerIncludes(intent)).ConfigureAwait(true),
            SalonIntentKind.ServicePrice => await SpeakAndResumeAsync(
                    app, speech, SalonResponseEngine.Instance.AnswerPrice(intent)).ConfigureAwait(true),
            SalonIntentKind.ServiceTypes => await SpeakAndResumeAsync(
                    app, speech, SalonResponseEngine.Instance.AnswerTypes(intent)).ConfigureAwait(true),

            SalonIntentKind.SwitchToPhone => await HandleSwitchPhoneAsync(app, speech, lang).ConfigureAwait(true),
            SalonIntentKind.SwitchToName => await HandleSwitchNameAsync(app, speech, lang).ConfigureAwait(true),
            SalonIntentKind.SwitchToMobile => await HandleSwitchMobileAsync(app, speech, services, lang).ConfigureAwait(true),
            SalonIntentKind.SwitchToQr => await HandleSwitchQrAsync(app, speech, lang).ConfigureAwait(true),

            SalonIntentKind.Fallback => await FallbackHandler.Instance.HandleAsync(app, speech, lang).ConfigureAwait(true),

            _ => false,
        };
    }

    private static async Task<bool> HandleRepeatAsync(
        AppStateViewModel app,
        SpeechViewModel speech,
        string lang)
    {
        // Builds the repeat from the last line spoken and the current status message, in the
        // intent's language. A blank result makes SpeakAndResumeAsync return false.
        var body = SalonResponseEngine.Instance.BuildRepeatBody(speech.LastSpoken, app.StatusMessage, lang);
        return await SpeakAndResumeAsync(app, speech, body).ConfigureAwait(true);
    }

    private static async Task<bool> HandleEditNameAsync(
        AppStateViewModel app,
        SpeechViewModel speech,
        string lang)
    {
        // Edits are refused in admin mode and on the greeting, route-choice and reset pages.
        // Returning false lets the caller treat the phrase as ignored.
        if (IsAdminOrIdle(app))
        {
            return false;
        }

        // Both the session value and the page's own field are cleared before the transition, so
        // the name page opens empty.
        app.Session.NameInput = string.Empty;
        app.NamePage.Clear();
        app.TransitionTo(SalonCheckin.State.AppState.InputName);

        var ack = SalonResponseEngine.Instance.GetIntentAck(SalonIntentKind.EditName, lang);
        app.StatusMessage = ack;
        await SpeechGuard.Instance.SpeakAsync(speech, ack, clearMute: true).ConfigureAwait(true);
        return true;
    }

    private static async Task<bool> HandleEditBirthdayAsync(
        AppStateViewModel app,
        SpeechViewModel speech,
        string lang)
    {
        if (IsAdminOrIdle(app))
        {
            return false;
        }

        // The birthday page is reset before the transition, so its earlier entry is not shown
        // again.
        app.BirthdayPage.Reset();
        app.TransitionTo(SalonCheckin.State.AppState.InputBirthday);

        var ack = SalonResponseEngine.Instance.GetIntentAck(SalonIntentKind.EditBirthday, lang);
        app.StatusMessage = ack;
        await SpeechGuard.Instance.SpeakAsync(speech, ack, clearMute: true).ConfigureAwait(true);
        return true;
    }

    private static async Task<bool> HandleEditPhoneAsync(
        AppStateViewModel app,
        SpeechViewModel speech,
        string lang)
    {
        if (IsAdminOrIdle(app))
        {
            return false;
        }

        // The phone page and the session's phone value are both cleared before moving to the phone
        // page.
        app.PhonePage.Clear();
        app.Session.PhoneInput = string.Empty;
        app.TransitionTo(SalonCheckin.State.AppState.InputPhone);

        var ack = SalonResponseEngine.Instance.GetIntentAck(SalonIntentKind.EditPhone, lang);
        app.StatusMessage = ack;
        await SpeechGuard.Instance.SpeakAsync(speech, ack, clearMute: true).ConfigureAwait(true);
        return true;
    }

    private static async Task<bool> HandleSwitchPhoneAsync(
        AppStateViewModel app,
        SpeechViewModel speech,
        string lang)
    {
        // Switch handlers speak their acknowledgement with clearMute false and change the route
        // only after it has been awaited. The new page's activity therefore follows the spoken
        // acknowledgement.
        var ack = SalonResponseEngine.Instance.GetIntentAck(SalonIntentKind.SwitchToPhone, lang);
        app.StatusMessage = ack;
        await SpeechGuard.Instance.SpeakAsync(speech, ack, clearMute: false).ConfigureAwait(true);
        app.ChoosePhoneRoute();
        // The phone route restarts listening through SpeechGuard, while the name switch uses the
        // smart engine's name listening instead.
        SpeechGuard.Instance.BeginListening();
        return true;
    }

    private static async Task<bool> HandleSwitchNameAsync(
        AppStateViewModel app,
        SpeechViewModel speech,
        string lang)
    {
        var ack = SalonResponseEngine.Instance.GetIntentAck(SalonIntentKind.SwitchToName, lang);
        app.StatusMessage = ack;
        await SpeechGuard.Instance.SpeakAsync(speech, ack, clearMute: false).ConfigureAwait(true);
        app.ChooseNameRoute();
        SmartSpeechEngine.Instance.BeginNameListening();
        return true;
    }

    private static async Task<bool> HandleSwitchMobileAsync(
        AppStateViewModel app,
        SpeechViewModel speech,
        IServiceProvider? services,
        string lang)
    {
        var ack = SalonResponseEngine.Instance.GetIntentAck(SalonIntentKind.SwitchToMobile, lang);
        app.StatusMessage = ack;
        await SpeechGuard.Instance.SpeakAsync(speech, ack, clearMute: false).ConfigureAwait(true);
        // services may be null here. In that case App.Services is used to start the mobile QR
        // command handler before it is activated.
        VoiceCommands.MobileQrVoiceCommandHandler.Instance.EnsureStarted(services ?? App.Services);
        await VoiceCommands.MobileQrVoiceCommandHandler.Instance.ActivateFromEngineAsync().ConfigureAwait(true);
        return true;
    }

    private static async Task<bool> HandleSwitchQrAsync(
        AppStateViewModel app,
        SpeechViewModel speech,
        string lang)
    {
        var ack = SalonResponseEngine.Instance.GetIntentAck(SalonIntentKind.SwitchToQr, lang);
        app.StatusMessage = ack;
        await SpeechGuard.Instance.SpeakAsync(speech, ack, clearMute: false).ConfigureAwait(true);
        // The QR switch only changes the route and starts no listening itself.
        app.ChooseQrRoute();
        return true;
    }

    private static async Task<bool> SpeakAndResumeAsync(
        AppStateViewModel app,
        SpeechViewModel speech,
        string line)
    {
        // A blank answer speaks nothing and returns false, so the question is treated as ignored
        // instead of leaving an empty status line.
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        app.StatusMessage = line;
        await SpeechGuard.Instance.SpeakAsync(speech, line, clearMute: true).ConfigureAwait(true);
        return true;
    }

    /// <summary>
    /// Idle here means the greeting, route-choice or reset state. Admin mode counts whatever the
    /// state.
    /// </summary>
    private static bool IsAdminOrIdle(AppStateViewModel app) =>
        app.IsAdminMode || app.CurrentState is AppState.Greeting or AppState.RouteChoice or AppState.Reset;
}
