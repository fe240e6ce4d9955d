/*
 * Turns a bound bool into a new SolidColorBrush for a check mark's background. Only a boxed true
 * picks the first color, so false, null or any non-bool value gets the second. Binding back is
 * ignored.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace SalonCheckin.Helpers
{
    /// <summary>
    /// Converts a bool to a check-mark brush: checked → green background,
    /// unchecked → neutral-gray background.
    /// </summary>
    public sealed class BoolToCheckBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            return value is true
                ? new SolidColorBrush(Color.FromRgb(46, 139, 87))
                : new SolidColorBrush(Color.FromRgb(197, 203, 200));
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
            => System.Windows.Data.Binding.DoNothing;
    }
}
