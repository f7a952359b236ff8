using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Infrastructure.Services;
using GarmeVan.Sync.Api.V2;
using GarmeVan.Sync.Dtos.V2;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// <c>InstallmentPlan</c> — taksit planı; wire <c>installmentPlans</c>. Alt tablo <c>InstallmentTransaction</c>
/// ayrı Wire değildir. SENKRON kanalı.
/// </summary>
internal sealed class InstallmentPlanHandler : GuidSyncEntityHandler<InstallmentPlan, InstallmentPlanV2Dto>
{
    public override string Wire => "installmentPlans";
    // PUSH yetkisi açık.
    public override bool Pushable => true;

    protected override InstallmentPlan NewEntity(InstallmentPlanV2Dto dto) => new() { Id = dto.Id };

    protected override void WriteDto(InstallmentPlan e, InstallmentPlanV2Dto d)
    {
        d.CustomerId = e.CustomerId;
        d.DebtTransactionId = e.DebtTransactionId;
        d.TotalAmount = e.TotalAmount;
        d.InstallmentCount = e.InstallmentCount;
        d.StartDate = e.StartDate;
        d.IntervalMonths = e.IntervalMonths;
        d.Status = e.Status;
        d.Description = e.Description;
    }

    protected override void ReadDto(InstallmentPlanV2Dto d, InstallmentPlan e)
    {
        e.CustomerId = d.CustomerId;
        e.DebtTransactionId = d.DebtTransactionId;
        e.TotalAmount = d.TotalAmount;
        e.InstallmentCount = d.InstallmentCount;
        e.StartDate = d.StartDate;
        e.IntervalMonths = d.IntervalMonths;
        e.Status = d.Status;
        e.Description = d.Description;
    }

    /// <summary>
    /// Plan müşteriye ve yaratan borç işlemine (<c>DebtTransactionId</c>) bakar.
    /// </summary>
    public override IEnumerable<ParentRef> Parents(InstallmentPlanV2Dto d) =>
    [
        new("customers", d.CustomerId, "customerId"),
        new("transactions", d.DebtTransactionId, "debtTransactionId"),
    ];

    public override (string Field, string Message)? Validate(InstallmentPlanV2Dto d) =>
        First(Ref("id", d.Id, true), FieldRules(d));

    /// <summary>
    /// Yerel iptal (aktif plan → <c>Cancelled</c>) <see cref="InstallmentService.CancelPlanAsync"/> yoluyla
    /// yeniden uygulanır, böylece taksitler de iptal edilir; diğer durumlarda taban davranış geçerlidir.
    /// İptal edilemeyen planın <see cref="InvalidOperationException"/>&apos;ı <see cref="ArgumentException"/>
    /// olarak fırlatılır.
    /// </summary>
    internal override async Task<bool> ReapplyLocalAsync(GarmeVanDbContext db, string localJson,
        CancellationToken ct)
    {
        // A body that deserializes to null is reported as not applied rather than thrown.
        var dto = JsonSerializer.Deserialize<InstallmentPlanV2Dto>(localJson, SyncJson.Options);
        if (dto is null)
        {
            return false;
        }

        var existing = await All(db).AsNoTracking().FirstOrDefaultAsync(p => p.Id == dto.Id, ct);
        if (existing is null)
        {
            return false;
        }

        // Only a live DTO marked Cancelled over a stored plan that is Active and has a RowStatus
        // other than Deleted takes the service path; everything else goes to the base behaviour.
        if (dto is not { IsDeleted: false, Status: InstallmentPlanStatus.Cancelled } ||
            existing.Status != InstallmentPlanStatus.Active || existing.RowStatus == RowStatus.Deleted)
        {
            return await base.ReapplyLocalAsync(db, localJson, ct);
        }

        try
        {
            // Cancelling through the service also cancels the plan's instalments, which a plain
            // field copy would not.
            await new InstallmentService(db).CancelPlanAsync(dto.Id, ct);
        }
        catch (InvalidOperationException ex)
        {
            // Clears tracked changes the failed cancel may have left, so a later save does not
            // write a partial cancellation.
            db.ChangeTracker.Clear();
            throw new ArgumentException(ex.Message, ex);
        }

        return true;
    }
}
