/*
 * Manages customer tags through the EF Core context: listing tags with usage counts, creating,
 * updating and soft-deleting tags, and setting which tags a customer carries. Two private helpers
 * trim, normalize and validate name and color input before any write. Deleting a tag or removing
 * it from a customer keeps the rows and only sets RowStatus to Deleted with a DeletedAt stamp.
 * Assigning a tag again revives such a link instead of inserting a duplicate. Read methods use
 * AsNoTracking and project into summary or badge records, while write methods load tracked
 * entities and finish with a single SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Services;
using GarmeVan.Application.Validation;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services;

/// <summary>
/// Müşteri etiketlerini yönetir: etiket oluşturma, düzenleme, silme ve müşteriye
/// uygulama işlemleri burada yapılır.
/// </summary>
public class CustomerTagService : ICustomerTagService
{
    /// <summary>
    /// Context shared by every method; write methods change tracked entities and persist them with
    /// one SaveChangesAsync call at the end.
    /// </summary>
    private readonly GarmeVanDbContext _context;

    public CustomerTagService(GarmeVanDbContext context)
    {
        _context = context;
    }

    public Task<List<CustomerTagSummary>> GetTagsAsync(CancellationToken cancellationToken = default)
    {
        // The link count is computed in the database from the Links navigation, so a tag with no
        // customers reports 0 and still appears in the list.
        return _context.CustomerTags.AsNoTracking()
            .OrderBy(t => t.Name)
            .Select(t => new CustomerTagSummary(t.Id, t.Name, t.Color, t.Links.Count))
            .ToListAsync(cancellationToken);
    }

    public async Task<Guid> CreateAsync(string name, string? color, CancellationToken cancellationToken = default)
    {
        // A null name becomes empty and is rejected below with ArgumentException, so callers get
        // the same error for null, empty and blank names.
        var trimmedName = (name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedName))
            throw new ArgumentException("Etiket adı zorunludur.", nameof(name));

        // Color is optional: "" or "  " becomes null, " #AA0000 " becomes "#AA0000", and only the
        // normalized value is validated and stored.
        color = NormalizeColor(color);
        EnsureTagFields(trimmedName, color);

        // Uniqueness is checked against the trimmed name; whether a case difference counts as a
        // clash depends on how the database compares strings.
        if (await _context.CustomerTags.AnyAsync(t => t.Name == trimmedName, cancellationToken))
            throw new InvalidOperationException($"'{trimmedName}' adında bir etiket zaten mevcut.");

        // The Id is generated client-side, so it is known and can be returned without re-reading
        // the row.
        var tag = new CustomerTag
        {
            Id = Guid.NewGuid(),
            Name = trimmedName,
            Color = color,
            CreatedAt = DateTimeOffset.UtcNow
        };

        _context.CustomerTags.Add(tag);
        await _context.SaveChangesAsync(cancellationToken);

        return tag.Id;
    }

    public async Task UpdateAsync(Guid id, string name, string? color, CancellationToken cancellationToken = default)
    {
        // The tag is loaded tracked, so the property changes below are written by
        // SaveChangesAsync.
        var tag = await _context.CustomerTags.FirstOrDefaultAsync(t => t.Id == id, cancellationToken)
                  ?? throw new InvalidOperationException("Etiket bulunamadı.");

        var trimmedName = (name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedName))
            throw new ArgumentException("Etiket adı zorunludur.", nameof(name));

        color = NormalizeColor(color);
        EnsureTagFields(trimmedName, color);

        // Büyük/küçük harf duyarsız karşılaştırma: salt büyük/küçük harf farkı
        // aynı ad sayılır ve ad değiştirilmez.
        if (!GeneralCiCollation.AreEqual(tag.Name, trimmedName))
        {
            // The current tag is excluded, so its own row never counts as a clash.
            if (await _context.CustomerTags.AnyAsync(t => t.Id != id && t.Name == trimmedName, cancellationToken))
                throw new InvalidOperationException($"'{trimmedName}' adında bir etiket zaten mevcut.");

            tag.Name = trimmedName;
        }

        tag.Color = color;
        tag.Modified = DateTimeOffset.UtcNow;

        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Etiket adı ve rengi senkron alan kurallarıyla denetlenir. Ad ile renk ayrı ayrı
    /// denetlenir ki hata hangisinin geçersiz olduğunu söyleyebilsin.
    /// </summary>
    private static void EnsureTagFields(string name, string? color)
    {
        SyncFieldRules.EnsureText("name", "Etiket adı", name, SyncFieldRules.TagNameMax, required: true);

        // Color reports a violation object instead of throwing, so null means valid; a null color
        // from NormalizeColor reaches this check too.
        var violation = SyncFieldRules.Color(color);
        if (violation is not null)
            throw new RecordValidationException(violation);
    }

    private static string? NormalizeColor(string? color)
        => string.IsNullOrWhiteSpace(color) ? null : color.Trim();

    /// <summary>
    /// Etiket silinince müşterilerdeki bağlantıları da aynı zaman damgasıyla
    /// silinmiş olarak işaretlenir.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var tag = await _context.CustomerTags.FirstOrDefaultAsync(t => t.Id == id, cancellationToken)
                  ?? throw new InvalidOperationException("Etiket bulunamadı.");

        // Links are loaded tracked, so each link's soft-delete flags are saved in the same
        // SaveChangesAsync as the tag.
        var links = await _context.CustomerTagLinks
            .Where(l => l.CustomerTagId == id)
            .ToListAsync(cancellationToken);

        var now = DateTimeOffset.UtcNow;
        foreach (var link in links)
        {
            link.RowStatus = RowStatus.Deleted;
            link.DeletedAt = now;
        }

        tag.RowStatus = RowStatus.Deleted;
        tag.DeletedAt = now;
        tag.Modified = now;

        // One save writes the tag and all of its links together.
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Müşteriye seçilen etiketleri uygular: seçili olanlar kalır, daha önce silinmiş
    /// olanlar geri gelir ve listede olmayanlar silinir. Değişiklikler tek bir işlem
    /// içinde kaydedilir; hata olursa işlem geri alınır.
    /// </summary>
    public async Task AssignAsync(Guid customerId, IReadOnlyCollection<Guid> tagIds, CancellationToken cancellationToken = default)
    {
        var customer = await _context.Customers.FirstOrDefaultAsync(c => c.Id == customerId, cancellationToken);
        if (customer is null)
            throw new InvalidOperationException("Müşteri bulunamadı.");

        // Duplicates are removed first so the count comparison below is exact: [A, A, B] becomes
        // [A, B] and needs 2 matching tags.
        var requestedTagIds = tagIds.Distinct().ToList();
        if (requestedTagIds.Count > 0)
        {
            var foundCount = await _context.CustomerTags
                .CountAsync(t => requestedTagIds.Contains(t.Id), cancellationToken);

            // If any id is unknown, the method fails before opening a transaction or touching
            // links.
            if (foundCount != requestedTagIds.Count)
                throw new InvalidOperationException("Seçilen etiketlerden biri veya birkaçı bulunamadı.");
        }

        // The transaction covers the link reads and the save. On any exception, the catch rolls
        // back before rethrowing, so the caller sees the original error.
        await using var dbTransaction = await _context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            // IgnoreQueryFilters loads every link of the customer regardless of global filters, so
            // links already marked Deleted are present and can be revived.
            var existingLinks = await _context.CustomerTagLinks
                .IgnoreQueryFilters()
                .Where(l => l.CustomerId == customerId)
                .ToListAsync(cancellationToken);

            var now = DateTimeOffset.UtcNow;

            // Listede olmayan, şu an etkin bağlantılar silinir; listede olup
            // silinmiş olanlar geri getirilir.
            foreach (var link in existingLinks)
            {
                // Example: with existing links A active, B deleted and C active, a request for [A,
                // B, D] deletes C, revives B, leaves A untouched and adds D below.
                var shouldExist = requestedTagIds.Contains(link.CustomerTagId);

                if (!shouldExist && link.RowStatus == RowStatus.Active)
                {
                    link.RowStatus = RowStatus.Deleted;
                    link.DeletedAt = now;
                }
                else if (shouldExist && link.RowStatus == RowStatus.Deleted)
                {
                    link.RowStatus = RowStatus.Active;
                    link.DeletedAt = null;
                }
            }

            // The set holds the tag ids of all loaded links, deleted or not, so a revived link
            // never gets a second row.
            var existingTagIds = existingLinks.Select(l => l.CustomerTagId).ToHashSet();

            foreach (var tagId in requestedTagIds.Where(t => !existingTagIds.Contains(t)))
            {
                _context.CustomerTagLinks.Add(new CustomerTagLink
                {
                    CustomerId = customerId,
                    CustomerTagId = tagId,
                    CreatedAt = DateTimeOffset.UtcNow
                });
            }

            await _context.SaveChangesAsync(cancellationToken);
            await dbTransaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await dbTransaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    public async Task<List<CustomerTagBadge>> GetTagsOfCustomerAsync(Guid customerId, CancellationToken cancellationToken = default)
    {
        // Sorting by tag name happens in the database; an empty list means no links matched this
        // customer.
        return await _context.CustomerTagLinks.AsNoTracking()
            .Where(l => l.CustomerId == customerId)
            .Include(l => l.CustomerTag)
            .OrderBy(l => l.CustomerTag.Name)
            .Select(l => new CustomerTagBadge(l.CustomerTag.Id, l.CustomerTag.Name, l.CustomerTag.Color))
            .ToListAsync(cancellationToken);
    }

    public async Task<Dictionary<Guid, List<CustomerTagBadge>>> GetTagsByCustomerAsync(
        IReadOnlyCollection<Guid> customerIds,
        CancellationToken cancellationToken = default)
    {
        // An empty id list returns at once without querying.
        if (customerIds.Count == 0)
            return new Dictionary<Guid, List<CustomerTagBadge>>();

        var links = await _context.CustomerTagLinks.AsNoTracking()
            .Where(l => customerIds.Contains(l.CustomerId))
            .Include(l => l.CustomerTag)
            .ToListAsync(cancellationToken);

        // Grouping and ordering happen in memory after loading. Customers without links get no
        // key, so callers must not assume every requested id is present.
        return links
            .GroupBy(l => l.CustomerId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(l => l.CustomerTag.Name)
                      .Select(l => new CustomerTagBadge(l.CustomerTag.Id, l.CustomerTag.Name, l.CustomerTag.Color))
                      .ToList());
    }
}
