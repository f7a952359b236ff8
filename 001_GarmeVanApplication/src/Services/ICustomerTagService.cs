using GarmeVan.Domain.Enums;

namespace GarmeVan.Application.Services;

/// <summary>
/// Tags are either system tags or manual tags.
/// </summary>
public interface ICustomerTagService
{
    /// <summary>
    /// Each summary carries CustomerCount, so the list screen needs no separate count query.
    /// </summary>
    Task<List<CustomerTagSummary>> GetTagsAsync(CancellationToken cancellationToken = default);

    /// <summary>Yeni manuel etiket oluşturur.</summary>
    Task<Guid> CreateAsync(string name, string color, CancellationToken cancellationToken = default);

    /// <summary>Etiketi günceller.</summary>
    Task UpdateAsync(Guid id, string name, string color, CancellationToken cancellationToken = default);

    /// <summary>Etiketi siler.</summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Bir müşteriye seçili etiketleri topluca atar.</summary>
    Task AssignAsync(Guid customerId, IReadOnlyCollection<Guid> tagIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Tags of one customer in badge form, ready for display.
    /// </summary>
    Task<List<CustomerTagBadge>> GetTagsOfCustomerAsync(Guid customerId, CancellationToken cancellationToken = default);

    /// <summary>Toplu: müşteri listesi ekranı için müşteri başına etiketler.</summary>
    Task<Dictionary<Guid, List<CustomerTagBadge>>> GetTagsByCustomerAsync(IReadOnlyCollection<Guid> customerIds, CancellationToken cancellationToken = default);
}
