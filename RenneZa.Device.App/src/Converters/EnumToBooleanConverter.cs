/*
 * Gives true when an enum value's name matches the converter parameter, so several toggles can
 * bind to one enum property.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;
using System.Text.Json;

namespace RenneZa.Device.App.Converters
{
    public class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || parameter == null) return false;
            // Names compare ignoring case: value Red with parameter "red" gives true.
            return value.ToString()?.Equals(parameter.ToString(), StringComparison.OrdinalIgnoreCase) ?? false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is true && parameter != null)
                return Enum.Parse(targetType, parameter.ToString(), true);
            // A toggle set to false leaves the source unchanged.
            return BindingOperations.DoNothing;
        }
    }
}
