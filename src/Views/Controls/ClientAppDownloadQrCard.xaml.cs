using System.Windows;
using System.Windows.Controls;

namespace SalonCheckin.Views.Controls;

/// <summary>
/// "הורד את האפליקציה" — כרטיס QR. גודלו נקבע ב-<see cref="QrSizeProperty"/> (ברירת מחדל 168).
/// </summary>
public partial class ClientAppDownloadQrCard : UserControl
{
    public ClientAppDownloadQrCard()
    {
        InitializeComponent();
    }

    public static readonly DependencyProperty QrSizeProperty =
        DependencyProperty.Register(nameof(QrSize), typeof(double), typeof(ClientAppDownloadQrCard),
            new PropertyMetadata(168d));

    public double QrSize
    {
        // Bindings and styles write through the dependency property directly, so keep these
        // accessors to GetValue/SetValue only.
        get => (double)GetValue(QrSizeProperty);
        set => SetValue(QrSizeProperty, value);
    }
}
