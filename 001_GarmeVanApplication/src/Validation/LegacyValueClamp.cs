using System.Globalization;
using GarmeVan.Domain.Entities;

namespace GarmeVan.Application.Validation;

/// <summary>A legacy value that was over its limit and was lowered to it.</summary>
public sealed record ClampedValue(string Entity, Guid Id, string Field, string Label, decimal OldValue, decimal NewValue);

/// <summary>
/// Lowers legacy values that the current field rules no longer accept to their limits
/// (<see cref="LegacyBoundAction.ClampToMax"/>) and sums up what was changed for the user.
/// </summary>
public static class LegacyValueClamp
{
    public static ClampedValue? ClampCreditLimit(Customer customer)
    {
        if (customer.CreditLimit is not { } old || old <= SyncFieldRules.MaxMoney) return null;
        customer.CreditLimit = SyncFieldRules.MaxMoney;
        return new ClampedValue("customers", customer.Id, "creditLimit", "Kredi limiti", old, SyncFieldRules.MaxMoney);
    }

    public static ClampedValue? ClampLowStockThreshold(Product product)
    {
        if (product.LowStockThreshold <= SyncFieldRules.MaxLowStockThreshold) return null;
        var old = product.LowStockThreshold;
        product.LowStockThreshold = SyncFieldRules.MaxLowStockThreshold;
        return new ClampedValue("products", product.Id, "lowStockThreshold", "Düşük stok eşiği", old, SyncFieldRules.MaxLowStockThreshold);
    }

    /// <summary>Null when nothing was clamped; otherwise one Turkish sentence per field.</summary>
    public static string? Summary(IReadOnlyCollection<ClampedValue> clamped)
    {
        if (clamped.Count == 0) return null;
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        return string.Join(" ", clamped.GroupBy(c => c.Label).Select(g =>
            $"{g.Count()} kayıtta {g.Key} sınırı aştığı için {g.First().NewValue.ToString("N0", tr)} değerine indirildi."));
    }
}
