namespace GarmeVan.Domain.Enums;

/// <summary>State of one installment.</summary>
public enum InstallmentStatus : short
{
    Pending = 1,
    PartiallyPaid = 2,
    Paid = 3,
    Cancelled = 4,
}
