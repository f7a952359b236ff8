/*
 * Holds one customer's balance against an optional credit limit and derives over-limit state,
 * usage percentage and a status label; CustomerRiskAlerts bundles alert counts with rows.
 */
using GarmeVan.Domain.Enums;

namespace GarmeVan.Application.Services;

public sealed record CustomerRiskRow(
    Guid CustomerId,
    string CustomerCode,
    string FullName,
    decimal? CreditLimit,
    decimal Balance)
{
    public bool IsLimitExceeded => this.CreditLimit.HasValue && this.Balance > this.CreditLimit.Value;

    /// <summary>
    /// Null when the limit is missing, zero or negative; balance 850 against limit 1000 gives 85.0.
    /// </summary>
    public decimal? LimitUsagePercent =>
        this.CreditLimit is > 0
            ? Math.Round((this.Balance / this.CreditLimit.Value) * 100m, 1)
            : null;

    /// <summary>
    /// Checked in order: exceeded first, then usage above 80, where a null percentage compares
    /// false.
    /// </summary>
    public string StatusText => this.IsLimitExceeded ? $"Limit Aşıldı (%{this.LimitUsagePercent})" :
        this.LimitUsagePercent > 80m ? $"Kritik (%{this.LimitUsagePercent})" :
        this.Balance > 0 ? "Normal" : "Risk Yok";
}

public sealed record CustomerRiskAlerts(
    int OverLimitCount,
    int CriticalCount,
    List<CustomerRiskRow> TopAlerts);
