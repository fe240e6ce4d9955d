/*
 * Posts a check-in event through ISalonCheckinPosApiClient when the app state becomes PrintTicket.
 * The work is queued on the UI dispatcher and sent from a thread-pool task. A dedupe key taken
 * from ticket, client, phone or name stops the same check-in from being posted twice, and it is
 * cleared on Idle, Greeting or Reset or after a failed post. A gate allows only one post in flight
 * at a time. Stop unsubscribes and resets all of this state.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.Services;
using SalonCheckin.State;
using SalonCheckin.ViewModels;
using Timer = System.Threading.Timer;

namespace SalonCheckin.SalonCheckinApi;

/// <summary>
/// Posts a check-in event when the kiosk reaches a final flow state.
/// </summary>
public sealed class SalonCheckinEventPublisher
{
    public static SalonCheckinEventPublisher Instance { get; } = new();

    private AppStateViewModel? _app;
    private IServiceProvider? _services;
    private bool _started;
    /// <summary>
    /// Key of the last post started, compared case-sensitively.
    /// </summary>
    private string? _lastPostedTicket;
    /// <summary>
    /// 0 when free and 1 while a post is in flight, switched with Interlocked.
    /// </summary>
    private int _publishGate;

    private SalonCheckinEventPublisher()
    {
    }

    /// <summary>
    /// Returns without marking itself started when AppStateViewModel isn't registered, so a later
    /// Start can retry.
    /// </summary>
    public void Start(IServiceProvider services)
    {
        if (_started)
            return;

        _services = services;
        _app = services.GetService<AppStateViewModel>();
        if (_app == null)
            return;

        _started = true;
        _app.PropertyChanged += OnAppPropertyChanged;
    }

    public void Stop()
    {
        if (!_started)
            return;

        _started = false;
        if (_app != null)
            _app.PropertyChanged -= OnAppPropertyChanged;

        _app = null;
        _services = null;
        _lastPostedTicket = null;
        Interlocked.Exchange(ref _publishGate, 0);
    }

    private void OnAppPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(AppStateViewModel.CurrentState) or null or ""))
            return;
        if (_app == null)
            return;

        if (_app.CurrentState is AppState.Idle or AppState.Greeting or AppState.Reset)
        {
            _lastPostedTicket = null;
            return;
        }

        switch (_app.CurrentState)
        {
            case AppState.PrintTicket:
            {
                var d = System.Windows.Application.Current?.Dispatcher;
                if (d == null)
                    return;

                // Publishing is deferred to the dispatcher at Background priority, and nothing
                // happens without an Application dispatcher.
                d.BeginInvoke(DispatcherPriority.Background, new Action(QueuePublish));
                return;
            }
        }
    }

    private void QueuePublish()
    {
        var app = _app;
        var services = _services;
        if (app == null || services == null)
            return;

        // The key falls back from ticket number to active override ticket, client id, phone and
        // then name, skipping blank ones; a blank key means nothing is posted.
        var ticket = new[]
        {
            app.Session.Ticket?.TicketNumber,
            SalonCheckin.TicketFlow.TicketFlowOverride.Instance.ActiveTicketNumber,
            app.Session.Customer?.ClientId,
            app.Session.PhoneInput,
            app.Session.NameInput
        }.FirstOrDefault(key => !string.IsNullOrWhiteSpace(key));
        if (string.IsNullOrWhiteSpace(ticket))
            return;

        if (string.Equals(_lastPostedTicket, ticket, StringComparison.Ordinal))
            return;

        // Unlike the registration payload, the phone is passed as stored, without stripping it to
        // digits.
        var phone = app.Session.Customer?.Phone ?? app.Session.PhoneInput;
        var name = SalonCheckin.Helpers.ClientNameGuard.BestOf(app.Session.QrToken?.Name, app.Session.Customer?.Name)
                   ?? SalonCheckin.Helpers.ClientNameGuard.Resolve(app.Session.Customer?.Name, app.Session.NameInput);
        // Client id falls back from the customer id to the phone and then to the key. With no
        // customer and phone "5551234", the client id is "5551234".
        var clientId = !string.IsNullOrWhiteSpace(app.Session.Customer?.ClientId)
            ? app.Session.Customer.ClientId
            : !string.IsNullOrWhiteSpace(phone)
                ? phone
                : ticket!;

        // If a post is already in flight, this request is dropped rather than queued, and the key
        // is not recorded, so a later PrintTicket can still post.
        if (Interlocked.CompareExchange(ref _publishGate, 1, 0) != 0)
            return;

        _lastPostedTicket = ticket;

        _ = Task.Run(async () =>
        {
            try
            {
                // When no API client is registered the task ends without posting, and the key
                // stays recorded.
                var api = services.GetService<ISalonCheckinPosApiClient>();
                if (api == null)
                    return;

                await api.PostCheckInEventAsync(clientId!, phone, name, ticket).ConfigureAwait(false);
            }
            catch
            {
                // Clearing the key after a failure lets the next PrintTicket post the same
                // check-in again.
                _lastPostedTicket = null;
            }
            finally
            {
                // The gate is released whether the post succeeded, failed or was skipped.
                Interlocked.Exchange(ref _publishGate, 0);
            }
        });
    }
}
