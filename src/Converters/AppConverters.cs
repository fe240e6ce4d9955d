/*
 * Two one-way WPF converters. One maps a boolean to one of two shared frozen brushes, and the
 * other loads an image path into a small frozen bitmap.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SalonCheckin.Converters;

public sealed class PreferredToBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush Preferred = Create(224, 122, 95);
    private static readonly SolidColorBrush Normal = Create(216, 239, 234);

    private static SolidColorBrush Create(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the shared static brushes read-only and usable across threads.
        brush.Freeze();
        return brush;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything other than boolean true, null included, gets Normal.
        return value is bool b && b ? Preferred : Normal;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public sealed class PhotoPathConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string path || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            // UnsetValue makes the binding use its FallbackValue or the property default.
            return DependencyProperty.UnsetValue;
        }

        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole file during EndInit and then releases it, so the file is not
            // held open. Decoding at width 240 keeps memory small.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.DecodePixelWidth = 240;
            img.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch
        {
            return DependencyProperty.UnsetValue;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
