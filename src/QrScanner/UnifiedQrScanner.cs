using System.ComponentModel;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.Models;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.State;
using SalonCheckin.ViewModels;

namespace SalonCheckin.QrScanner;

/// <summary>
/// One entry point for scanned QR payloads: the live camera runs while a guest checks in by QR,
/// each code it reads goes to <see cref="IQRScanService.SubmitRawPayload"/>, and every payload the
/// QR service captures is handed to the view-model once. Keyboard-wedge (USB) scanners need nothing
/// here: the main window already hands their text to the view-model.
/// </summary>
public sealed class UnifiedQrScanner
{
    public static UnifiedQrScanner Instance { get; } = new();

    private readonly CameraScannerInput _camera = new();
    private IQRScanService? _qr;
    private AppStateViewModel? _app;

    private UnifiedQrScanner()
    {
    }

    public bool IsStarted { get; private set; }

    public void Start(IServiceProvider? services)
    {
        if (IsStarted || services?.GetService<IQRScanService>() is not { } qr)
        {
            return;
        }

        _qr = qr;
        _app = services.GetService<AppStateViewModel>();
        _camera.PayloadCaptured += OnCameraPayload;
        _qr.QrPayloadCaptured += OnQrPayloadCaptured;
        if (_app is not null)
        {
            _app.PropertyChanged += OnAppPropertyChanged;
        }

        IsStarted = true;
    }

    public void Stop()
    {
        if (!IsStarted)
        {
            return;
        }

        IsStarted = false;
        _camera.PayloadCaptured -= OnCameraPayload;
        _qr!.QrPayloadCaptured -= OnQrPayloadCaptured;
        if (_app is not null)
        {
            _app.PropertyChanged -= OnAppPropertyChanged;
        }

        _camera.Stop();
        _qr = null;
        _app = null;
    }

    /// <summary>Opens the camera for a QR scan; without a camera the guest can still use a scanner.</summary>
    public void ActivateLiveCameraScan()
    {
        if (IsStarted)
        {
            _camera.Start();
        }
    }

    private void OnCameraPayload(object? sender, string payload) => _qr?.SubmitRawPayload(payload);

    private void OnQrPayloadCaptured(object? sender, string payload)
    {
        // The camera decodes on its capture thread; the view-model drives the screens.
        var app = _app;
        var dispatcher = Application.Current?.Dispatcher;
        if (app is null)
        {
            return;
        }

        if (dispatcher is null || dispatcher.CheckAccess())
        {
            _ = app.HandleQrPayloadAsync(payload);
        }
        else
        {
            dispatcher.BeginInvoke(() => app.HandleQrPayloadAsync(payload));
        }
    }

    private void OnAppPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The camera is shared with motion detection: release it once the visit is past the scan.
        if (e.PropertyName is nameof(AppStateViewModel.CurrentState) or null or ""
            && _app is { } app
            && (app.Session.Route != RouteChoice.ByQr
                || app.CurrentState is not (AppState.Greeting or AppState.Listening or AppState.RouteChoice
                    or AppState.QRScanDetected or AppState.CustomerLookupByToken)))
        {
            _camera.Stop();
        }
    }
}
