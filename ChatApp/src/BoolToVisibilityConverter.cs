/*
 * Maps a bound value to Visible only when it is a boxed true, and to Collapsed for false, null or
 * any non-bool value; converting back is not supported and throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ChatApp
{
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isTrue = value is bool b && b;
            return isTrue ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
