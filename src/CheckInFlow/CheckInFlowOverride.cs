/*
 * For a QR check-in with a known customer, this code skips the Listening step and speaks a single
 * welcome once service selection opens. It watches CurrentState changes on the shared
 * AppStateViewModel. On Listening it queues a jump to ServiceSelection on the UI dispatcher. On
 * ServiceSelection it starts one delayed greeting per session; _qrGreetingHandled and
 * _greetingGeneration stop duplicate or stale greetings, and Idle or Reset re-arms them. Start
 * must resolve both view models before any event is handled, and Stop detaches the handler.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using SalonCheckin.Models;
using SalonCheckin.State;
using SalonCheckin.VoiceSanitizer;
using SalonCheckin.Services;
using SalonCheckin.ViewModels;

namespace SalonCheckin.CheckInFlow;

/// <summary>
/// QR handles its own welcome. Identified customers (name / phone search, staff pick)
/// must NOT greet by name — ClientInfoFlowOverride owns that when route is identified.
/// </summary>
internal static class CheckInFlowInitializer
{
    /// <summary>
    /// The module initializer runs once, when the module is first loaded, so the override registers
    /// itself without being called from app startup code.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize()
    {
        // The callback starts the singleton with App.Services and hooks the app's Exit event to
        // call Stop; any exception from Stop at exit is ignored.
        SalonCheckin.Helpers.ModuleStartup.Begin(nameof(CheckInFlowInitializer), app =>
        {
            CheckInFlowOverride.Instance.Start(App.Services);
            app.Exit += (_, _) => { try { CheckInFlowOverride.Instance.Stop(); } catch { /* ignore */ } };
        });
    }
}

public sealed class CheckInFlowOverride
{
    /// <summary>
    /// One shared instance, because the module initializer and the exit handler both need to reach
    /// the same subscribed object.
    /// </summary>
    public static CheckInFlowOverride Instance { get; } = new();

    private AppStateViewModel? _app;
    private SpeechViewModel? _speech;
    private bool _started;
    /// <summary>
    /// This is set the first time ServiceSelection is reached and cleared only on Idle or Reset, so
    /// at most one greeting is scheduled per session.
    /// </summary>
    private bool _qrGreetingHandled;
    private bool _speakingOurs;
    /// <summary>
    /// Each scheduled greeting captures the counter value it was started with. A greeting whose
    /// captured value no longer matches after the delay gives up.
    /// </summary>
    private int _greetingGeneration;

    private CheckInFlowOverride() { }

    public void Start(IServiceProvider services)
    {
        // A repeated Start does nothing. If either view model cannot be resolved, _started stays
        // false and nothing is subscribed, so a later Start can try again.
        if (_started) return;
        _app = services.GetService(typeof(AppStateViewModel)) as AppStateViewModel;
        _speech = services.GetService(typeof(SpeechViewModel)) as SpeechViewModel;
        if (_app == null || _speech == null) return;

        _started = true;
        _app.PropertyChanged += OnAppPropertyChanged;
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        if (_app != null) _app.PropertyChanged -= OnAppPropertyChanged;
        _app = null;
        _speech = null;
    }

    private void OnAppPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so the state is re-read in
        // that case as well.
        if (e.PropertyName is not (nameof(AppStateViewModel.CurrentState) or null or ""))
            return;
        if (_app == null || _speech == null) return;

        var state = _app.CurrentState;

        if (state is AppState.Idle or AppState.Reset)
        {
            _qrGreetingHandled = false;
            return;
        }

        if (!IsQrCustomerSession(_app))
            return;

        if (state == AppState.Listening)
        {
            // Without an Application dispatcher, for example during shutdown, the skip is dropped.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;

            // Background priority lets pending higher-priority work run first. The checks below
            // are repeated because the state or route may have changed before this runs.
            dispatcher.BeginInvoke(new Action(() =>
            {
                if (_app == null || _speech == null) return;
                if (_app.CurrentState != AppState.Listening) return;
                if (!IsQrCustomerSession(_app)) return;

                _speech.Interrupt();
                _app.Session.SkipVoice = true;
                _app.TransitionTo(AppState.ServiceSelection, suppressStatusMessage: false);
            }), System.Windows.Threading.DispatcherPriority.Background);
            return;
        }

        if (state != AppState.ServiceSelection)
            return;

        if (_qrGreetingHandled)
            return;

        _qrGreetingHandled = true;
        // Example: a greeting is scheduled with gen 1. A reset and a new session then schedule gen
        // 2 before the 2.5 s wait ends, so gen 1 returns without speaking.
        var gen = System.Threading.Interlocked.Increment(ref _greetingGeneration);
        _ = SpeakQrGreetingOnceAsync(gen);
    }

    private async Task SpeakQrGreetingOnceAsync(int generation)
    {
        var app = _app;
        var speech = _speech;
        if (app == null || speech == null)
            return;

        // A missing or blank name is spoken as "guest".
        var name = app.Session.Customer?.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name))
            name = "guest";

        var line = VoicePhrases.WelcomeToServices(name, true);

        try
        {
            // The 2.5 s wait gives other flows time to claim the welcome first.
            await Task.Delay(2500).ConfigureAwait(true);

            if (generation != System.Threading.Volatile.Read(ref _greetingGeneration))
                return;

            // If the user has already left service selection during the wait, nothing is spoken
            // and listening is not restarted.
            if (app.CurrentState != AppState.ServiceSelection)
                return;

            // If the session will not grant the category welcome, another flow owns it. This
            // greeting then only hands the turn back to listening.
            if (!app.Session.TryClaimCategoryWelcome())
            {
                RestoreSpeakTurn(app, speech);
                return;
            }

            speech.Interrupt();
            _speakingOurs = true;
            app.StatusMessage = line;
            app.Session.SkipVoice = true;
            // Cancellation of the speech is swallowed so that listening is still restored
            // afterwards.
            try
            {
                await speech.SpeakAsync(line).ConfigureAwait(true);
            }
            catch (OperationCanceledException) { }
            finally
            {
                _speakingOurs = false;
            }

            RestoreSpeakTurn(app, speech);
        }
        catch
        {
            _speakingOurs = false;
            RestoreSpeakTurn(app, speech);
        }
    }

    private static void RestoreSpeakTurn(AppStateViewModel app, SpeechViewModel speech)
    {
        // Listening resumes, and SkipVoice is cleared, only while the app is still on
        // ServiceSelection. Errors from StartListening are ignored.
        if (app.CurrentState != AppState.ServiceSelection)
            return;

        app.Session.SkipVoice = false;
        try
        {
            speech.StartListening();
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// A session counts only when the route is ByQr and a customer object is already attached.
    /// </summary>
    private static bool IsQrCustomerSession(AppStateViewModel app)
    {
        return app.Session.Route == RouteChoice.ByQr
            && app.Session.Customer != null;
    }
}
