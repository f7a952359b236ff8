/*
 * Stored as a short; the values start at 1, so 0 matches no named member.
 */
namespace GarmeVan.Domain.Enums;

/// <summary>Installment plan state.</summary>
public enum InstallmentPlanStatus : short
{
    Active = 1,
    Completed = 2,
    Cancelled = 3,
}
