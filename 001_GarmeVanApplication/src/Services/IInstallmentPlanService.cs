/*
 * Carries installment plan data to and from the application layer: a plan summary, one row per
 * installment, and the input for creating a plan. The records hold stored values, while remaining
 * amounts, overdue flags and Turkish status labels are computed on each read.
 */
using GarmeVan.Domain.Enums;

namespace GarmeVan.Application.Services;

/// <summary>Taksit planı özeti.</summary>
public sealed record InstallmentPlanSummary(
    Guid Id,
    Guid CustomerId,
    string CustomerCode,
    string CustomerFullName,
    Guid DebtTransactionId,
    decimal TotalAmount,
    decimal PaidAmount,
    int InstallmentCount,
    int PaidInstallmentCount,
    DateOnly StartDate,
    DateOnly? NextDueDate,
    InstallmentPlanStatus Status,
    string Description,
    DateTimeOffset CreatedAt)
{
    /// <summary>
    /// Derived on every access, not stored; for example, a total of 1000 with 400 paid gives 600.
    /// </summary>
    public decimal RemainingAmount => TotalAmount - PaidAmount;
    public string StatusText => Status switch
    {
        InstallmentPlanStatus.Active => "Aktif",
        InstallmentPlanStatus.Completed => "Tamamlandı",
        InstallmentPlanStatus.Cancelled => "İptal Edildi",
        _ => Status.ToString()
    };
}

/// <summary>Taksit detay satırı.</summary>
public sealed record InstallmentRow(
    Guid Id,
    int SequenceNo,
    DateOnly DueDate,
    decimal Amount,
    decimal PaidAmount,
    InstallmentStatus Status)
{
    public decimal RemainingAmount => Amount - PaidAmount;
    /// <summary>
    /// The or-pattern binds before &amp;&amp;, so a Pending row due yesterday is overdue, a Paid
    /// one is not, and one due today is not yet.
    /// </summary>
    public bool IsOverdue => Status is InstallmentStatus.Pending or InstallmentStatus.PartiallyPaid && DueDate < DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Statuses without a Turkish label fall back to the enum name.
    /// </summary>
    public string StatusText => Status switch
    {
        InstallmentStatus.Pending => "Bekliyor",
        InstallmentStatus.PartiallyPaid => "Kısmi Ödendi",
        InstallmentStatus.Paid => "Ödendi",
        InstallmentStatus.Cancelled => "İptal Edildi",
        _ => Status.ToString()
    };
}

public sealed record CreateInstallmentPlanInput(
    Guid CustomerId,
    decimal TotalAmount,
    int InstallmentCount,
    DateOnly StartDate,
    int IntervalMonths,
    string Description,
    string ReferenceNumber);
