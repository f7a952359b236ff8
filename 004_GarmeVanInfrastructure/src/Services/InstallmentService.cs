/*
 * Manages customer installment plans through the EF Core context: it lists plans, shows plan
 * details, creates plans, takes payments and cancels plans. Creating a plan writes one debt
 * account transaction for the full amount, then the plan and its installments, inside a single
 * database transaction. SplitAmount splits the amount evenly and puts the rounding remainder on
 * the last installment. Paying writes a collection transaction and AllocatePayment spreads it over
 * open installments in sequence order. The plan becomes Completed once every installment is Paid
 * or Cancelled. Reads are untracked and go through MapSummary, while writes change tracked
 * entities and rely on SaveChangesAsync to persist them.
 */
using GarmeVan.Application.Services;
using GarmeVan.Application.Validation;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace GarmeVan.Infrastructure.Services;

public class InstallmentService : IInstallmentService
{
    /// <summary>
    /// Shared by every method. Reads use AsNoTracking, while the write paths change entities loaded
    /// through this same context so that SaveChangesAsync picks up those changes.
    /// </summary>
    private readonly GarmeVanDbContext _context;

    public InstallmentService(GarmeVanDbContext context)
    {
        _context = context;
    }

    public async Task<List<InstallmentPlanSummary>> GetPlansAsync(Guid? customerId = null, InstallmentPlanStatus? status = null, CancellationToken cancellationToken = default)
    {
        // MapSummary reads Customer and Installments, so both are eagerly loaded here.
        var query = _context.InstallmentPlans.AsNoTracking().Include(p => p.Customer).Include(p => p.Installments).AsQueryable();
        // A null filter adds no condition, and when both filters are given they combine with AND.
        if (customerId.HasValue) query = query.Where(p => p.CustomerId == customerId.Value);
        if (status.HasValue) query = query.Where(p => p.Status == status.Value);
        // Sorting runs in the query, and mapping runs in memory after ToListAsync because
        // MapSummary is a plain C# method.
        return (await query.OrderByDescending(p => p.CreatedAt).ToListAsync(cancellationToken)).Select(MapSummary).ToList();
    }

    public async Task<(InstallmentPlanSummary Plan, List<InstallmentRow> Installments)?> GetPlanDetailAsync(Guid planId, CancellationToken cancellationToken = default)
    {
        // Returns null instead of throwing when no plan matches the id.
        var plan = await _context.InstallmentPlans.AsNoTracking().Include(p => p.Customer).Include(p => p.Installments).FirstOrDefaultAsync(p => p.Id == planId, cancellationToken);
        if (plan is null) return null;
        var rows = plan.Installments.OrderBy(i => i.SequenceNo)
            .Select(i => new InstallmentRow(i.Id, i.SequenceNo, i.DueDate, i.Amount, i.PaidAmount, i.Status)).ToList();
        return (MapSummary(plan), rows);
    }

    public async Task<Guid> CreatePlanAsync(CreateInstallmentPlanInput input, CancellationToken cancellationToken = default)
    {
        // These coarse range checks throw ArgumentOutOfRangeException before the field-level
        // SyncFieldRules checks below run.
        if (input.TotalAmount < 0.01m || input.TotalAmount > SyncFieldRules.MaxMoney) throw new ArgumentOutOfRangeException(nameof(input), "Toplam tutar 0.01 ile 100.000.000 arasında olmalıdır.");
        if (input.InstallmentCount < SyncFieldRules.MinInstallmentCount || input.InstallmentCount > SyncFieldRules.MaxInstallmentCount) throw new ArgumentOutOfRangeException(nameof(input), "Taksit sayısı 2 ile 36 arasında olmalıdır.");
        if (input.IntervalMonths < SyncFieldRules.MinIntervalMonths || input.IntervalMonths > SyncFieldRules.MaxIntervalMonths) throw new ArgumentOutOfRangeException(nameof(input), "Taksit aralığı 1 ile 12 ay arasında olmalıdır.");
        if (string.IsNullOrWhiteSpace(input.Description)) throw new ArgumentException("Açıklama zorunludur.", nameof(input));
        SyncFieldRules.EnsureText("description", "Açıklama", input.Description.Trim(), SyncFieldRules.PlanDescriptionMax, false);
        SyncFieldRules.EnsureText("referenceNumber", "Belge/Referans No", input.ReferenceNumber?.Trim(), SyncFieldRules.ReferenceNumberMax);
        SyncFieldRules.EnsureMoney("totalAmount", "Toplam tutar", input.TotalAmount, 0.01m);
        // SplitAmount truncates each part to two decimals, so a small total could produce
        // zero-amount installments. For example, a total of 0.03 over 5 installments gives a base
        // of 0.00, which would mean four empty installments. This check requires at least 0.05 for
        // that case.
        if (input.TotalAmount < input.InstallmentCount * 0.01m) throw new RecordValidationException(
            new FieldViolation("amount", "Taksit tutarı", $"Toplam tutar {input.InstallmentCount} taksitin her birine en az 0,01 düşecek kadar olmalı."));
        SyncFieldRules.EnsureDay("startDate", "Başlangıç tarihi", input.StartDate);
        // The last due date is StartDate plus (count - 1) × interval months. For example, 12
        // monthly installments starting on Jan 15 give a last due date of Dec 15 of the same year.
        SyncFieldRules.EnsureDay("dueDate", "Son taksit vadesi", input.StartDate.AddMonths((input.InstallmentCount - 1) * input.IntervalMonths));

        // The customer is looked up before the transaction opens, and a missing customer aborts
        // the call with nothing written.
        var customer = await _context.Customers.FirstOrDefaultAsync(c => c.Id == input.CustomerId, cancellationToken)
            ?? throw new InvalidOperationException("Müşteri bulunamadı.");

        var installmentAmounts = SplitAmount(input.TotalAmount, input.InstallmentCount);
        // Borç işlemi, son taksitin vadesiyle kaydedilir.
        var lastDueDate = input.StartDate.AddMonths((input.InstallmentCount - 1) * input.IntervalMonths);
        // Wraps the debt transaction and the plan so they commit together or roll back together.
        await using var dbTransaction = await _context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            // The number is generated inside the open transaction, on the same context.
            var transactionNumber = await GenerateInstallmentTransactionNumberAsync(cancellationToken);

            var debtTransaction = new AccountTransaction
            {
                Id = Guid.NewGuid(),
                CustomerId = customer.Id,
                TransactionNumber = transactionNumber,
                TransactionType = TransactionType.Borc,
                TransactionDate = DateTimeOffset.UtcNow,
                DueDate = lastDueDate,
                Amount = input.TotalAmount,
                Description = input.Description.Trim(),
                ReferenceNumber = input.ReferenceNumber?.Trim(),
                Status = TransactionStatus.Active,
                CreatedAt = DateTimeOffset.UtcNow
            };
            _context.AccountTransactions.Add(debtTransaction);
            // This first save writes the debt row before the plan that points to it through
            // DebtTransactionId.
            await _context.SaveChangesAsync(cancellationToken);

            var plan = new InstallmentPlan
            {
                Id = Guid.NewGuid(),
                CustomerId = customer.Id,
                DebtTransactionId = debtTransaction.Id,
                TotalAmount = input.TotalAmount,
                InstallmentCount = input.InstallmentCount,
                StartDate = input.StartDate,
                IntervalMonths = input.IntervalMonths,
                Status = InstallmentPlanStatus.Active,
                Description = input.Description.Trim(),
                CreatedAt = DateTimeOffset.UtcNow
            };
            // Installment i is due at StartDate + i × IntervalMonths, so the first installment
            // falls on StartDate itself.
            for (var i = 0; i < input.InstallmentCount; i++)
            {
                plan.Installments.Add(new Installment
                {
                    Id = Guid.NewGuid(),
                    InstallmentPlanId = plan.Id,
                    SequenceNo = i + 1,
                    DueDate = input.StartDate.AddMonths(i * input.IntervalMonths),
                    Amount = installmentAmounts[i],
                    PaidAmount = 0m,
                    Status = InstallmentStatus.Pending,
                    CreatedAt = DateTimeOffset.UtcNow
                });
            }
            // Adding the plan also adds the installments placed in its collection.
            _context.InstallmentPlans.Add(plan);
            await _context.SaveChangesAsync(cancellationToken);
            await dbTransaction.CommitAsync(cancellationToken);
            return plan.Id;
        }
        catch
        {
            await dbTransaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    public async Task<Guid> PayAsync(PayInstallmentInput input, CancellationToken cancellationToken = default)
    {
        if (input.Amount < 0.01m || input.Amount > SyncFieldRules.MaxMoney) throw new ArgumentOutOfRangeException(nameof(input), "Ödeme tutarı 0,01 ile 100.000.000 arasında olmalıdır.");
        SyncFieldRules.EnsureMoney("amount", "Ödeme tutarı", input.Amount, 0.01m);
        // A missing TransactionDate defaults to the current UTC time here and again when the
        // transaction is built below.
        SyncFieldRules.EnsureInstant("transactionDate", "Ödeme tarihi", input.TransactionDate ?? DateTimeOffset.UtcNow);
        SyncFieldRules.EnsureText("description", "Açıklama", input.Description.Trim(), SyncFieldRules.TransactionDescriptionMax, true);
        SyncFieldRules.EnsureText("referenceNumber", "Belge/Referans No", input.ReferenceNumber?.Trim(), SyncFieldRules.ReferenceNumberMax);

        var plan = await _context.InstallmentPlans.Include(p => p.Installments).FirstOrDefaultAsync(p => p.Id == input.InstallmentPlanId, cancellationToken)
            ?? throw new InvalidOperationException("Taksit planı bulunamadı.");
        if (plan.Status != InstallmentPlanStatus.Active) throw new InvalidOperationException("Taksit planı aktif değil.");

        // These entities are tracked, so the changes AllocatePayment makes to them are saved by
        // the later SaveChangesAsync. Sorting by SequenceNo ensures the oldest installment is paid
        // first.
        var pendingInstallments = plan.Installments.Where(i => i.Status == InstallmentStatus.Pending || i.Status == InstallmentStatus.PartiallyPaid).OrderBy(i => i.SequenceNo).ToList();
        var remainingBalance = pendingInstallments.Sum(i => i.Amount - i.PaidAmount);
        // Rejects overpayment. For example, with an open balance of 40, a payment of 50 throws, so
        // AllocatePayment never has money left over.
        if (input.Amount > remainingBalance) throw new InvalidOperationException("Ödeme tutarı kalan bakiyeden büyük olamaz.");

        var paymentMethod = await _context.PaymentMethods.FirstOrDefaultAsync(p => p.Id == input.PaymentMethodId, cancellationToken)
            ?? throw new InvalidOperationException("Ödeme yöntemi bulunamadı.");
        if (!paymentMethod.IsActive) throw new InvalidOperationException("Ödeme yöntemi aktif değil.");

        // The payment row and the installment updates commit together or not at all.
        await using var dbTransaction = await _context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            var transactionNumber = await GenerateInstallmentTransactionNumberAsync(cancellationToken);

            var paymentTransaction = new AccountTransaction
            {
                Id = Guid.NewGuid(),
                CustomerId = plan.CustomerId,
                TransactionNumber = transactionNumber,
                TransactionType = TransactionType.Tahsilat,
                TransactionDate = input.TransactionDate ?? DateTimeOffset.UtcNow,
                Amount = input.Amount,
                PaymentMethodId = paymentMethod.Id,
                Description = input.Description.Trim(),
                ReferenceNumber = input.ReferenceNumber?.Trim(),
                Status = TransactionStatus.Active,
                CreatedAt = DateTimeOffset.UtcNow
            };
            _context.AccountTransactions.Add(paymentTransaction);
            await _context.SaveChangesAsync(cancellationToken);

            // Each installment this payment touches records the payment's id as
            // LastPaymentTransactionId.
            AllocatePayment(pendingInstallments, input.Amount, paymentTransaction.Id);

            // Checks every installment of the plan, not only the ones that were open, so a mix of
            // Paid and Cancelled installments also completes the plan.
            if (plan.Installments.All(i => i.Status == InstallmentStatus.Paid || i.Status == InstallmentStatus.Cancelled))
                plan.Status = InstallmentPlanStatus.Completed;

            // This second save writes the installment updates and any plan status change.
            await _context.SaveChangesAsync(cancellationToken);
            await dbTransaction.CommitAsync(cancellationToken);
            return paymentTransaction.Id;
        }
        catch
        {
            await dbTransaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    public async Task CancelPlanAsync(Guid planId, CancellationToken cancellationToken = default)
    {
        // Only an active plan with no payment on any installment can be cancelled.
        var plan = await _context.InstallmentPlans.Include(p => p.Installments).FirstOrDefaultAsync(p => p.Id == planId, cancellationToken)
            ?? throw new InvalidOperationException("Taksit planı bulunamadı.");
        if (plan.Status != InstallmentPlanStatus.Active) throw new InvalidOperationException("Taksit planı aktif değil.");
        if (plan.Installments.Any(i => i.PaidAmount > 0m)) throw new InvalidOperationException("Ödeme yapılmış bir taksit planı iptal edilemez.");

        plan.Status = InstallmentPlanStatus.Cancelled;
        // The plan and all of its installments are marked Cancelled in one save.
        foreach (var installment in plan.Installments) installment.Status = InstallmentStatus.Cancelled;
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Each call builds a new generator over the same context, so it runs inside whatever database
    /// transaction is open.
    /// </summary>
    private Task<string> GenerateInstallmentTransactionNumberAsync(CancellationToken cancellationToken)
        => new DocumentNumberGenerator(_context).NextTransactionNumberAsync(ct: cancellationToken);

    /// <summary>
    /// Ödeme tutarını, ödenmemiş taksitlere sırayla tuttukça kapanır şekilde dağıtır.
    /// </summary>
    public static void AllocatePayment(IEnumerable<Installment> pendingInstallments, decimal paymentAmount, Guid paymentTransactionId)
    {
        // Works through installments in the given order and changes them in place. For example,
        // with installments of 33.33, 33.33 and 33.34 and a payment of 50, the first receives
        // 33.33 and becomes Paid. The second receives 16.67 and becomes PartiallyPaid, and the
        // third is untouched.
        var remainingPayment = paymentAmount;
        foreach (var installment in pendingInstallments)
        {
            // Stops as soon as the payment is used up, so later installments keep their current
            // status.
            if (remainingPayment <= 0m) break;
            // Applies no more than what is still owed on this installment.
            var appliedAmount = Math.Min(installment.Amount - installment.PaidAmount, remainingPayment);
            installment.PaidAmount += appliedAmount;
            installment.LastPaymentTransactionId = paymentTransactionId;
            // Status is derived from the new running total, so a payment that tops up a partial
            // installment to its full amount marks it Paid.
            installment.Status = installment.PaidAmount >= installment.Amount ? InstallmentStatus.Paid : InstallmentStatus.PartiallyPaid;
            remainingPayment -= appliedAmount;
        }
    }

    /// <summary>
    /// Toplam tutarı eşit parçalara böler; kuruş farkı son taksite yansıtılır
    /// (örn 100 / 3 → 33.33, 33.33, 33.34).
    /// </summary>
    public static List<decimal> SplitAmount(decimal totalAmount, int installmentCount)
    {
        // Rounding toward zero means the base parts never add up to more than the total, so the
        // last part is never smaller than the base. For example, 100 / 3 = 33.333… becomes 33.33,
        // and the last part is 100 − 66.66 = 33.34.
        var baseAmount = Math.Round(totalAmount / installmentCount, 2, MidpointRounding.ToZero);
        var amounts = new List<decimal>();
        var allocated = 0m;
        for (var i = 0; i < installmentCount - 1; i++)
        {
            amounts.Add(baseAmount);
            allocated += baseAmount;
        }
        // With an installmentCount of 1 the loop does not run, and the single part is the whole
        // total.
        amounts.Add(totalAmount - allocated);
        return amounts;
    }

    private static InstallmentPlanSummary MapSummary(InstallmentPlan plan)
    {
        // The next due date comes from the lowest-sequence open installment, and it is null when
        // no installment is Pending or PartiallyPaid.
        var nextDue = plan.Installments.Where(i => i.Status == InstallmentStatus.Pending || i.Status == InstallmentStatus.PartiallyPaid)
            .OrderBy(i => i.SequenceNo).Select(i => (DateOnly?)i.DueDate).FirstOrDefault();
        // A null Customer is shown as placeholder text. The paid total sums PaidAmount over all
        // installments, while the paid count includes only fully Paid ones.
        return new InstallmentPlanSummary(
            plan.Id, plan.CustomerId, plan.Customer?.CustomerCode ?? "-", plan.Customer?.FullName ?? "(silinmiş müşteri)",
            plan.DebtTransactionId, plan.TotalAmount,
            plan.Installments.Sum(i => i.PaidAmount), plan.InstallmentCount,
            plan.Installments.Count(i => i.Status == InstallmentStatus.Paid),
            plan.StartDate, nextDue, plan.Status, plan.Description, plan.CreatedAt);
    }
}
