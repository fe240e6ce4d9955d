/*
 * Issues a ticket and saves a check-in record once the kiosk reaches a state from Listening
 * through Confirmation, and forgets both when the state returns to Idle, Greeting or Reset. State
 * changes queue EnsureTicketAsync on the dispatcher at background priority. IssueTicketAsync
 * reuses the session's ticket, asks ITicketService, or falls back to TicketGenerator. It then
 * links an existing record for today with the same ticket number or saves a new one. _busy and
 * _issuing fold overlapping calls into one issue, and _visit lets ClearActive void an issue still
 * awaiting. AdoptTicket and BindActive let other code attach a ticket or record to this visit.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.Models;
using SalonCheckin.Services;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.Services.Subscription;
using SalonCheckin.State;
using SalonCheckin.VoiceSanitizer;
using SalonCheckin.ViewModels;

namespace SalonCheckin.TicketFlow;

public sealed class TicketFlowOverride
{
    public static TicketFlowOverride Instance { get; } = new();

    private AppStateViewModel? _app;
    private ICheckInStorageService? _storage;
    private ITicketService? _tickets;
    private ISettingsService? _settings;
    private bool _started;
    private bool _busy;
    /// <summary>
    /// The latest issue task, which EnsureTicketAsync returns to callers while _busy is set.
    /// </summary>
    private Task _issuing = Task.CompletedTask;
    /// <summary>Counts ClearActive calls, so an issue still awaiting for the visitor before writes nothing.</summary>
    private int _visit;

    private string? _activeRecordId;
    private string? _activeTicketNumber;

    private TicketFlowOverride() { }

    public string? ActiveTicketNumber => _activeTicketNumber;
    public string? ActiveRecordId => _activeRecordId;

    public void Start(IServiceProvider services)
    {
        if (_started) return;
        _app = services.GetService<AppStateViewModel>();
        _storage = services.GetService<ICheckInStorageService>();
        _tickets = services.GetService<ITicketService>();
        _settings = services.GetService<SalonCheckin.Services.Interfaces.ISettingsService>();
        // Ticket and settings services are optional; without a ticket service, numbers come from
        // TicketGenerator.
        if (_app is null || _storage is null) return;
        _started = true;
        _app.PropertyChanged += OnAppPropertyChanged;
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        if (_app is not null) _app.PropertyChanged -= OnAppPropertyChanged;
        _app = null;
        _storage = null;
        _tickets = null;
        // Also advances _visit, so an issue still running when the flow stops writes nothing.
        ClearActive();
    }

    public void ClearActive()
    {
        _visit++;
        _activeRecordId = null;
        _activeTicketNumber = null;
    }

    /// <summary>
    /// Adopt a ticket issued on Language (or elsewhere) so we update the same record instead of creating a second.
    /// </summary>
    public void AdoptTicket(Ticket? ticket)
    {
        if (ticket is null || string.IsNullOrWhiteSpace(ticket.TicketNumber))
            return;
        // Only the ticket number is adopted; the record id stays as it was, so IssueTicketAsync
        // looks up or creates the record for that ticket.
        _activeTicketNumber = ticket.TicketNumber.Trim();
        if (_app is not null)
            _app.Session.Ticket = ticket;
    }

    public void BindActive(string? recordId, string? ticketNumber)
    {
        // Blank arguments leave the current value in place.
        if (!string.IsNullOrWhiteSpace(recordId))
            _activeRecordId = recordId.Trim();
        if (!string.IsNullOrWhiteSpace(ticketNumber))
            _activeTicketNumber = ticketNumber.Trim();
    }

    private void OnAppPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name, meaning all properties changed, is handled like a
        // CurrentState change.
        if (e.PropertyName != nameof(AppStateViewModel.CurrentState) && e.PropertyName is not (null or ""))
            return;
        if (_app is null)
            return;

        var state = _app.CurrentState;
        if (state is AppState.Idle or AppState.Greeting or AppState.Reset)
        {
            ClearActive();
            return;
        }

        if (state is AppState.Listening
            or AppState.CustomerLookup
            or AppState.ServiceSelection
            or AppState.UpsellSelection
            or AppState.TechnicianSelection
            or AppState.Confirmation)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;
            // Queued and not awaited, so the property-change handler returns at once;
            // EnsureTicketAsync folds repeated state changes into the running issue.
            _ = dispatcher.BeginInvoke(new Func<Task>(() => EnsureTicketAsync()), DispatcherPriority.Background);
        }
    }

    /// <summary>Issues the visit's ticket; while one is being issued, returns that issue to wait for.</summary>
    public Task EnsureTicketAsync() => _busy ? _issuing : _issuing = IssueTicketAsync();

    private async Task IssueTicketAsync()
    {
        var app = _app;
        var storage = _storage;
        // The _busy check here also covers direct calls that bypass EnsureTicketAsync.
        if (app is null || storage is null || _busy)
            return;
        // Tickets are issued only while the check-in subscription allows it.
        if (!SubscriptionUiGate.AllowsMutation)
            return;

        // One ticket per check-in: never re-run once we have our own ticket on this record.
        if (!string.IsNullOrWhiteSpace(_activeRecordId) && !string.IsNullOrWhiteSpace(_activeTicketNumber))
            return;
        if (!string.IsNullOrWhiteSpace(_activeTicketNumber)
            && app.Session.Ticket is not null
            && string.Equals(app.Session.Ticket.TicketNumber, _activeTicketNumber, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(_activeRecordId))
        {
            return;
        }

        var name = ResolveName(app);
        var phoneDigits = ResolvePhone(app);

        // Issue a ticket as soon as we have a real name or a valid phone.
        var route = app.Session.Route;
        // Returns only when every identity source is missing. A 6-digit phone that fails
        // validation with no name stops here, while a 7th digit lets issuing go on.
        if (string.IsNullOrWhiteSpace(name)
            && !PhoneSanitizer.IsValid(phoneDigits)
            && phoneDigits.Length < 7
            && app.Session.Customer is null
            && app.Session.QrToken is null)
            return;

        // The by-name route needs a name even when a phone number is present.
        if (route == RouteChoice.ByName && string.IsNullOrWhiteSpace(name))
            return;

        _busy = true;
        // Captured before the first await; each await below is followed by a comparison against
        // this value.
        var visit = _visit;
        try
        {
            // Keep ticket from Language (does not consume a second sequence).
            if (app.Session.Ticket is not null && !string.IsNullOrWhiteSpace(app.Session.Ticket.TicketNumber))
            {
                _activeTicketNumber = app.Session.Ticket.TicketNumber;
            }
            else if (_tickets is not null)
            {
                // ConfigureAwait(false) lets the rest run off the UI thread, which is why the
                // status update below marshals back.
                var issued = await _tickets.GenerateTicketAsync().ConfigureAwait(false);
                if (visit != _visit) return;
                app.Session.Ticket = issued;
                _activeTicketNumber = issued.TicketNumber;
            }
            else
            {
                // Local numbering, using the salon name from settings when available.
                var n = TicketGenerator.Next(_settings?.Current.SalonName);
                var ticket = new Ticket
                {
                    TicketNumber = n,
                    BarcodeValue = TicketGenerator.ToBarcode(n),
                    PrintedAt = DateTime.UtcNow
                };
                app.Session.Ticket = ticket;
                _activeTicketNumber = n;
            }

            // Looks for a stored record only when none is bound yet; an existing record for today
            // with this ticket number, matched ignoring case, is adopted and nothing new is saved.
            if (!string.IsNullOrWhiteSpace(_activeTicketNumber) && string.IsNullOrWhiteSpace(_activeRecordId))
            {
                var today = await storage.LoadRecords(SalonClock.Today).ConfigureAwait(false);
                if (visit != _visit) return;
                var existing = today.FirstOrDefault(r =>
                    string.Equals(r.TicketNumber, _activeTicketNumber, StringComparison.OrdinalIgnoreCase));
                if (existing is not null)
                {
                    _activeRecordId = existing.Id;
                    return;
                }
            }
            var timeIn = SalonClock.Now;
            // Without a valid name the record is stored as "Walk-in".
            var displayName = string.IsNullOrWhiteSpace(name) ? "Walk-in" : name;
            var record = new CheckInRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                TicketNumber = _activeTicketNumber,
                BarcodeValue = app.Session.Ticket?.BarcodeValue ?? _activeTicketNumber,
                Timestamp = timeIn,
                CustomerName = displayName,
                CustomerPhone = phoneDigits,
                SelectedService = app.Session.SelectedService?.Name ?? string.Empty,
                Category = app.Session.SelectedService?.CategoryName ?? string.Empty,
                SelectedUpsells = app.Session.SelectedUpsells?.Select(u => u.Name).ToList() ?? new List<string>(),
                SelectedTechnician = app.Session.SelectedTechnician?.Name ?? string.Empty,
                Status = "CheckedIn"
            };

            await storage.SaveRecord(record).ConfigureAwait(false);
            if (visit != _visit) return;
            // The record id is bound only after the save succeeds and only if the visit is
            // unchanged.
            _activeRecordId = record.Id;

            var dispatcher = Application.Current?.Dispatcher;
            // Off the UI thread the status is set through the dispatcher; otherwise it is set
            // directly.
            if (dispatcher is not null && !dispatcher.CheckAccess())
                await dispatcher.InvokeAsync(() =>
                {
                    if (_app is not null)
                        _app.StatusMessage = $"Ticket {_activeTicketNumber} · checked in {timeIn:t}";
                }).Task.ConfigureAwait(false);
            else if (_app is not null)
                _app.StatusMessage = $"Ticket {_activeTicketNumber} · checked in {timeIn:t}";
        }
        catch
        {
            // Never block kiosk flow if storage fails.
        }
        finally
        {
            // Runs on every exit, including early returns after a visit change and swallowed
            // storage errors, so the next EnsureTicketAsync can issue again.
            _busy = false;
        }
    }

    private static string ResolveName(AppStateViewModel app)
    {
        // Precedence is session input, then the name page, then the looked-up customer; each is
        // sanitized before use.
        if (NameSanitizer.IsValidPersonName(app.Session.NameInput))
            return NameSanitizer.Sanitize(app.Session.NameInput);
        if (NameSanitizer.IsValidPersonName(app.NamePage.FullName))
            return NameSanitizer.Sanitize(app.NamePage.FullName);
        if (app.Session.Customer is not null && NameSanitizer.IsValidPersonName(app.Session.Customer.Name))
            return NameSanitizer.Sanitize(app.Session.Customer.Name);
        return string.Empty;
    }

    private static string ResolvePhone(AppStateViewModel app)
    {
        // Valid session input wins, then the phone page, then the customer's digits. The last step
        // returns the raw input's digits even if they are invalid, so "(555) 12" becomes "55512".
        if (PhoneSanitizer.IsValid(app.Session.PhoneInput))
            return PhoneSanitizer.SanitizeValid(app.Session.PhoneInput);
        if (PhoneSanitizer.IsValid(app.PhonePage.PhoneNumber))
            return PhoneSanitizer.SanitizeValid(app.PhonePage.PhoneNumber);
        if (app.Session.Customer is not null && !string.IsNullOrWhiteSpace(app.Session.Customer.Phone))
            return new string(app.Session.Customer.Phone.Where(char.IsDigit).ToArray());
        return new string((app.Session.PhoneInput ?? string.Empty).Where(char.IsDigit).ToArray());
    }
}
