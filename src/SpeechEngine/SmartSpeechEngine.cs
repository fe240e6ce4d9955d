using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.AppointmentVisitFlow;
using SalonCheckin.BirthdayFlow;
using SalonCheckin.NameDetection;
using SalonCheckin.PhoneDetection;
using SalonCheckin.ViewModels;
using SalonCheckin.VoiceCommands;

namespace SalonCheckin.SpeechEngine;

/// <summary>
/// Hands each recognized sentence to the handler that owns it in the current state
/// (<see cref="IntentRouter.Resolve"/> names the step, <see cref="SpeechOwners.Pick"/> the owner).
/// Sentences nobody takes go on to the view-model's general intent parsing.
/// </summary>
public sealed class SmartSpeechEngine
{
    public static SmartSpeechEngine Instance { get; } = new();

    private IServiceProvider? _services;
    private AppStateViewModel? _app;
    private SpeechViewModel? _speech;
    private bool _started;

    private SmartSpeechEngine()
    {
    }

    /// <summary>Called for every utterance; wires the speech handlers once both view-models resolve.</summary>
    public void EnsureStarted(IServiceProvider? services)
    {
        if (_started || services is null)
        {
            return;
        }

        _app = services.GetService<AppStateViewModel>();
        _speech = services.GetService<SpeechViewModel>();
        if (_app is null || _speech is null)
        {
            return;
        }

        _services = services;
        SpeechGuard.Instance.Bind(_speech, _app);
        BackgroundNameListener.Instance.Start(services);
        LeaveLaterGuard.Instance.Bind(_app, _speech);
        _started = true;
    }

    /// <summary>Reopens the mic for a name after the guest switched to the name route.</summary>
    public void BeginNameListening()
    {
        SpeechGuard.Instance.BeginListening();
        _speech?.StartListening();
    }

    /// <summary>True when the sentence was taken by a handler.</summary>
    public Task<bool> TryHandleRecognizedAsync(string text)
    {
        if (!_started || string.IsNullOrWhiteSpace(text))
        {
            return Task.FromResult(false);
        }

        // Recognition arrives on the recognizer's thread; the handlers drive the screens. Invoke
        // (not BeginInvoke) so a handler marks the sentence taken before the recognizer's other
        // listeners see it.
        var dispatcher = Application.Current?.Dispatcher;
        return dispatcher is null || dispatcher.CheckAccess()
            ? RouteAsync(text)
            : dispatcher.Invoke(() => RouteAsync(text));
    }

    private async Task<bool> RouteAsync(string text)
    {
        var app = _app!;
        var speech = _speech!;
        var leave = LeaveLaterGuard.Instance;
        var intent = SalonIntentRouter.Instance.Classify(text);
        var owner = SpeechOwners.Pick(
            IntentRouter.Instance.Resolve(app),
            app.Session.Route,
            intent.Kind,
            leave.IsPending,
            leave.LooksLikeLeave(text, app.CurrentState) && leave.CanOffer(app),
            BirthdayCollector.Instance.IsCollecting);

        switch (owner)
        {
            case SpeechOwner.LeaveLater:
                return leave.IsPending
                    ? await leave.HandleReplyAsync(text).ConfigureAwait(true)
                    : await leave.OfferAsync().ConfigureAwait(true);
            case SpeechOwner.MobileQr:
                // Taken either way, but acted on only where the handler's own state guard lets it
                // (not while a ticket prints, say).
                if (MobileQrVoiceCommandHandler.AcceptsQrAt(app.CurrentState))
                {
                    MobileQrVoiceCommandHandler.Instance.EnsureStarted(_services);
                    await MobileQrVoiceCommandHandler.Instance.ActivateFromEngineAsync().ConfigureAwait(true);
                }

                return true;
            case SpeechOwner.Interrupt:
                return await InterruptHandler.Instance.HandleAsync(intent, app, speech, _services!).ConfigureAwait(true);
            case SpeechOwner.NameListener:
                if (await BackgroundNameListener.Instance.TryProcessSilentAsync(text).ConfigureAwait(true))
                {
                    return true;
                }

                goto case SpeechOwner.NameDetection;
            case SpeechOwner.NameDetection:
                NameDetectionOverride.Instance.EnsureStarted(_services!);
                await NameDetectionOverride.Instance.HandleClientSpeechAsync(text).ConfigureAwait(true);
                return NameDetectionOverride.IsHandling;
            case SpeechOwner.PhoneDetection:
                PhoneDetectionOverride.Instance.EnsureStarted(_services);
                await PhoneDetectionOverride.Instance.HandleClientSpeechAsync(text).ConfigureAwait(true);
                return PhoneDetectionOverride.IsHandling;
            case SpeechOwner.Birthday:
                return BirthdayCollector.Instance.TryHandleSpeech(text);
            case SpeechOwner.Appointment:
                return AppointmentVisitOverride.Instance.TryHandleSpeech(text);
            default:
                return false;
        }
    }
}
