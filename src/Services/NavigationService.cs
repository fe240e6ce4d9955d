using SalonCheckin.Services.Interfaces;
using SalonCheckin.State;

namespace SalonCheckin.Services;

/// <summary>
/// Screen history: each recorded navigation pushes the screen being left, so GoBack can return to it.
/// </summary>
public sealed class NavigationService : INavigationService
{
    private readonly Stack<AppState> _history = new();

    public event EventHandler<AppState>? Navigated;

    public AppState CurrentState { get; private set; } = AppState.Idle;

    public bool CanGoBack => _history.Count > 0;

    public void NavigateTo(AppState state) => NavigateTo(state, recordHistory: true);

    public void NavigateTo(AppState state, bool recordHistory)
    {
        if (recordHistory && state != CurrentState)
            _history.Push(CurrentState);
        SetState(state);
    }

    /// <summary>The welcome page is the greeting screen; a new visit starts with no history.</summary>
    public void NavigateToWelcomePage()
    {
        _history.Clear();
        SetState(AppState.Greeting);
    }

    public void GoBack()
    {
        if (_history.Count == 0)
            return;
        SetState(_history.Pop());
    }

    public void ClearHistory() => _history.Clear();

    private void SetState(AppState state)
    {
        CurrentState = state;
        Navigated?.Invoke(this, state);
    }
}
