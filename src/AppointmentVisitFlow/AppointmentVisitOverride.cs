/*
 * Looks up today's booking for the guest's phone number, asks the guest whether it is theirs, and
 * carries the answer into the session and the printed ticket. After Start subscribes it to the
 * app's state changes, the handler resets per-visit flags on Idle, Greeting or Reset, starts a
 * lookup once a phone number has at least seven digits, opens or refreshes the ask/found prompt,
 * and stamps the ticket at PrintTicket. The first Yes or No, by voice through TryHandleSpeech or
 * by a tap, sets _screenDone; FinishScreenAsync then copies the booked service and technician into
 * the session and picks the next state. ActiveMatch, TreatAsAppointment and ShouldHoldConfirm are
 * read by other screens and voice lines, and Stop unsubscribes and drops every resolved service.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.SpeechEngine;

namespace SalonCheckin.AppointmentVisitFlow;

/// <summary>
/// Replaces the name-confirm step with an ask/confirm that names the appointment.
/// Shows until Yes/No or a walk-in service pick. Yes keeps the booked service;
/// No resumes walk-in.
/// </summary>
public sealed class AppointmentVisitOverride
{
    /// <summary>
    /// Resolved in Start and set to null by Stop, so most methods return early while _app is null.
    /// </summary>
    SalonCheckin.ViewModels.AppStateViewModel _app;
    SalonCheckin.ViewModels.SpeechViewModel _speech;
    SalonCheckin.Services.Interfaces.ISettingsService _settings;
    SalonCheckin.Services.Interfaces.IServiceCatalogService _catalog;
    SalonCheckin.Services.Interfaces.ITechnicianService _technicians;
    AppointmentVisitLookup _lookup;

    /// <summary>
    /// Guards Start against subscribing twice and Stop against unsubscribing when nothing was
    /// attached.
    /// </summary>
    bool _started;
    /// <summary>
    /// Ensures the prompt is spoken at most once per visit, however many state changes re-present
    /// the screen.
    /// </summary>
    bool _askedVoice;
    /// <summary>
    /// Ensures ticket stamping and the background check-in run once per visit.
    /// </summary>
    bool _printApplied;
    /// <summary>
    /// Set only after a lookup passes its phone and salon checks, so later state changes do not
    /// start another; ResetVisit clears it.
    /// </summary>
    bool _lookupStarted;
    /// <summary>
    /// Set by the first answer; it blocks further answers, discards bookings that arrive afterwards
    /// and releases the confirm hold.
    /// </summary>
    bool _screenDone;
    /// <summary>
    /// Cancelled when a new lookup starts, on Stop and on ResetVisit.
    /// </summary>
    CancellationTokenSource _lookupCts;

    public AppointmentVisitViewModel Page { get; } = new();

    AppointmentVisitOverride() { }

    /// <summary>
    /// A single shared instance; each visit's state is cleared by ResetVisit rather than by
    /// creating a new object.
    /// </summary>
    public static AppointmentVisitOverride Instance { get; } = new();

    /// <summary>Appointment detected for this visit (badge on name screen + ticket scissor).</summary>
    public AppointmentVisitMatch ActiveMatch { get; private set; }

    /// <summary>
    /// Becomes true as soon as a lookup finds a booking, before the guest answers; Decline clears
    /// it, and Accept sets it even when no booking was found.
    /// </summary>
    public bool TreatAsAppointment { get; private set; }

    /// <summary>Hold Enter on name / service / ticket until the guest answers.</summary>
    public bool ShouldHoldConfirm => !_screenDone;

    public string PromptLine => Page.Prompt;

    /// <summary>Session snapshot for voice lines (ticket ding, etc.).</summary>
    public SalonCheckin.Models.CheckInSession SessionSnapshot => _app?.Session;

    /// <summary>
    /// If the app state or the POS options cannot be resolved, it returns without setting _started,
    /// so a later call can try again; the settings, catalog and technician services may stay null.
    /// </summary>
    public void Start(IServiceProvider services)
    {
        if (_started)
            return;

        _app = services.GetService<SalonCheckin.ViewModels.AppStateViewModel>();
        _speech = services.GetService<SalonCheckin.ViewModels.SpeechViewModel>();
        _settings = services.GetService<SalonCheckin.Services.Interfaces.ISettingsService>();
        _catalog = services.GetService<SalonCheckin.Services.Interfaces.IServiceCatalogService>();
        _technicians = services.GetService<SalonCheckin.Services.Interfaces.ITechnicianService>();
        var pos = services.GetService<SalonCheckin.Configuration.SalonCheckinPosApiOptions>();
        if (_app is null || pos is null)
            return;

        _lookup = new AppointmentVisitLookup(pos);
        Page.Attach(_app);
        _started = true;
        // Subscribes last, after the lookup client and page are ready, so the handler never runs
        // against a half-built setup.
        _app.PropertyChanged += OnAppPropertyChanged;
    }

    public void Stop()
    {
        if (!_started)
            return;

        _started = false;
        // Fire-and-forget tasks may still finish after this; they check _app or _lookup for null
        // before touching anything.
        _lookupCts?.Cancel();
        if (_app is not null)
            _app.PropertyChanged -= OnAppPropertyChanged;
        _app = null;
        _speech = null;
        _settings = null;
        _catalog = null;
        _technicians = null;
        _lookup = null;
    }

    /// <summary>
    /// Runs only for the first answer of a visit; the follow-up work runs in the background without
    /// being awaited.
    /// </summary>
    public void AcceptFromScreen()
    {
        if (_screenDone)
            return;
        _screenDone = true;
        TreatAsAppointment = true;
        _ = FinishScreenAsync(accepted: true);
    }

    public void DeclineFromScreen()
    {
        if (_screenDone)
            return;
        _screenDone = true;
        TreatAsAppointment = false;
        // Dropping the match keeps the booking out of the ticket detail and the ticket voice line.
        ActiveMatch = null;
        _ = FinishScreenAsync(accepted: false);
    }

    /// <summary>
    /// Returning true means the text was consumed here. Once an answer has been given, all speech
    /// is swallowed. Outside ServiceSelection and Confirmation, or on Confirmation after the hold
    /// is released, the text is passed on. Text heard while the kiosk is talking, or an echo of its
    /// last line, is swallowed, and text that is neither Yes nor No is passed on.
    /// </summary>
    public bool TryHandleSpeech(string text)
    {
        if (_screenDone)
            return true;
        if (_app?.CurrentState is not (SalonCheckin.State.AppState.ServiceSelection or SalonCheckin.State.AppState.Confirmation))
            return false;
        // Keep routing Yes/No through this panel while the confirm-ticket hold is up.
        if (_app.CurrentState == SalonCheckin.State.AppState.Confirmation && !ShouldHoldConfirm)
            return false;
        if (_speech?.IsSpeaking == true || SpeechGuard.Instance.IsKioskSpeaking)
            return true;
        if (AudioFilter.IsTextEcho(text, _speech?.LastSpoken))
            return true;
        if (!AppointmentVisitReply.TryParse(text, out var reply))
            return false;

        if (reply == AppointmentReply.Yes)
            AcceptFromScreen();
        else
            DeclineFromScreen();
        return true;
    }

    void OnAppPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name is the WPF signal that every property changed, so it is
        // handled like a state change.
        if (e.PropertyName is null or "" or nameof(SalonCheckin.ViewModels.AppStateViewModel.CurrentState))
        {
            if (_app is null)
                return;
            switch (_app.CurrentState)
            {
                // The start of a new guest wipes the previous guest's booking, flags and ticket
                // fields.
                case SalonCheckin.State.AppState.Idle:
                case SalonCheckin.State.AppState.Greeting:
                case SalonCheckin.State.AppState.Reset:
                    ResetVisit();
                    return;
            }

            // Policy hint (left/late) must show before the guest reaches the name screen.
            if (HasPhone() && !_lookupStarted)
                _ = DetectAsync();

            // The lookup above may already be running; the cases below either await it or use
            // whatever it has found.
            switch (_app.CurrentState)
            {
                case SalonCheckin.State.AppState.Listening:
                case SalonCheckin.State.AppState.CustomerLookup:
                case SalonCheckin.State.AppState.ServiceSelection:
                    // Never consume PhoneCheckInOverride's artwork.
                    if (!_screenDone && IdentityReady())
                        _ = RouteToAppointmentScreenAsync();
                    return;
                case SalonCheckin.State.AppState.AppointmentVisit:
                // Confirmation re-presents the prompt only while unanswered, so the normal confirm
                // sheet shows after an answer.
                case SalonCheckin.State.AppState.Confirmation when ShouldHoldConfirm:
                    _ = PresentAppointmentScreenAsync();
                    break;
                case SalonCheckin.State.AppState.PrintTicket:
                    // ApplyPrint's own flag keeps repeated PrintTicket notifications from stamping
                    // the ticket twice.
                    ApplyPrint();
                    break;
            }
        }
    }

    /// <summary>
    /// The state is checked before and after the awaited lookup, because the guest may reach the
    /// confirm sheet or the ticket while the network call runs. The screen opens only when a
    /// booking was found.
    /// </summary>
    async Task RouteToAppointmentScreenAsync()
    {
        if (_app is null || _screenDone)
            return;
        // Never open the hold screen over the confirm sheet / ticket.
        var state = _app.CurrentState;
        if (state is SalonCheckin.State.AppState.Confirmation or SalonCheckin.State.AppState.PrintTicket)
            return;
        await DetectAsync();
        if (_screenDone || !IdentityReady() || ActiveMatch is null)
            return;
        state = _app.CurrentState;
        if (state is SalonCheckin.State.AppState.Confirmation or SalonCheckin.State.AppState.PrintTicket)
            return;
        OpenAppointmentScreen();
    }

    /// <summary>
    /// The ask line appears at once and is replaced by the found line only if the lookup returns a
    /// booking before any answer; answering meanwhile ends the method after the lookup.
    /// </summary>
    async Task PresentAppointmentScreenAsync()
    {
        if (_app is null)
            return;

        // The page asks this guest while the lookup runs; an answer given meanwhile stands.
        var name = _app.Session.Customer?.Name is { Length: > 0 } known ? known : _app.Session.NameInput;
        Page.ShowAsk(name);
        await DetectAsync();
        if (_screenDone)
            return;
        if (ActiveMatch is not null)
        {
            Page.ShowFound(name, ActiveMatch);
        }

        _app.StatusMessage = Page.Prompt;
        // Whether or not speech is available, the prompt is already in the status message; a
        // failing speech call is caught so it cannot surface from this fire-and-forget task.
        if (_askedVoice || _speech is null)
            return;
        _askedVoice = true;
        try
        {
            await _speech.SpeakAsync(Page.Prompt);
        }
        catch
        {
        }
    }

    /// <summary>Shows the found/ask screen on the confirm sheet and lets voice / click finish.</summary>
    void OpenAppointmentScreen()
    {
        if (_app is null)
            return;
        var name = _app.Session.Customer?.Name is { Length: > 0 } known ? known : _app.Session.NameInput;
        if (ActiveMatch is not null) Page.ShowFound(name, ActiveMatch);
        else Page.ShowAsk(name);
        _app.StatusMessage = Page.Prompt;
        _app.TransitionTo(SalonCheckin.State.AppState.Confirmation);
    }

    /// <summary>
    /// Accepted with a booking: its service and technician fill any empty session fields. If there
    /// is still no service, whether accepted or declined, the guest goes to ServiceSelection.
    /// Otherwise the confirmation page is rebuilt from the session and shown, for example after an
    /// accept whose booked service was copied in, or a decline after a service was already picked.
    /// </summary>
    async Task FinishScreenAsync(bool accepted)
    {
        if (_app is null)
            return;

        if (accepted && ActiveMatch is not null)
            await ApplyMatchToSessionAsync(ActiveMatch);

        if (accepted && _app.Session.SelectedService is null)
        {
            // Accepted but no booked service found — guest still needs to pick one.
            _app.TransitionTo(SalonCheckin.State.AppState.ServiceSelection);
            return;
        }

        if (!accepted && _app.Session.SelectedService is null)
        {
            // No appointment match — guest still needs to pick a service.
            _app.TransitionTo(SalonCheckin.State.AppState.ServiceSelection);
            return;
        }

        _app.ConfirmationPage.RefreshFromSession(_app.Session);
        _app.TransitionTo(SalonCheckin.State.AppState.Confirmation);
    }

    /// <summary>
    /// Returns the cached booking without a new call once one is known. It needs at least seven
    /// phone digits and a non-blank salon id. Any failure, including cancellation, yields the
    /// current ActiveMatch, which is null when nothing was found.
    /// </summary>
    async Task<AppointmentVisitMatch> DetectAsync()
    {
        if (_app is null || _lookup is null)
            return ActiveMatch;
        if (ActiveMatch is not null)
            return ActiveMatch;

        var phone = CurrentPhone();
        if (phone.Length < 7)
            return ActiveMatch;

        var salonId = _settings?.Current.SalonId ?? string.Empty;
        if (string.IsNullOrWhiteSpace(salonId))
            return ActiveMatch;

        _lookupStarted = true;
        // The handler and the screen methods can each call this, so a lookup already running is
        // cancelled and the newest one wins.
        _lookupCts?.Cancel();
        _lookupCts = new CancellationTokenSource();
        var ct = _lookupCts.Token;

        try
        {
            var match = await _lookup.FindTodayAsync(salonId, phone, ct);
            if (match is not null)
            {
                // The late-arrival policy is fetched only when a booking exists, and the hint is
                // computed from it immediately.
                var policy = await _lookup.GetPolicyAsync(salonId, ct);
                // A booking found after the guest answered does not apply.
                if (_screenDone)
                    return ActiveMatch;
                ActiveMatch = WithPolicyHint(match, policy);
                TreatAsAppointment = true;
            }
            return ActiveMatch ?? match;
        }
        catch (OperationCanceledException)
        {
            return ActiveMatch;
        }
        catch
        {
            return ActiveMatch;
        }
    }

    /// <summary>
    /// Fields the guest already filled are left alone. The booked service is matched against the
    /// catalog by name; if none matches, a new item is built with the trimmed name and the booked
    /// duration, or 60 minutes when that duration is zero or less.
    /// </summary>
    async Task ApplyMatchToSessionAsync(AppointmentVisitMatch match)
    {
        if (_app is null)
            return;

        var session = _app.Session;
        if (session.SelectedService is null && _catalog is not null && !string.IsNullOrWhiteSpace(match.ServiceName))
        {
            var known = await _catalog.FindBySpokenNameAsync(match.ServiceName);
            session.SelectedService = known ?? new SalonCheckin.Models.ServiceItem
            {
                Name = match.ServiceName.Trim(),
                DurationMinutes = match.DurationMinutes > 0 ? match.DurationMinutes : 60
            };
        }

        // The technician is matched the same way, and when a new one is built from the name alone,
        // its wait estimate is whatever a new Technician holds.
        if (session.SelectedTechnician is null && !string.IsNullOrWhiteSpace(match.TechnicianName))
        {
            SalonCheckin.Models.Technician known = null;
            if (_technicians is not null)
                known = await _technicians.FindBySpokenNameAsync(match.TechnicianName);
            session.SelectedTechnician = known ?? new SalonCheckin.Models.Technician
            {
                Name = match.TechnicianName.Trim()
            };
            // The session's wait estimate follows whichever technician was chosen, known or newly
            // built.
            session.EstimatedWaitMinutes = session.SelectedTechnician.EstimatedWaitMinutes;
        }
    }

    /// <summary>
    /// All three conditions must hold: a usable phone number, no phone-lookup screen running, and
    /// any phone-detection pipeline finished.
    /// </summary>
    bool IdentityReady()
    {
        if (!HasPhone())
            return false;
        // Let the phone-lookup kiosk's screens run first (avoid stacking).
        if (SalonCheckin.PhoneCheckInFlow.PhoneCheckInOverride.IsHandling)
            return false;
        // Wait for phone → welcome before claiming the name screen.
        if (SalonCheckin.PhoneDetection.PhoneDetectionOverride.IsHandling
            && !SalonCheckin.PhoneDetection.PhoneDetectionOverride.PipelineComplete)
            return false;
        return true;
    }

    bool HasPhone() => CurrentPhone().Length >= 7;

    /// <summary>
    /// The customer's stored phone is preferred over the typed input, and everything but digits is
    /// stripped; for example "(555) 010-2000" gives "5550102000", 10 digits, which passes the
    /// seven-digit check.
    /// </summary>
    string CurrentPhone()
    {
        if (_app is null)
            return string.Empty;
        var raw = _app.Session.Customer?.Phone is { Length: > 0 } known ? known : _app.Session.PhoneInput ?? string.Empty;
        return new string(raw.Where(char.IsDigit).ToArray());
    }

    void ApplyPrint()
    {
        if (_printApplied || _app is null)
            return;
        _printApplied = true;

        // The ticket shows the booking only when the guest is treated as having one and a match
        // exists; every other case blanks the ticket fields.
        if (TreatAsAppointment && ActiveMatch is not null)
        {
            _app.TicketPage.AppointmentDetail = ScreenDetail(ActiveMatch, _app.Session);
            _app.TicketPage.HasAppointment = true;
            var salonId = _settings?.Current.SalonId ?? string.Empty;
            // The match is copied to a local so that a reset clearing ActiveMatch does not change
            // what the background check-in sends.
            var match = ActiveMatch;
            // The check-in runs without a cancellation token, so a reset or Stop does not cancel a
            // call already in flight.
            _ = Task.Run(async () =>
            {
                if (_lookup is null)
                    return;
                await _lookup.CheckInQuietAsync(match, salonId, CancellationToken.None);
            });
            return;
        }

        _app.TicketPage.AppointmentDetail = string.Empty;
        _app.TicketPage.HasAppointment = false;
    }

    void ResetVisit()
    {
        // Cancelling first keeps a lookup from the previous guest from setting ActiveMatch after
        // the reset.
        _lookupCts?.Cancel();
        ActiveMatch = null;
        TreatAsAppointment = false;
        _askedVoice = false;
        _printApplied = false;
        _lookupStarted = false;
        _screenDone = false;
        if (_app is not null)
        {
            _app.TicketPage.AppointmentDetail = string.Empty;
            _app.TicketPage.HasAppointment = false;
        }
    }

    /// <summary>
    /// A booking with no start time is returned unchanged. Grace falls back to 15 minutes when the
    /// policy gives zero or less. With start 10:00 and grace 15, a guest at 9:55 gets no hint, at
    /// 10:05 the late hold line, and at 10:20 the released line. Because the match's properties are
    /// init-only, a new copy carries the hint.
    /// </summary>
    static AppointmentVisitMatch WithPolicyHint(AppointmentVisitMatch match, BookingPolicySnapshot policy)
    {
        var start = match.StartTime;
        if (start == default)
            return match;

        var now = SalonCheckin.Services.SalonClock.Now;
        var grace = policy.LateGraceMinutes > 0 ? policy.LateGraceMinutes : 15;
        var hint = now < start
            ? string.Empty
            : now < start.AddMinutes(grace)
                ? $"You're late — we can hold {policy.HoldLabel} minutes."
                : $"This time was released after {grace} minutes. Pick a service for a walk-in.";

        return new AppointmentVisitMatch
        {
            AppointmentId = match.AppointmentId,
            LocalId = match.LocalId,
            StartTime = match.StartTime,
            DurationMinutes = match.DurationMinutes,
            ServiceName = match.ServiceName,
            TechnicianName = match.TechnicianName,
            CustomerName = match.CustomerName,
            PolicyHint = hint
        };
    }

    /// <summary>
    /// Session choices override the booked values, and upsells are appended to the service name.
    /// For example, time "2:30 PM", service "Gel" and upsell "Paraffin" give "Appointment · 2:30 PM
    /// · Gel · Paraffin", with blank parts left out.
    /// </summary>
    static string ScreenDetail(AppointmentVisitMatch match, SalonCheckin.Models.CheckInSession session)
    {
        var service = session.SelectedService?.Name ?? match.ServiceName;
        if (session.SelectedUpsells.Count > 0)
        {
            service = string.Join(" · ", new[] { service }
                .Concat(session.SelectedUpsells.Select(u => u.Name))
                .Where(n => !string.IsNullOrWhiteSpace(n)));
        }

        var tech = session.SelectedTechnician?.Name ?? match.TechnicianName;
        var lines = new List<string> { "Appointment" };
        if (!string.IsNullOrWhiteSpace(match.TimeLabel))
            lines.Add(match.TimeLabel);
        if (!string.IsNullOrWhiteSpace(service))
            lines.Add(service);
        if (!string.IsNullOrWhiteSpace(tech))
            lines.Add($"with {tech}");
        return string.Join(" · ", lines);
    }
}
