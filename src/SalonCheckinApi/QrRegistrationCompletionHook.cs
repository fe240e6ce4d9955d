/*
 * Watches the kiosk's app state and, when a QR-based session reaches Listening or
 * CustomerLookupByToken, queues a registration-completion POST on the UI dispatcher. QueueSend
 * builds the payload through RegistrationPayloadFactory without ticket details, skips it when the
 * phone and name are too thin or no salon id is set, and drops duplicates by a phone, name and
 * client id key. The send runs fire-and-forget. A failure clears the key so a later state change
 * can retry, and returning to a start-of-flow state also clears it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.Configuration;
using SalonCheckin.Models;
using SalonCheckin.Services;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.State;
using SalonCheckin.ViewModels;

namespace SalonCheckin.SalonCheckinApi;

/// <summary>Encola el POST de confirmación de registro cuando el cliente llena nombre + celular en el kiosk.</summary>
public sealed class QrRegistrationCompletionHook
{
    /// <summary>
    /// Single shared instance, since the constructor is private.
    /// </summary>
    public static QrRegistrationCompletionHook Instance { get; } = new();

    private AppStateViewModel? _app;
    private IServiceProvider? _services;
    private RegistrationCompletionService? _api;
    private bool _started;
    /// <summary>
    /// Key of the last queued send, cleared on start-of-flow states or when a send fails.
    /// </summary>
    private string? _lastSentKey;

    private QrRegistrationCompletionHook() { }

    /// <summary>
    /// If app state or API options aren't registered, it returns without marking itself started, so
    /// a later Start call can try again.
    /// </summary>
    public void Start(IServiceProvider services)
    {
        if (_started)
            return;

        _services = services;
        _app = services.GetService<AppStateViewModel>();
        var options = services.GetService<SalonCheckinPosApiOptions>();
        if (_app == null || options == null)
            return;

        _api = new RegistrationCompletionService(options);
        _started = true;
        _app.PropertyChanged += OnAppPropertyChanged;
    }

    private void OnAppPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so it is handled like a
        // CurrentState change.
        if (e.PropertyName is not (nameof(AppStateViewModel.CurrentState) or null or ""))
            return;
        if (_app == null)
            return;

        switch (_app.CurrentState)
        {
            case AppState.Welcome:
            case AppState.WelcomeBackCountdown:
            case AppState.Reset:
            case AppState.RouteSelection:
                // Clearing the key lets a later customer with identical data be sent again.
                _lastSentKey = null;
                return;
        }

        if (_app.CurrentState != AppState.Listening &&
            _app.CurrentState != AppState.CustomerLookupByToken)
            return;

        // Goes on when the route is ByQr or a QR token is present, so a session with a token but a
        // different route still counts.
        if (_app.Session.Route != RouteChoice.ByQr && _app.Session.QrToken == null)
            return;

        // Deferred to the UI dispatcher at Background priority, so the payload reads the session
        // as it stands then. Nothing is queued without an Application dispatcher.
        _ = Application.Current?.Dispatcher?.BeginInvoke(
            DispatcherPriority.Background,
            new Action(QueueSend));
    }

    private void QueueSend()
    {
        // Snapshots the fields into locals so the later checks and the task all use the same
        // instances.
        var app = _app;
        var api = _api;
        var services = _services;
        if (app == null || api == null || services == null)
            return;

        var settings = services.GetService<ISettingsService>()?.Current;
        var payload = RegistrationPayloadFactory.Build(settings, app, includeTicketDetails: false);

        var phoneKey = payload.ClientPhone;
        // No exigir 10 dígitos aquí: PhoneInput puede llegar en diferido durante el flujo de registro.
        if (phoneKey.Length < 7 && string.IsNullOrWhiteSpace(payload.ClientName))
            return;
        if (string.IsNullOrWhiteSpace(payload.SalonId))
            return;

        // For example "5551234567|Client|phone-5551234567". It is compared without regard to case.
        var key = $"{phoneKey}|{payload.ClientName}|{payload.ClientId}";
        if (string.Equals(_lastSentKey, key, StringComparison.OrdinalIgnoreCase))
            return;

        // Recorded before the request starts so that state changes during the send don't queue the
        // same data twice.
        _lastSentKey = key;

        _ = Task.Run(async () =>
        {
            try
            {
                await api.SendRegistrationCompletionAsync(payload).ConfigureAwait(false);
            }
            catch
            {
                // Clearing the key after a failure lets the next qualifying state change send
                // again.
                _lastSentKey = null;
            }
        });
    }
}

/// <summary>Construye el payload de confirmación de registro.</summary>
internal static class RegistrationPayloadFactory
{
    /// <summary>
    /// Builds the payload from the session and kiosk settings. Ticket total, points, lines and
    /// technician are filled only when includeTicketDetails is true, and are null otherwise.
    /// </summary>
    public static RegistrationCompletionPayload Build(
        KioskSettings? settings,
        AppStateViewModel app,
        bool includeTicketDetails)
    {
        var session = app.Session;
        // Prefers the customer's phone over the typed one and keeps digits only, so "(555)
        // 123-4567" becomes "5551234567".
        var phone = new string((FirstNonEmpty(session.Customer?.Phone, session.PhoneInput) ?? string.Empty)
            .Where(char.IsDigit)
            .ToArray());
        // Takes BestOf the token and customer names, and when that gives null, falls back to
        // Resolve over the customer name and the typed name.
        var name = SalonCheckin.Helpers.ClientNameGuard.BestOf(session.QrToken?.Name, session.Customer?.Name)
                   ?? SalonCheckin.Helpers.ClientNameGuard.Resolve(session.Customer?.Name, session.NameInput);
        // Client id precedence is customer, then QR token, then "phone-" plus the digits, or empty
        // when none is present.
        var clientId = FirstNonEmpty(
                           session.Customer?.ClientId,
                           session.QrToken?.ClientId,
                           phone.Length > 0 ? "phone-" + phone : null)
                       ?? string.Empty;

        var ticketId = FirstNonEmpty(
            session.Ticket?.TicketNumber,
            SalonCheckin.TicketFlow.TicketFlowOverride.Instance.ActiveTicketNumber)
            ?? string.Empty;

        // With no id and no phone but ticket "A12", the client id becomes "walkin-A12".
        if (string.IsNullOrWhiteSpace(clientId) && !string.IsNullOrWhiteSpace(ticketId))
            clientId = "walkin-" + ticketId;

        var ticketTotal = (session.SelectedService?.Price ?? 0m) +
                          (session.SelectedUpsells?.Sum(static u => u.Price) ?? 0m);
        // Service 30.00 plus upsells 5.50 and 4.75 gives 40.25 and 40 points. Points are 0 when
        // details are off or the total is zero.
        var ticketPoints = includeTicketDetails && ticketTotal > 0m
            ? (int)Math.Floor(ticketTotal)
            : 0;

        var lines = new System.Collections.Generic.List<TicketServiceLine>();
        if (includeTicketDetails && session.SelectedService != null)
        {
            lines.Add(new TicketServiceLine
            {
                Name = session.SelectedService.Name,
                Description = session.SelectedService.Description ?? string.Empty,
                Price = session.SelectedService.Price,
                IsUpsell = false,
                DurationMinutes = session.SelectedService.DurationMinutes
            });
        }

        if (includeTicketDetails && session.SelectedUpsells is { Count: > 0 })
        {
            foreach (var upsell in session.SelectedUpsells)
            {
                lines.Add(new TicketServiceLine
                {
                    Name = upsell.Name,
                    Description = upsell.Description ?? string.Empty,
                    Price = upsell.Price,
                    IsUpsell = true,
                    DurationMinutes = upsell.ExtraMinutes
                });
            }
        }

        // Built from the detail lines, so the list is empty when ticket details are not included.
        var clientServices = lines
            .Select(static s => s.Name)
            .Where(static n => !string.IsNullOrWhiteSpace(n))
            .ToList();

        return new RegistrationCompletionPayload
        {
            SalonId = FirstNonEmpty(settings?.SalonId, session.QrToken?.SalonId) ?? "",
            SalonName = settings?.SalonName?.Trim() ?? "",
            SalonPhone = settings?.SalonPhone?.Trim() ?? "",
            SalonAddress = settings?.SalonAddress?.Trim() ?? "",
            SalonHours = settings?.SalonHours?.Trim() ?? "",
            ClientId = clientId,
            ClientName = name ?? "",
            ClientPhone = phone,
            ClientServices = clientServices,
            TicketId = ticketId,
            TicketTotalPrice = includeTicketDetails ? ticketTotal : null,
            TicketPoints = includeTicketDetails ? ticketPoints : null,
            TicketServices = includeTicketDetails ? lines : null,
            TechnicianName = includeTicketDetails
                ? session.SelectedTechnician?.Name
                : null,
            Timestamp = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Returns the first value that isn't blank, trimmed, for example (" ", " abc ") gives "abc",
    /// and returns null when all are blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return null;
    }
}
