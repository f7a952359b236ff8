namespace GarmeVan.Sync.Dtos.V2;

/// <summary>Sunucudaki ödeme yöntemi; satır değildir, kendi ucundan bütün olarak gelir.</summary>
public sealed class PaymentMethodV2Dto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsSystem { get; set; }
    public int SortOrder { get; set; }
}
