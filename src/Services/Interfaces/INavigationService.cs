/*
 * Navigation between app states that raises an event on each move, can record history, can go
 * back, and has a shortcut to the welcome page.
 */
using System;
using SalonCheckin.State;

namespace SalonCheckin.Services.Interfaces;

public interface INavigationService
{
    event EventHandler<AppState>? Navigated;

    AppState CurrentState { get; }

    void NavigateTo(AppState state);
    void NavigateTo(AppState state, bool recordHistory);
    void NavigateToWelcomePage();
    bool CanGoBack { get; }
    void GoBack();
    void ClearHistory();
}
