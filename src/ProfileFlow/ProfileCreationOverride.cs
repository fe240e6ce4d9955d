/*
 * Watches the app state and, once a session reaches listening, lookup or service selection, makes
 * sure a customer record exists for the phone number it holds. Start takes the services from the
 * provider and subscribes to PropertyChanged, and Stop undoes both. Each qualifying state change
 * queues EnsureProfileIfPhoneAsync on the dispatcher. That method defers to name detection, to an
 * unfinished phone pipeline and to name walk-ins, then resolves the phone and name.
 * TryCreateOrUpdateAsync looks the customer up by phone, updates or creates the record, and writes
 * it back into the session.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.BirthdayFlow;
using SalonCheckin.Helpers;
using SalonCheckin.Models;
using SalonCheckin.NameDetection;
using SalonCheckin.PhoneDetection;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.State;
using SalonCheckin.VoiceSanitizer;
using SalonCheckin.ViewModels;

namespace SalonCheckin.ProfileFlow;

public sealed class ProfileCreationOverride
{
    public static ProfileCreationOverride Instance { get; } = new();

    private AppStateViewModel? _app;
    private IDatabaseService? _db;
    private ICustomerService? _customers;
    private bool _started;

    private ProfileCreationOverride() { }

    public void Start(IServiceProvider services)
    {
        if (_started) return;
        _app = services.GetService<AppStateViewModel>();
        _db = services.GetService<IDatabaseService>();
        _customers = services.GetService<ICustomerService>();
        // With no AppStateViewModel there is nothing to watch, so this returns before
        // BirthdayCollector starts and leaves _started false. A later Start can then retry.
        if (_app is null) return;
        BirthdayCollector.Instance.Start(services);
        _started = true;

        _app.PropertyChanged += OnAppPropertyChanged;
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        // Clearing the services means a later Start resolves them again from its provider.
        if (_app is not null) _app.PropertyChanged -= OnAppPropertyChanged;
        _app = null;
        _db = null;
        _customers = null;
    }

    private void OnAppPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name signals that every property changed, so it is treated like
        // a CurrentState change.
        if (e.PropertyName is not (nameof(AppStateViewModel.CurrentState) or null or "")) return;
        if (_app is null) return;

        var state = _app.CurrentState;
        if (state is AppState.Idle or AppState.Greeting or AppState.Reset)
            return;

        if (state is AppState.Listening or AppState.CustomerLookup or AppState.ServiceSelection)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;
            // Posting at Background priority runs the profile check after the current handler and
            // any higher-priority dispatcher work, not inside the state change itself.
            dispatcher.BeginInvoke(() => EnsureProfileIfPhoneAsync(), DispatcherPriority.Background);
        }
    }

    private async Task EnsureProfileIfPhoneAsync()
    {
        // Captured once so the method keeps one reference across its awaits even if Stop clears
        // the field.
        var app = _app;
        if (app is null) return;
        // Steps aside while name detection is handling the session, and on the phone route until
        // the phone pipeline (lookup, then the name) is done.
        if (NameDetectionOverride.IsHandling) return;
        if (app.Session.Route == RouteChoice.ByPhone && !PhoneDetectionOverride.PipelineComplete) return;
        // Name walk-in without a phone: no phone-first profile creation.
        if (IsNameWalkIn(app)) return;

        var digits = ResolvePhone(app);
        if (!PhoneSanitizer.IsValid(digits)) return;

        var name = ResolveName(app);
        if (string.IsNullOrWhiteSpace(name)) name = "Guest";

        // ConfigureAwait(true) resumes on the dispatcher, which BindSession needs because it
        // writes view-model properties.
        await TryCreateOrUpdateAsync(name, digits, app.Session.Customer).ConfigureAwait(true);
    }

    public async Task<Customer?> TryCreateOrUpdateAsync(string name, string phone, Customer? existing)
    {
        // With no service, or with a phone number that fails validation, the caller gets back its
        // existing customer untouched.
        if (_db is null && _customers is null) return existing;
        if (!PhoneSanitizer.IsValid(phone)) return existing;

        var digits = PhoneSanitizer.SanitizeValid(phone);
        var cleanName = NameExtractor.IsUsable(name)
            ? NameExtractor.Extract(name)
            : NameSanitizer.Sanitize(name);
        if (string.IsNullOrWhiteSpace(cleanName)) cleanName = "Guest";

        try
        {
            Customer? customer = null;
            if (_db is not null)
                customer = await _db.GetCustomerByPhoneAsync(digits).ConfigureAwait(true);
            else if (_customers is not null)
                customer = await _customers.LookupByPhoneAsync(digits).ConfigureAwait(true);

            // If the phone lookup finds nothing but the session already holds a saved customer (Id
            // > 0), that record is reused and given the new phone instead of a second record being
            // created.
            if (customer is null && existing is not null && existing.Id > 0)
                customer = existing;

            if (customer is not null)
            {
                customer.Name = ClientNameGuard.Resolve(customer.Name, cleanName);
                customer.Phone = digits;
                customer.LastVisitAt = DateTime.UtcNow;
                // The update is saved only through _db; with only the customer service, the
                // changes live only on the object and in the session.
                if (_db is not null)
                    await _db.UpdateCustomerAsync(customer).ConfigureAwait(true);
                BindSession(customer, digits);
                return customer;
            }

            // Creation tries the customer service first, the reverse of the lookup order above.
            if (_customers is not null)
                customer = await _customers.GetOrCreateAsync(cleanName, digits).ConfigureAwait(true);
            else if (_db is not null)
                customer = await _db.CreateCustomerAsync(cleanName, digits).ConfigureAwait(true);

            if (customer is not null)
                BindSession(customer, digits);

            return customer;
        }
        catch
        {
            // Any failure in lookup, update or creation returns the existing customer and leaves
            // the session unbound.
            return existing;
        }
    }

    private void BindSession(Customer customer, string digits)
    {
        if (_app is null) return;
        _app.Session.Customer = customer;
        _app.Session.NameInput = customer.Name;
        _app.Session.PhoneInput = digits;
    }

    /// <summary>Name → QR flow: skip phone-first profile creation.</summary>
    public static bool IsNameWalkIn(AppStateViewModel app)
    {
        // Returns true only on the name route when no valid phone is found in the session input,
        // the phone page or the customer's stored phone.
        if (app.Session.Route != RouteChoice.ByName) return false;
        if (PhoneSanitizer.IsValid(app.Session.PhoneInput)) return false;
        if (PhoneSanitizer.IsValid(app.PhonePage.PhoneNumber)) return false;
        if (app.Session.Customer is { Phone: { Length: > 0 } p }
            && PhoneSanitizer.IsValid(p))
            return false;
        return true;
    }

    private static string ResolveName(AppStateViewModel app)
    {
        // The name is taken in this order: typed name input, then the customer's stored name, then
        // the trimmed raw input.
        if (NameExtractor.IsUsable(app.Session.NameInput))
            return NameExtractor.Extract(app.Session.NameInput!);
        if (app.Session.Customer is { Name: { } cn } && NameExtractor.IsUsable(cn))
            return NameExtractor.Extract(cn);
        return app.Session.NameInput?.Trim() ?? string.Empty;
    }

    private static string ResolvePhone(AppStateViewModel app)
    {
        if (PhoneSanitizer.IsValid(app.Session.PhoneInput))
            return PhoneSanitizer.SanitizeValid(app.Session.PhoneInput!);
        if (PhoneSanitizer.IsValid(app.PhonePage.PhoneNumber))
            return PhoneSanitizer.SanitizeValid(app.PhonePage.PhoneNumber!);
        if (app.Session.Customer is { Phone: { } cp })
        {
            // The stored phone is reduced to its digits before validation, e.g. "(555) 123-4567"
            // becomes "5551234567".
            var d = new string((cp).ToCharArray().Where(char.IsDigit).ToArray());
            if (PhoneSanitizer.IsValid(d)) return d;
        }
        return string.Empty;
    }
}
