/*
 * A customer account with code, name, phones, address, notes, an optional credit limit and an
 * opening balance whose direction is set by OpeningBalanceType. It holds its ledger entries in
 * Transactions and carries the sync version, push flag and creating installation.
 */
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Domain.Entities;

public class Customer : BaseEntity, IServerVersioned, ISyncTracked, IDeviceScoped
{
    public long? ServerVersion { get; set; }
    public bool SyncDirty { get; set; }
    public string CustomerCode { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? SecondaryPhone { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public decimal? CreditLimit { get; set; }
    public decimal OpeningBalance { get; set; }
    public OpeningBalanceType OpeningBalanceType { get; set; }
    public bool IsActive { get; set; }
    public ICollection<AccountTransaction> Transactions { get; set; } = new List<AccountTransaction>();
    public Guid? AppInstallationId { get; set; }
}
