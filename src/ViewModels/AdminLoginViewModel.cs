/*
 * Drives a PIN pad that opens the settings dashboard. Each digit is appended to Pin and checked at
 * once against the stored admin PIN, so there is no submit step. A match clears the pad and
 * navigates. A wrong entry is wiped with an error once it reaches the expected length.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.ViewModels;

/// <summary>PIN pad unlocks Settings when matching <see cref="SettingsModel.AdminPin"/> (4–6 digits).</summary>
public partial class AdminLoginViewModel : PageViewModelBase
{
    private readonly ISettingsService _settings;

    /// <summary>Pad masks with a dot per entered digit (never shows the number characters).</summary>
    public string DisplayPin => Pin.Length == 0 ? string.Empty : new string('•', Pin.Length);

    [ObservableProperty]
    private string _pin = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public AdminLoginViewModel(ISettingsService settings)
    {
        _settings = settings;
        Title = "Admin Login";
        Subtitle = "Enter admin PIN — it unlocks when the digits match";
    }

    public void Reset()
    {
        Pin = string.Empty;
        ErrorMessage = string.Empty;
    }

    [RelayCommand]
    private void Digit(string d)
    {
        // Caps entry at six digits, the longest accepted PIN, and ignores null or empty digit
        // strings.
        if (string.IsNullOrEmpty(d) || Pin.Length >= 6)
            return;
        Pin += d;
        ErrorMessage = string.Empty;
        TryUnlock();
    }

    [RelayCommand]
    private void Backspace()
    {
        if (Pin.Length == 0)
            return;
        // Drops the last character, e.g. "123" becomes "12".
        Pin = Pin[..^1];
        ErrorMessage = string.Empty;
    }

    [RelayCommand]
    private void Clear()
    {
        Pin = string.Empty;
        ErrorMessage = string.Empty;
    }

    [RelayCommand]
    private void OpenTodaysTickets()
    {
        App?.OpenStaffDailyCheckIns();
    }

    [RelayCommand]
    private void Back()
    {
        App?.ExitAdmin();
    }

    private void TryUnlock()
    {
        // Falls back to "1234" when the stored PIN is null or, after trimming, not 4–6 characters
        // long.
        var expected = (_settings.Current.AdminPin ?? "1234").Trim();
        if (expected.Length is < 4 or > 6)
            expected = "1234";

        if (string.Equals(Pin, expected, StringComparison.Ordinal))
        {
            Pin = string.Empty;
            ErrorMessage = string.Empty;
            App?.OpenSettingsDashboard();
            return;
        }

        // Flags a wrong PIN only at full length: with "1234" expected, "12" keeps waiting while
        // "1299" errors and resets.
        if (Pin.Length >= expected.Length)
        {
            ErrorMessage = "Incorrect PIN.";
            Pin = string.Empty;
        }
    }

    /// <summary>
    /// DisplayPin is computed from Pin, so its change must be raised here.
    /// </summary>
    partial void OnPinChanged(string value) => OnPropertyChanged(nameof(DisplayPin));
}
