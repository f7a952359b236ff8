/*
 * Builds a small ledger through the LedgerTests helpers and checks the dashboard and risk figures
 * against it. Balances are 800 for the over-limit customer (1000 − 200), −100 for the credit
 * opening and 90 for the near-limit customer. The receivable total of 890 counts only the two
 * positive balances. Today's debt of 1090 is 1000 + 90, and the 100 credit opening is left out of
 * it.
 */
using GarmeVan.Application.Services;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Tests.Infrastructure;

/// <summary>Dashboard metrics, trend and risk alerts (job 19; trend and risk are Pro, called directly).</summary>
public class DashboardTests
{
    [Fact]
    public async Task Metrics_Trend_AndRiskAlerts_FollowTheLedger()
    {
        using var db = await TestDb.CreateAsync();
        var today = DateOnly.FromDateTime(DateTime.Today);
        var over = await LedgerTests.AddCustomerAsync(db, "Limit Aşan", creditLimit: 500m);
        await LedgerTests.AddEntryAsync(db, over.Id, TransactionType.Borc, 1000m, today.AddDays(-5));
        await LedgerTests.AddEntryAsync(db, over.Id, TransactionType.Tahsilat, 200m);
        await LedgerTests.AddCustomerAsync(db, "Alacaklı", 100m, OpeningBalanceType.Credit);
        var near = await LedgerTests.AddCustomerAsync(db, "Sınırda", creditLimit: 100m);
        await LedgerTests.AddEntryAsync(db, near.Id, TransactionType.Borc, 90m);

        var metrics = await db.Get<IDashboardService>().GetMetricsAsync();
        Assert.Equal((890m, 3, 1090m, 200m, 200m, 1),
            (metrics.TotalReceivable, metrics.ActiveCustomersCount, metrics.TodayDebt, metrics.TodayPayment, metrics.MonthPayment, metrics.OverdueCustomersCount));
        // Top debtors come in balance order, 800 before 90; the customer holding the credit
        // balance is left out.
        Assert.Equal([over.Id, near.Id], metrics.TopDebtors.Select(d => d.Id));
        // The four entries are the 1000 debt, the 200 payment, the credit customer's opening entry
        // and the 90 debt.
        Assert.Equal(4, metrics.RecentTransactions.Count);

        var trend = await db.Get<IDashboardService>().GetTrendAsync(7);
        Assert.Equal(7, trend.Count);
        Assert.Equal(new DashboardTrendPoint(today, 1090m, 200m), trend[^1]);

        var alerts = await db.Get<IReportService>().GetCustomerRiskAlertsAsync();
        // Only the 800 balance passes its 500 limit, yet two customers are critical; the near
        // customer has used 90 of its 100 limit.
        Assert.Equal((1, 2), (alerts.OverLimitCount, alerts.CriticalCount));
        Assert.Equal(over.Id, Assert.Single(alerts.TopAlerts).CustomerId);
    }
}
