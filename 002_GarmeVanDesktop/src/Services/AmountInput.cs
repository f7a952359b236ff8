using System.Globalization;

namespace GarmeVan.Desktop.Services;

/// <summary>
/// Reads an amount typed into a prompt or box.
/// </summary>
public static class AmountInput
{
    /// <summary>
    /// Tried first in the current culture without group separators, then with commas turned into
    /// dots under the invariant culture, and last in the current culture with group separators, so
    /// both "12,50" and "12.50" are read as 12.50 and "1.250,50" as 1250.50 under a Turkish culture.
    /// </summary>
    public static bool TryParse(string text, out decimal amount) =>
        decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out amount)
        || decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount)
        || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out amount);
}
