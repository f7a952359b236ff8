/*
 * Negates a bool in both binding directions, so one converter can serve a two-way binding.
 */
using System;
using System.Windows.Data;

namespace GarmeVan.Desktop.Converters;

public class InverseBooleanConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool b)
        {
            return !b;
        }
        // Non-bool input, including null, converts to true in either direction.
        return true;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool b)
        {
            return !b;
        }
        return true;
    }
}
