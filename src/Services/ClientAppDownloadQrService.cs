using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using QRCoder;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services;

/// <summary>
/// The kiosk's "get the app" QR: encodes the salon's client-app download page
/// URL. Re-rendered only when settings change — purely local, no network.
/// </summary>
public sealed partial class ClientAppDownloadQrService : ObservableObject
{
    private readonly ISettingsService _settings;

    [ObservableProperty]
    private BitmapSource? _image;

    [ObservableProperty]
    private bool _isVisible;

    public ClientAppDownloadQrService(ISettingsService settings)
    {
        _settings = settings;
        // The handler is never removed, so this service lives as long as the settings service that
        // holds it.
        _settings.SettingsChanged += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>
    /// Re-render from current settings. Safe from any thread.
    /// </summary>
    public void Refresh()
    {
        // Null means hidden: a disabled setting, a link that cannot be built, or any render
        // failure all leave the QR off screen.
        byte[]? png = null;
        try
        {
            var snapshot = _settings.Current;
            if (snapshot.QrSettings.ShowClientAppDownloadQr
                && ClientAppDownloadLink.TryBuild(
                    snapshot.QrSettings.ClientAppDownloadPageUrl,
                    snapshot.SalonId,
                    out var content))
            {
                png = RenderPng(content);
            }
        }
        catch (Exception)
        {
            png = null;
        }

        // The properties feed WPF bindings, so they are set on the UI thread; with no application
        // (tests) they are set inline.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Apply(png);
        }
        else
        {
            // Invoke blocks the caller until the UI thread applies the image, so a Refresh from a
            // thread the UI thread is waiting on would deadlock.
            dispatcher.Invoke(() => Apply(png));
        }
    }

    /// <summary>
    /// ECC level Q, automatic version, 8 pixels per module with quiet zones.
    /// </summary>
    private static byte[] RenderPng(string content)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.Q);
        return new PngByteQRCode(data).GetGraphic(8, drawQuietZones: true);
    }

    private static BitmapSource? Decode(byte[] png)
    {
        using var stream = new MemoryStream(png);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream afterwards
        // leaves the bitmap intact.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Frozen so the bitmap can be read from threads other than the one that created it.
        image.Freeze();
        return image;
    }

    private void Apply(byte[]? png)
    {
        Image = png is null ? null : Decode(png);
        IsVisible = Image is not null;
    }
}
