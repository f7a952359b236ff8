/*
 * Declares installment-plan operations: listing with optional customer and status filters, plan
 * detail, creation, payment and cancellation.
 */
using GarmeVan.Domain.Enums;

namespace GarmeVan.Application.Services;

/// <summary>
/// Taksitli tahsilat: planlar, vade satırları ve taksit ödemeleri.
/// </summary>
public interface IInstallmentService
{
    Task<List<InstallmentPlanSummary>> GetPlansAsync(Guid? customerId = null, InstallmentPlanStatus? status = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a nullable tuple of the plan summary and its installment rows, so callers must
    /// handle null.
    /// </summary>
    Task<(InstallmentPlanSummary Plan, List<InstallmentRow> Installments)?> GetPlanDetailAsync(Guid planId, CancellationToken cancellationToken = default);
    Task<Guid> CreatePlanAsync(CreateInstallmentPlanInput input, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a Guid, like CreatePlanAsync.
    /// </summary>
    Task<Guid> PayAsync(PayInstallmentInput input, CancellationToken cancellationToken = default);
    /// <summary>Planı iptal eder.</summary>
    Task CancelPlanAsync(Guid planId, CancellationToken cancellationToken = default);
}
