using System.ComponentModel;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.Models;
using SalonCheckin.ViewModels;

namespace SalonCheckin.QrScanner;

/// <summary>
/// Makes the QR choice (the welcome page's QR button or a spoken request) open the live camera
/// scan of <see cref="UnifiedQrScanner"/> instead of only switching the route.
/// </summary>
public sealed class ScanButtonOverrideService
{
    public static ScanButtonOverrideService Instance { get; } = new();

    private AppStateViewModel? _app;
    private bool _scanOpen;

    private ScanButtonOverrideService()
    {
    }

    public void Start(IServiceProvider? services, Window? window)
    {
        if (_app is not null || services?.GetService<AppStateViewModel>() is not { } app)
        {
            return;
        }

        // The button's own command chooses the QR route; the scan follows that choice.
        _app = app;
        _app.PropertyChanged += OnAppPropertyChanged;
    }

    public void Stop()
    {
        if (_app is not null)
        {
            _app.PropertyChanged -= OnAppPropertyChanged;
        }

        _app = null;
        _scanOpen = false;
    }

    public void ActivateUnifiedScan()
    {
        _app?.ChooseQrRoute();
        OpenScan();
    }

    private void OnAppPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(AppStateViewModel.CurrentState) or null or "") || _app is null)
        {
            return;
        }

        if (_app.Session.Route != RouteChoice.ByQr)
        {
            _scanOpen = false;
        }
        else if (!_scanOpen)
        {
            OpenScan();
        }
    }

    private void OpenScan()
    {
        _scanOpen = true;
        UnifiedQrScanner.Instance.ActivateLiveCameraScan();
    }
}
