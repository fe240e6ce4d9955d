/*
 * Hides a WPF element when its bound value is true and shows it otherwise.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SalonCheckin.Converters;

/// <summary>true → Collapsed, anything else → Visible.</summary>
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true matches the pattern, so false, null or a non-bool value all give Visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
