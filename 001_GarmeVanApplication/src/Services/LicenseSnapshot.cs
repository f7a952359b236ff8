/*
 * Carries license state as event data with value equality over all five properties. Two distinct
 * snapshots with the same tenant, plan, dates and check state compare equal and hash alike,
 * whether through Equals or the operators.
 */
using GarmeVan.Domain.Entities;

namespace GarmeVan.Application.Services;

public sealed class LicenseSnapshot : EventArgs, IEquatable<LicenseSnapshot>
{
    /// <summary>
    /// Shared snapshot with no tenant and no dates; IsPro is always false for it, since its check
    /// state is neither Verified nor CachedWithinGrace.
    /// </summary>
    public static readonly LicenseSnapshot Keyless = new(
        tenantId: default,
        plan: default,
        expiresAt: null,
        lastCheckedAt: null,
        checkState: LicenseCheckState.Keyless);

    public Guid? TenantId { get; init; }

    public LicensePlan Plan { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    public DateTimeOffset? LastCheckedAt { get; init; }

    public LicenseCheckState CheckState { get; init; }

    public LicenseSnapshot(
        Guid? tenantId,
        LicensePlan plan,
        DateTimeOffset? expiresAt,
        DateTimeOffset? lastCheckedAt,
        LicenseCheckState checkState)
    {
        TenantId = tenantId;
        Plan = plan;
        ExpiresAt = expiresAt;
        LastCheckedAt = lastCheckedAt;
        CheckState = checkState;
    }

    /// <summary>
    /// True only for the Pro plan with a verified or grace-cached check and an expiry that is
    /// absent or still ahead; it reads the clock on each call, so one snapshot can turn false
    /// later.
    /// </summary>
    public bool IsPro => this.Plan == LicensePlan.Pro &&
        (this.CheckState == LicenseCheckState.Verified ||
         this.CheckState == LicenseCheckState.CachedWithinGrace) &&
        (this.ExpiresAt == null || this.ExpiresAt > DateTimeOffset.UtcNow);

    public bool Equals(LicenseSnapshot? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return this.TenantId == other.TenantId &&
               this.Plan == other.Plan &&
               this.ExpiresAt == other.ExpiresAt &&
               this.LastCheckedAt == other.LastCheckedAt &&
               this.CheckState == other.CheckState;
    }

    public override bool Equals(object? obj) => Equals(obj as LicenseSnapshot);

    public override int GetHashCode() =>
        HashCode.Combine(
            this.TenantId,
            this.Plan,
            this.ExpiresAt,
            this.LastCheckedAt,
            this.CheckState);

    /// <summary>
    /// Static object.Equals returns true for two nulls and false for one null before calling the
    /// override.
    /// </summary>
    public static bool operator ==(LicenseSnapshot? left, LicenseSnapshot? right) =>
        Equals(left, right);

    public static bool operator !=(LicenseSnapshot? left, LicenseSnapshot? right) =>
        !Equals(left, right);
}
