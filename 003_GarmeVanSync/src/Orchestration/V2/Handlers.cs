/*
 * Maps three entity kinds (installments, expenses and notification logs) to and from their V2
 * DTOs, each on top of GuidSyncEntityHandler, by supplying a wire name, a push flag, entity
 * creation, field copying in both directions, validation and parent references. Installments and
 * notification logs declare parent references. Installments also let only Status cascade. Before a
 * push, the installment handler finds dirty cancelled installments and restores their status from
 * payments when their plan is still active. It saves those changes, records them in the run's
 * reconciled set, and returns the IDs to hold back from this push. Notification logs are only
 * received, never pushed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Serilog;
using GarmeVan.Application.Common;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Services;
using GarmeVan.Sync.Dtos.V2;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>Taksit eşlemesi; her taksit bir plana bağlıdır.</summary>
internal sealed class InstallmentHandler : GuidSyncEntityHandler<Installment, InstallmentV2Dto>
{
    /// <summary>Yalnız Status alanı çocuğa geçer.</summary>
    private static readonly IReadOnlySet<string> InstallmentCascadeFields = new HashSet<string> { "Status" };

    /// <summary>
    /// This wire name is also the entity key written into the run's Reconciled entries after a
    /// successful restore.
    /// </summary>
    public override string Wire => "installments";
    public override bool Pushable => true;

    protected override Installment NewEntity(InstallmentV2Dto dto) => new() { Id = dto.Id };

    protected override void WriteDto(Installment e, InstallmentV2Dto d)
    {
        d.InstallmentPlanId = e.InstallmentPlanId;
        d.SequenceNo = e.SequenceNo;
        d.DueDate = e.DueDate;
        d.Amount = e.Amount;
        d.PaidAmount = e.PaidAmount;
        d.Status = e.Status;
        d.LastPaymentTransactionId = e.LastPaymentTransactionId;
    }

    protected override void ReadDto(InstallmentV2Dto d, Installment e)
    {
        e.InstallmentPlanId = d.InstallmentPlanId;
        e.SequenceNo = d.SequenceNo;
        e.DueDate = d.DueDate;
        e.Amount = d.Amount;
        e.PaidAmount = d.PaidAmount;
        e.Status = d.Status;
        e.LastPaymentTransactionId = d.LastPaymentTransactionId;
    }

    /// <summary>
    /// The plan parent is always reported. The transaction parent is reported only when
    /// LastPaymentTransactionId has a value.
    /// </summary>
    public override IEnumerable<ParentRef> Parents(InstallmentV2Dto d)
    {
        yield return new ParentRef("installmentPlans", d.InstallmentPlanId, "installmentPlanId");
        if (d.LastPaymentTransactionId is { } tx)
            yield return new ParentRef("transactions", tx, "lastPaymentTransactionId");
    }

    /// <summary>
    /// Combines the id reference check with the per-field rules through First.
    /// </summary>
    public override (string, string)? Validate(InstallmentV2Dto d) => First(
        Ref("id", d.Id),
        FieldRules(d));

    /// <summary>
    /// The same one-field set is returned for every DTO, whatever the local values.
    /// </summary>
    internal override IReadOnlySet<string>? CascadeFields(InstallmentV2Dto local) => InstallmentCascadeFields;

    /// <summary>
    /// Gönderimden önce, yerelde iptal edilmiş ama planı iptal edilmemiş ve pasif olmayan
    /// taksitlerin durumunu ödemeye göre geri yükler. Planın kendi değişikliği de bekleyen
    /// taksitler bu tur bekletilir; geri yükleme kaydedilemezse tüm adaylar bekletilir.
    /// </summary>
    internal override async Task<HashSet<Guid>> ReconcileBeforePushAsync(
        SyncV2Orchestrator orchestrator, CancellationToken ct)
    {
        var db = orchestrator.Db;
        var held = new HashSet<Guid>();

        // Only rows that are both dirty and Cancelled are candidates. With none, the method
        // returns an empty held set without touching plans.
        var rows = await All(db)
            .Where(i => i.SyncDirty && i.Status == InstallmentStatus.Cancelled)
            .ToListAsync(ct);
        if (rows.Count == 0) return held;

        var plans = new Dictionary<Guid, InstallmentPlan>();
        // Chunk(500) caps each Contains list at 500 plan IDs, so 1,200 distinct plans take three
        // queries (500, 500, 200). IgnoreQueryFilters lets plans hidden by global filters still be
        // found, so the RowStatus check below can see them.
        foreach (var chunk in rows.Select(r => r.InstallmentPlanId).Distinct().Chunk(500))
            foreach (var p in await db.InstallmentPlans.IgnoreQueryFilters()
                                      .AsNoTracking()
                                      .Where(p => chunk.Contains(p.Id))
                                      .ToListAsync(ct))
                plans[p.Id] = p;

        var restored = new List<Guid>();
        foreach (var row in rows)
        {
            // A candidate whose plan is not found is neither restored nor held, so its
            // cancellation goes out unchanged.
            if (!plans.TryGetValue(row.InstallmentPlanId, out var plan)) continue;

            // Planın kendi değişikliği de bekliyorsa taksit bu tur bekletilir.
            if (plan.SyncDirty) { held.Add(row.Id); continue; }
            // When the plan itself is cancelled or deleted, the installment's cancellation stands
            // and it is not held.
            if (plan.Status == InstallmentPlanStatus.Cancelled
                || plan.RowStatus == RowStatus.Deleted)
                continue;

            // The cancelled status is replaced with one derived from the row's payments by
            // CascadeRules.
            row.Status = CascadeRules.StatusFromPayment(row);
            restored.Add(row.Id);
        }

        // With nothing restored there is nothing to save, and held contains only installments
        // whose plan was dirty.
        if (restored.Count == 0) return held;

        try
        {
            // Reconciled entries and the log are written only after the save succeeds.
            await db.SaveChangesAsync(ct);
            foreach (var id in restored)
                orchestrator.Run.Reconciled.Add((Wire, id));
            Log.Information("Plan iptali çakışmayı kaybetti; {Count} taksit iptali geri alındı.", restored.Count);
        }
        catch (Exception ex) when (ex is DbUpdateException or ArgumentException)
        {
            // İzlenen değişiklikler bırakılır; adayların hiçbiri bu tur gönderilmez.
            Log.Warning(ex, "Taksit iptalleri geri alınamadı; bu tur gönderilmiyor.");
            // Clearing the tracker drops every tracked change, including the restored statuses.
            // After that, every candidate is held, not just the restored ones: with 5 candidates
            // and 2 restored, a failed save holds all 5.
            db.ChangeTracker.Clear();
            held.UnionWith(rows.Select(r => r.Id));
        }

        return held;
    }
}

/// <summary>Gider eşlemesi.</summary>
internal sealed class ExpenseHandler : GuidSyncEntityHandler<Expense, ExpenseV2Dto>
{
    public override string Wire => "expenses";
    public override bool Pushable => true;

    protected override Expense NewEntity(ExpenseV2Dto dto) => new() { Id = dto.Id };

    protected override void WriteDto(Expense e, ExpenseV2Dto d)
    {
        d.Category = e.Category;
        d.Amount = e.Amount;
        // Only the date field is converted rather than copied: IstanbulTime.DayOf on write,
        // IstanbulTime.MidnightOf on read.
        d.ExpenseDate = IstanbulTime.DayOf(e.ExpenseDate);
        d.Description = e.Description;
        d.PaymentMethodId = e.PaymentMethodId;
    }

    protected override void ReadDto(ExpenseV2Dto d, Expense e)
    {
        e.Category = d.Category;
        e.Amount = d.Amount;
        e.ExpenseDate = IstanbulTime.MidnightOf(d.ExpenseDate);
        e.Description = d.Description;
        e.PaymentMethodId = d.PaymentMethodId;
    }

    /// <summary>
    /// Passes the expense's payment method ID through, which may be null.
    /// </summary>
    public override Guid? PaymentMethodRef(ExpenseV2Dto dto) => dto.PaymentMethodId;

    public override (string, string)? Validate(ExpenseV2Dto d) => First(
        Ref("id", d.Id),
        FieldRules(d));
}

/// <summary>Bildirim günlüğü — yalnız buluttan aynalanır.</summary>
internal sealed class NotificationLogHandler : GuidSyncEntityHandler<NotificationLog, NotificationLogV2Dto>
{
    public override string Wire => "notificationLogs";

    /// <summary>Günlük buluttan aynalanır; yerelden gönderilmez.</summary>
    public override bool Pushable => false;

    protected override NotificationLog NewEntity(NotificationLogV2Dto dto) => new() { Id = dto.Id };

    protected override void WriteDto(NotificationLog e, NotificationLogV2Dto d)
    {
        d.CustomerId = e.CustomerId;
        d.Channel = e.Channel;
        d.MessageType = e.MessageType;
        d.Status = e.Status;
        d.PhoneNumber = e.PhoneNumber;
        d.Message = e.Message;
        d.ErrorMessage = e.ErrorMessage;
        d.SentAt = e.SentAt;
    }

    protected override void ReadDto(NotificationLogV2Dto d, NotificationLog e)
    {
        e.CustomerId = d.CustomerId;
        e.Channel = d.Channel;
        e.MessageType = d.MessageType;
        e.Status = d.Status;
        e.PhoneNumber = d.PhoneNumber;
        e.Message = d.Message;
        e.ErrorMessage = d.ErrorMessage;
        e.SentAt = d.SentAt;
    }

    /// <summary>
    /// A notification log has a single parent, its customer, which is always reported.
    /// </summary>
    public override IEnumerable<ParentRef> Parents(NotificationLogV2Dto d)
    {
        yield return new ParentRef("customers", d.CustomerId, "customerId");
    }
}
