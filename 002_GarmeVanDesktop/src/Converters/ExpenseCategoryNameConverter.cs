/*
 * Turns an ExpenseCategory value into a Turkish display label for WPF bindings. It converts in one
 * direction only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Desktop.Converters;

public class ExpenseCategoryNameConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is ExpenseCategory category)
        {
            // Each listed category maps to a fixed label. Any other value, including an undefined
            // number cast to the enum, falls back to ToString, which gives the name or the number.
            return category switch
            {
                ExpenseCategory.Rent => "Kira",
                ExpenseCategory.Utilities => "Faturalar",
                ExpenseCategory.Salary => "Maaş",
                ExpenseCategory.Supplies => "Malzeme",
                ExpenseCategory.Taxes => "Vergi",
                ExpenseCategory.Other => "Diğer",
                _ => category.ToString()
            };
        }
        // Null or a value of another type gives an empty string rather than null, so a bound text
        // shows blank.
        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A label cannot be turned back into a category, so bindings that use this converter must
        // be OneWay.
        throw new NotSupportedException();
    }
}
