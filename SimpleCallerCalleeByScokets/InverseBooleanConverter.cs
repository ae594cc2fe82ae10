/*
 * Negates a bool for WPF bindings. Convert throws unless the target type is bool, and ConvertBack
 * is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SimpleCallerCalleeByScokets
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType != typeof(bool))
                throw new InvalidOperationException("The target must be a boolean");

            // The cast throws if the source value is not a bool.
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
