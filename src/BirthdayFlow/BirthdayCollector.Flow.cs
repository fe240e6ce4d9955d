using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.Models;
using SalonCheckin.SpeechEngine;
using SalonCheckin.State;
using SalonCheckin.ViewModels;

namespace SalonCheckin.BirthdayFlow;

public sealed partial class BirthdayCollector
{
    private const string Prompt =
        "One more thing: what's your birthday? Just the month and day, for birthday promotions. Say it, pick it on screen, or say skip.";

    private AppStateViewModel? _app;
    private SpeechViewModel? _speech;
    private Customer? _customer;
    private Action? _onDone;
    private bool _fromTranscript;
    // Guests who said skip are not asked again until the kiosk resets.
    private readonly HashSet<int> _declined = new();

    private BirthdayCollector()
    {
    }

    public bool IsCollecting => _onDone is not null;

    /// <summary>Safe to call repeatedly; binds once the app view-model resolves.</summary>
    public void Start(IServiceProvider? services)
    {
        if (_app is not null || services is null)
        {
            return;
        }

        _app = services.GetService<AppStateViewModel>();
        _speech = services.GetService<SpeechViewModel>();
        if (_app is not null)
        {
            _app.PropertyChanged += OnAppPropertyChanged;
        }
    }

    public void Stop()
    {
        Cancel();
        if (_app is not null)
        {
            _app.PropertyChanged -= OnAppPropertyChanged;
        }

        _app = null;
        _speech = null;
    }

    /// <summary>Drops the question in progress without calling back.</summary>
    public void Cancel()
    {
        _onDone = null;
        _customer = null;
    }

    /// <summary>
    /// Opens the birthday page and asks; <paramref name="onDone"/> runs once the guest answers or
    /// skips (by voice, or by leaving the page). With <paramref name="fromTranscript"/> false only
    /// the page answers.
    /// </summary>
    public void BeginCollect(Customer customer, Action onDone, bool fromTranscript = true)
    {
        if (_app is null || customer.Id <= 0 || _declined.Contains(customer.Id) || HasBirthday(customer.Id, customer.Phone))
        {
            onDone();
            return;
        }

        _customer = customer;
        _onDone = onDone;
        _fromTranscript = fromTranscript;
        _app.BirthdayPage.Reset();
        _app.TransitionTo(AppState.InputBirthday);
        _app.StatusMessage = Prompt;
        if (_speech is not null)
        {
            _ = SpeechGuard.Instance.SpeakAsync(_speech, Prompt);
        }
    }

    /// <summary>A spoken answer while collecting: a month and day, or skip.</summary>
    internal bool TryHandleSpeech(string text)
    {
        if (!IsCollecting || !_fromTranscript || _customer is not { } customer)
        {
            return false;
        }

        if (SpokenNavPhrases.IsSkip(text) || text.Trim().ToLowerInvariant() is "no" or "no thanks" or "nope")
        {
            _declined.Add(customer.Id);
            Finish(returnToServices: true);
            return true;
        }

        if (!TryParseMonthDay(text, out var month, out var day))
        {
            return false;
        }

        _app?.BirthdayPage.SetMonthDay(month, day);
        Save(customer.Id, customer.Phone, month, day);
        Finish(returnToServices: true);
        return true;
    }

    private void OnAppPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(AppStateViewModel.CurrentState) or null or "") || _app is null)
        {
            return;
        }

        var state = _app.CurrentState;
        if (state is AppState.Idle or AppState.Reset)
        {
            Cancel();
            _declined.Clear();
            return;
        }

        // The page was confirmed or skipped: whatever it holds is the answer.
        if (IsCollecting && state != AppState.InputBirthday && _customer is { } customer)
        {
            if (_app.BirthdayPage.SelectedMonth is { } month && _app.BirthdayPage.SelectedDay is { } day)
            {
                Save(customer.Id, customer.Phone, month, day);
            }
            else
            {
                _declined.Add(customer.Id);
            }

            Finish(returnToServices: false);
        }
    }

    private void Finish(bool returnToServices)
    {
        var done = _onDone;
        Cancel();
        if (returnToServices && _app?.CurrentState == AppState.InputBirthday)
        {
            _app.TransitionTo(AppState.ServiceSelection);
        }

        done?.Invoke();
    }
}
