/*
 * Produces a signed demo QR payload on request, using the registered IQRScanService with fixed
 * demo phone, name and client id and the configured signing secret. It raises that payload through
 * PayloadCaptured only while enabled.
 */
using System;
using SalonCheckin.Configuration;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.QrScanner;

public sealed class DemoScannerInput
{
    public event EventHandler<string>? PayloadCaptured;

    public bool IsEnabled { get; private set; }

    public void Enable() => IsEnabled = true;
    public void Disable() => IsEnabled = false;

    public string? CreatePayload(IServiceProvider services)
    {
        // Returns null when no QR scan service is registered.
        var scanner = services.GetService(typeof(IQRScanService)) as IQRScanService;
        if (scanner == null) return null;

        var options = services.GetService(typeof(QrCheckInOptions)) as QrCheckInOptions;
        return scanner.CreateDemoPayload(
            phone: SimplePhoneNameQrDefaults.DemoPhone,
            name: SimplePhoneNameQrDefaults.DemoName,
            clientId: "demo-client",
            signingSecret: options?.SigningSecret ?? string.Empty);
    }

    /// <summary>
    /// Returns false when disabled or when no payload could be built, and true only after raising
    /// the event.
    /// </summary>
    public bool TryEmit(IServiceProvider services)
    {
        if (!IsEnabled) return false;

        var payload = CreatePayload(services);
        if (string.IsNullOrWhiteSpace(payload)) return false;

        PayloadCaptured?.Invoke(this, payload);
        return true;
    }
}
