/*
 * Checks two rules of the application services: when a license snapshot counts as Pro, and how a
 * customer risk row gets its limit state, usage percent and status text from a credit limit and a
 * balance.
 */
using GarmeVan.Application.Services;

namespace GarmeVan.Tests.Application;

public class LicenseAndRiskTests
{
    /// <summary>
    /// Builds a snapshot with a fresh id and the current time as the fourth argument, so only plan,
    /// check state and expiry differ between cases.
    /// </summary>
    private static LicenseSnapshot Snapshot(LicensePlan plan, LicenseCheckState state, DateTimeOffset? expires) =>
        new(Guid.NewGuid(), plan, expires, DateTimeOffset.UtcNow, state);

    [Fact]
    public void IsProNeedsProPlanAFreshOrGraceCheckAndNoPastExpiry()
    {
        var future = DateTimeOffset.UtcNow.AddDays(30);
        Assert.False(LicenseSnapshot.Keyless.IsPro);
        Assert.True(Snapshot(LicensePlan.Pro, LicenseCheckState.Verified, future).IsPro);
        Assert.True(Snapshot(LicensePlan.Pro, LicenseCheckState.Verified, null).IsPro);
        Assert.False(Snapshot(LicensePlan.Pro, LicenseCheckState.Verified, DateTimeOffset.UtcNow.AddMinutes(-1)).IsPro);
        Assert.True(Snapshot(LicensePlan.Pro, LicenseCheckState.CachedWithinGrace, future).IsPro);
        Assert.False(Snapshot(LicensePlan.Pro, LicenseCheckState.GraceExpired, future).IsPro);
    }

    /// <summary>
    /// A balance equal to the limit is not exceeded, but 1000.01 against 1000 is, and its percent
    /// still rounds to 100.0. A null or zero limit gives no percent.
    /// </summary>
    [Theory]
    [InlineData(null, "500", false, null, "Normal")]
    [InlineData("1000", "1000", false, "100.0", "Kritik (%100)")]
    [InlineData("1000", "1000.01", true, "100.0", "Limit Aşıldı (%100.0)")]
    [InlineData("1000", "800", false, "80.0", "Normal")]
    [InlineData("0", "0", false, null, "Risk Yok")]
    public void CreditLimitRules(string? limit, string balance, bool exceeded, string? percent, string status)
    {
        static decimal? D(string? s) => s is null ? null : decimal.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        var row = new CustomerRiskRow(Guid.NewGuid(), "C1", "Ali", D(limit), D(balance)!.Value);
        Assert.Equal(exceeded, row.IsLimitExceeded);
        Assert.Equal(D(percent), row.LimitUsagePercent);
        // Commas become dots so the expected text holds whatever decimal separator the current
        // culture prints.
        Assert.Equal(status, row.StatusText.Replace(',', '.'));
    }
}
