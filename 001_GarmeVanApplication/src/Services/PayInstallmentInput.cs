namespace GarmeVan.Application.Services;

/// <summary>
/// Input for paying an installment plan; TransactionDate, Description and ReferenceNumber may be
/// null.
/// </summary>
public sealed record PayInstallmentInput(
    Guid InstallmentPlanId,
    decimal Amount,
    DateTimeOffset? TransactionDate,
    Guid PaymentMethodId,
    string? Description,
    string? ReferenceNumber = null);
