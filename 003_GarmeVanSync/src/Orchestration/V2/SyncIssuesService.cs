/*
 * Builds the list of open sync problems and the Turkish labels shared by the sync screens.
 * GetOpenIssuesAsync reads unresolved quarantine items, looks up their titles, and merges three
 * more sources: parent-wait pairs from ParentWait.FindAsync, children held behind a quarantined
 * push parent from HeldCascadeIssuesAsync, and waiting children not yet listed. These extra rows
 * carry ParentPendingCode, and the later steps skip entity keys already present. GetFixTargetAsync
 * and ReapplyBlockedReason decide whether a record can be opened for editing or pushed again. All
 * database work uses the one context given to the constructor.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Common;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Sync.Orchestration.V2;

public sealed partial class SyncIssuesService
{
    /// <summary>
    /// Code carried by synthetic rows for records held until a parent syncs; those rows have an
    /// empty Id unless they replace a quarantine row.
    /// </summary>
    public const string ParentPendingCode = "ParentPending";

    /// <summary>
    /// tr-TR culture used for every shown number and date, giving comma decimals and dot thousands
    /// separators.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Context shared by every query and save in both parts of the class; ReapplyLocalAsync clears
    /// its tracker after saving.
    /// </summary>
    private GarmeVanDbContext db;

    public SyncIssuesService(GarmeVanDbContext db)
    {
        this.db = db;
    }

    /// <summary>
    /// Reason returned by ReapplyBlockedReason, which ReapplyLocalAsync throws as the
    /// ArgumentException message.
    /// </summary>
    public const string ServerDeletedReason = "Kayıt sunucuda silinmiş; yeniden uygulanamaz.";

    public const string ServerCancelledReason = "Kayıt sunucuda iptal edilmiş; yeniden uygulanamaz.";

    /// <summary>
    /// Maps wire entity names to Turkish labels; unknown names are returned unchanged, so a new
    /// entity still shows something.
    /// </summary>
    public static string EntityLabel(string entity) => entity switch
    {
        "customers" => "Müşteri",
        "customerTags" => "Etiket",
        "products" => "Ürün",
        "transactions" => "Cari hareket",
        "customerTagLinks" => "Etiket bağı",
        "stockMovements" => "Stok hareketi",
        "installmentPlans" => "Taksit planı",
        "installments" => "Taksit",
        "expenses" => "Masraf",
        "notificationLogs" => "Bildirim",
        "paymentMethods" => "Ödeme yöntemi",
        "tenant" => "İşletme",
        _ => entity,
    };

    // Teknik sütun adları kullanıcıya aynen gösterilmez.
    public static string FieldLabel(string entity, string field) => field switch
    {
        "name" => entity == "customerTags" ? "Etiket adı" : "Ad",
        "customerCode" => "Müşteri kodu",
        "fullName" => "Ad soyad",
        "phone" => "Telefon",
        "secondaryPhone" => "İkinci telefon",
        "address" => "Adres",
        "notes" => "Notlar",
        "creditLimit" => "Kredi limiti",
        "openingBalance" => "Açılış bakiyesi",
        "openingBalanceType" => "Açılış bakiyesi türü",
        "isActive" => "Aktif",
        "isDeleted" => "Silinmiş",
        "color" => "Renk",
        "sku" => "Stok kodu (SKU)",
        "barcode" => "Barkod",
        "unit" => "Birim",
        "salePrice" => "Satış fiyatı",
        "costPrice" => "Maliyet fiyatı",
        "lowStockThreshold" => "Düşük stok eşiği",
        "description" => "Açıklama",
        "customerId" => "Müşteri",
        "transactionNumber" => "İşlem numarası",
        "transactionType" => "İşlem türü",
        "transactionDate" => "İşlem tarihi",
        "dueDate" => "Vade tarihi",
        "amount" => "Tutar",
        "paymentMethodId" => "Ödeme yöntemi",
        "referenceNumber" => "Belge/Referans No",
        "status" => "Durum",
        "cancelledAt" => "İptal zamanı",
        "cancellationReason" => "İptal gerekçesi",
        "relatedTransactionId" => "İlişkili işlem",
        "customerTagId" => "Etiket",
        "productId" => "Ürün",
        "movementType" => "Hareket türü",
        "quantity" => "Miktar",
        "movementDate" => "Hareket tarihi",
        "debtTransactionId" => "Borç işlemi",
        "totalAmount" => "Toplam tutar",
        "installmentCount" => "Taksit sayısı",
        "startDate" => "Başlangıç tarihi",
        "intervalMonths" => "Taksit aralığı (ay)",
        "installmentPlanId" => "Taksit planı",
        "sequenceNo" => "Taksit sırası",
        "paidAmount" => "Ödenen tutar",
        "lastPaymentTransactionId" => "Son ödeme işlemi",
        "category" => "Kategori",
        "expenseDate" => "Masraf tarihi",
        "id" => "Kimlik",
        _ => field,
    };

    /// <summary>
    /// Turns an error code into a Turkish explanation, naming the field for Validation and
    /// DuplicateNumber when one is known; unknown codes pass through as is. entity only matters to
    /// FieldLabel, which uses it for the tag name case.
    /// </summary>
    public static string CodeLabel(string code, string? field, string entity = "") => code switch
    {
        "Validation" => field is null
            ? "Kayıt sunucu kurallarına uymuyor; kaydı düzeltince kendiliğinden gönderilir"
            : FieldLabel(entity, field) + " sunucu kurallarına uymuyor; kaydı düzeltince kendiliğinden gönderilir",
        "ForeignKeyMissing" => "Bağlı kayıt sunucuda yok; her turda yeniden denenir",
        "DuplicateNumber" => field is null ? "Numara/kod başka kayıtta kullanılıyor" : FieldLabel(entity, field) + " başka kayıtta kullanılıyor",
        "Forbidden" => "Bu kayıt başka bir işletmeye ait",
        "Unknown" => "Kayıt yazılamadı; yeniden denenecek",
        "ParentMissing" => "Üst kayıt sunucuda bulunamadı",
        "LocalUniqueConflict" => "Kod/ad bu cihazda başka kayıtta kullanılıyor",
        "PaymentMethodMissing" => "Ödeme yöntemi bu cihazda yok",
        _ => code,
    };

    /// <summary>
    /// Labels for conflict kinds; a kind without a case shows its enum name.
    /// </summary>
    public static string KindLabel(SyncConflictKind kind) => kind switch
    {
        SyncConflictKind.RemoteWins => "Sunucu sürümü uygulandı",
        SyncConflictKind.NumberRegenerated => "Numara yeniden üretildi",
        SyncConflictKind.PaymentMethodRemapped => "Ödeme yöntemi eşlendi",
        SyncConflictKind.TagMerged => "Etiket birleştirildi",
        SyncConflictKind.TenantMismatchPurged => "Veriler silinip yeni işletmeye bağlandı",
        SyncConflictKind.TenantMismatchUploaded => "Bu cihazdaki veri yeni işletmeye yüklendi",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Flags items that reached 20 attempts and are either pull failures or push failures with code
    /// Unknown; a push Validation item at 25 attempts is not flagged, while a pull item at 20 is.
    /// </summary>
    public static bool NeedsAttention(SyncQuarantineItem q)
        => q.Attempts >= 20
           && (q.Direction == SyncDirection.Pull || q.Code == "Unknown");

    /// <summary>
    /// Returns unresolved quarantine items, at most 1000 and most recently attempted first,
    /// followed by held cascade rows and then waiting children not yet listed.
    /// </summary>
    public async Task<List<SyncIssueRow>> GetOpenIssuesAsync(CancellationToken ct = default)
    {
        var rows = await db.SyncQuarantine.AsNoTracking()
            .Where(q => q.ResolvedAt == null)
            .OrderByDescending(q => q.LastAttemptAt)
            .Take(1000)
            .ToListAsync(ct);
        var titles = await LocalTitlesAsync(rows.Select(q => (q.EntityName, q.EntityId)).ToList(), ct);

        // Wait pairs from all handlers; each names a child, its parent and the parent's quarantine
        // item.
        var waitRows = await ParentWait.FindAsync(db, SyncHandlers.Create(), null, ct);
        // Only the first wait entry per child is kept, so a child waiting on several parents shows
        // one of them.
        var waiting = waitRows
            .GroupBy(w => (w.ChildEntity, w.ChildId))
            .ToDictionary(g => g.Key, g => g.First());

        var list = rows.Select(q =>
        {
            var attention = NeedsAttention(q);
            // The code label always leads; the stored message is appended after a colon only when
            // present.
            var message = string.IsNullOrWhiteSpace(q.Message)
                ? CodeLabel(q.Code, q.Field, q.EntityName)
                : CodeLabel(q.Code, q.Field, q.EntityName) + ": " + q.Message;
            if (attention)
            {
                message = $"Elle müdahale gerekiyor ({q.Attempts} denemede eşitlenemedi). {message}. Engeli giderip Yeniden Dene'ye basın.";
            }
            // Title order: the local row, then the quarantined payload, then empty.
            var title = titles.GetValueOrDefault((q.EntityName, q.EntityId))
                ?? TitleFromJson(q.EntityName, Parse(q.PayloadJson))
                ?? string.Empty;
            // A pushed child that failed on a missing foreign key and is in the wait list is shown
            // as waiting on its parent, keeping the quarantine Id so actions like RetryAsync still
            // address this item.
            if (q.Direction == SyncDirection.Push && q.Code == "ForeignKeyMissing"
                && waiting.TryGetValue((q.EntityName, q.EntityId), out var w))
                return ParentPendingRow(q.EntityName, q.EntityId, w.ParentEntity, w.ParentId, w.ParentItem, title) with { Id = q.Id };
            var fixable = IsFixable(q.EntityName, q.Code, q.Direction);
            // Push items are always retryable; a pull item only when it needs attention and has a
            // payload, the payload part matching RetryAsync's refusal of pull items without one.
            return new SyncIssueRow(
                q.Id,
                q.EntityName,
                EntityLabel(q.EntityName),
                q.EntityId,
                q.Direction == SyncDirection.Push ? "Gönderim" : "Alım",
                q.Code,
                q.Field,
                message,
                q.Attempts,
                q.FirstSeenAt,
                q.LastAttemptAt,
                q.Direction == SyncDirection.Push || (attention && q.PayloadJson is not null),
                title,
                attention,
                fixable ? q.EntityName : null,
                fixable ? q.EntityId : null);
        }).ToList();

        // Held children come next; that method already skips keys present in rows.
        list.AddRange(await HeldCascadeIssuesAsync(rows, ct));

        // Wait entries whose child is already listed, as a quarantine or held row, are not added
        // again; the rest get titles in one more batched lookup and rows with an empty Id.
        var shown = list.Select(r => (r.Entity, r.EntityId)).ToHashSet();
        var pending = waiting.Values.Where(w => !shown.Contains((w.ChildEntity, w.ChildId))).ToList();
        if (pending.Count > 0)
        {
            var pendingTitles = await LocalTitlesAsync(pending.Select(w => (w.ChildEntity, w.ChildId)).ToList(), ct);
            list.AddRange(pending.Select(w => ParentPendingRow(
                w.ChildEntity, w.ChildId, w.ParentEntity, w.ParentId, w.ParentItem,
                pendingTitles.GetValueOrDefault((w.ChildEntity, w.ChildId)) ?? string.Empty)));
        }

        return list;
    }

    // Hata kodu Validation/DuplicateNumber ve hedef tablo müşteri/ürün/cari hareket olan gönderimler düzeltilebilir.
    public static bool IsFixable(string entity, string code, SyncDirection direction)
        => direction == SyncDirection.Push
           && (code == "Validation" || code == "DuplicateNumber")
           && (entity == "customers" || entity == "products" || entity == "transactions");

    /// <summary>
    /// Builds the waiting row for a child: the message explains the parent's failure through its
    /// code label, attempts and times come from the parent item, and the fix link points at the
    /// parent when it is fixable.
    /// </summary>
    private static SyncIssueRow ParentPendingRow(
        string entity, Guid id, string parentEntity, Guid parentId, SyncQuarantineItem parent, string title)
    {
        var parentLabel = CodeLabel(parent.Code, parent.Field, parentEntity);
        var fixable = IsFixable(parentEntity, parent.Code, parent.Direction);
        return new SyncIssueRow(
            Guid.Empty,
            entity,
            EntityLabel(entity),
            id,
            "Gönderim",
            ParentPendingCode,
            null,
            $"Üst kaydı bekliyor: {EntityLabel(parentEntity)} kaydı eşitlenemedi ({parentLabel}). {EntityLabel(parentEntity)} düzeltilip eşitlenince bu kayıt kendiliğinden gider; o zamana kadar gönderilmez.",
            parent.Attempts,
            parent.FirstSeenAt,
            parent.LastAttemptAt,
            false,
            title,
            false,
            fixable ? parentEntity : null,
            fixable ? parentId : null);
    }

    /// <summary>
    /// Decides whether a local copy may be pushed over the server version, returning the Turkish
    /// reason or null. Missing JSON on either side is never blocked. Only a server delete or cancel
    /// that the local copy lacks blocks: server deleted with local not deleted blocks, while both
    /// deleted or only local deleted passes.
    /// </summary>
    public static string? ReapplyBlockedReason(string entity, JsonObject? local, JsonObject? server)
    {
        if (local is null || server is null) return null;
        var localDeleted = Flag(local, "isDeleted");
        var serverDeleted = Flag(server, "isDeleted");
        if (serverDeleted && !localDeleted) return ServerDeletedReason;
        if (localDeleted || serverDeleted) return null;
        // Cancelled status values exist for three entities; any other entity passes once the
        // deletion checks are done.
        int? cancelled = entity switch
        {
            "transactions" => (int)TransactionStatus.Cancelled,
            "installmentPlans" => (int)InstallmentPlanStatus.Cancelled,
            "installments" => (int)InstallmentStatus.Cancelled,
            _ => null,
        };
        // A missing or non-integer local status reads as null, which differs from the cancelled
        // value, so it counts as not cancelled and the reapply is blocked when the server status
        // is cancelled.
        return cancelled is { } value && Number(server, "status") == value && Number(local, "status") != value
            ? ServerCancelledReason
            : null;
    }

    /// <summary>
    /// True only when the key holds a JSON true; missing, null or non-bool values read as false.
    /// </summary>
    private static bool Flag(JsonObject obj, string field)
        => obj.TryGetPropertyValue(field, out var node)
           && node is JsonValue v
           && v.TryGetValue<bool>(out var value)
           && value;

    private static int? Number(JsonObject obj, string field)
        => obj.TryGetPropertyValue(field, out var node) && node is JsonValue v && v.TryGetValue<int>(out var value)
            ? value
            : null;

    /// <summary>
    /// Resolves where the edit screen for a fixable row opens. A customer target uses its own id as
    /// CustomerId, a product has none, and a transaction carries its owner's id. Unlike the title
    /// lookups, these queries keep the context's query filters, so a row those filters hide gives
    /// null just like a missing row.
    /// </summary>
    public async Task<SyncFixTarget?> GetFixTargetAsync(SyncIssueRow row, CancellationToken ct = default)
    {
        if (!row.CanFix) return null;
        // CanFix has already ensured FixId is set.
        var id = row.FixId!.Value;
        switch (row.FixEntity)
        {
            case "customers":
            {
                var exists = await db.Customers.AsNoTracking().AnyAsync(c => c.Id == id, ct);
                return exists ? new SyncFixTarget("customers", id, id) : null;
            }
            case "products":
            {
                var exists = await db.Products.AsNoTracking().AnyAsync(p => p.Id == id, ct);
                return exists ? new SyncFixTarget("products", id) : null;
            }
            case "transactions":
            {
                var customerId = await db.AccountTransactions.AsNoTracking()
                    .Where(t => t.Id == id)
                    .Select(t => (Guid?)t.CustomerId)
                    .FirstOrDefaultAsync(ct);
                return customerId is null ? null : new SyncFixTarget("transactions", id, customerId);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Finds dirty local records that are not in quarantine themselves but sit under a quarantined
    /// push parent: deleted links of deleted tags, opening or system-cancelled transactions of
    /// customers, and cancelled installments of plans. Pull items never act as parents.
    /// </summary>
    private async Task<List<SyncIssueRow>> HeldCascadeIssuesAsync(
        IReadOnlyList<SyncQuarantineItem> open, CancellationToken ct)
    {
        var rows = new List<SyncIssueRow>();
        // Parents are keyed by entity and id; duplicates keep the first item, whose attempts and
        // times the held row copies.
        var pushParents = open
            .Where(q => q.Direction == SyncDirection.Push)
            .GroupBy(q => (q.EntityName, q.EntityId))
            .ToDictionary(g => g.Key, g => g.First());
        // Every open key, push or pull, is excluded from held rows so nothing already listed
        // appears twice.
        var listed = open.Select(q => (q.EntityName, q.EntityId)).ToHashSet();

        if (pushParents.Count == 0) return rows;

        var tagIds = Ids("customerTags");
        if (tagIds.Length > 0)
        {
            // Deleted together with SyncDirty limits both the tags and their links. Query
            // filters are ignored so hidden rows are still found.
            var pendingTags = await db.CustomerTags.IgnoreQueryFilters().AsNoTracking()
                .Where(t => tagIds.Contains(t.Id) && t.SyncDirty && t.RowStatus == RowStatus.Deleted)
                .Select(t => new { t.Id, t.Name })
                .ToListAsync(ct);
            var pending = pendingTags.Select(t => t.Id).ToList();
            var links = await db.CustomerTagLinks.IgnoreQueryFilters().AsNoTracking()
                .Where(l => pending.Contains(l.CustomerTagId) && l.SyncDirty && l.RowStatus == RowStatus.Deleted)
                .Select(l => new { l.CustomerId, l.CustomerTagId, Customer = l.Customer == null ? null : l.Customer.FullName })
                .ToListAsync(ct);
            foreach (var l in links)
            {
                // The link's row id is derived from its customer and tag ids with LinkId.For, and
                // that derived id is what the listed check and the held row use.
                var id = LinkId.For(l.CustomerId, l.CustomerTagId);
                if (listed.Contains(("customerTagLinks", id))) continue;
                // Each link's tag id came from pendingTags, so First always finds a match.
                var tag = pendingTags.First(t => t.Id == l.CustomerTagId).Name;
                // The parent lookup cannot miss because the tag ids came from pushParents'
                // customerTags keys; the title joins customer name and tag name, dropping blanks.
                rows.Add(HeldRow("customerTagLinks", id, pushParents[("customerTags", l.CustomerTagId)],
                    string.Join(" · ", new[] { l.Customer, tag }.Where(s => !string.IsNullOrWhiteSpace(s)))));
            }
        }

        var customerIds = Ids("customers");
        if (customerIds.Length > 0)
        {
            // Any dirty customer among the quarantined parents counts here, with no deleted-status
            // filter as the tags have.
            var pending = await db.Customers.IgnoreQueryFilters().AsNoTracking()
                .Where(c => customerIds.Contains(c.Id) && c.SyncDirty)
                .Select(c => c.Id)
                .ToListAsync(ct);
            // Held transactions are dirty opening debt or credit entries, or entries cancelled
            // with exactly this reason text and no cancelling user.
            var txs = await db.AccountTransactions.IgnoreQueryFilters().AsNoTracking()
                .Where(t => pending.Contains(t.CustomerId) && t.SyncDirty
                    && (t.TransactionType == TransactionType.OpeningDebt
                        || t.TransactionType == TransactionType.OpeningCredit
                        || (t.Status == TransactionStatus.Cancelled
                            && t.CancellationReason == "Müşteri silindi/pasifleştirildi."
                            && t.CancelledByUserId == null)))
                .Select(t => new { t.Id, t.CustomerId })
                .ToListAsync(ct);
            var titles = await LocalTitlesAsync(txs.Select(t => ("transactions", t.Id)).ToList(), ct);
            foreach (var t in txs.Where(t => !listed.Contains(("transactions", t.Id))))
                rows.Add(HeldRow("transactions", t.Id, pushParents[("customers", t.CustomerId)],
                    titles.GetValueOrDefault(("transactions", t.Id)) ?? string.Empty));
        }

        // Only dirty cancelled installments are held behind a quarantined plan; the pushParents
        // lookup below cannot miss because the plan ids came from its keys.
        var planIds = Ids("installmentPlans");
        if (planIds.Length > 0)
        {
            var pending = await db.InstallmentPlans.IgnoreQueryFilters().AsNoTracking()
                .Where(p => planIds.Contains(p.Id) && p.SyncDirty)
                .Select(p => p.Id)
                .ToListAsync(ct);
            var installments = await db.Installments.IgnoreQueryFilters().AsNoTracking()
                .Where(i => pending.Contains(i.InstallmentPlanId) && i.SyncDirty && i.Status == InstallmentStatus.Cancelled)
                .Select(i => new { i.Id, i.InstallmentPlanId })
                .ToListAsync(ct);
            var titles = await LocalTitlesAsync(installments.Select(i => ("installments", i.Id)).ToList(), ct);
            foreach (var i in installments.Where(i => !listed.Contains(("installments", i.Id))))
                rows.Add(HeldRow("installments", i.Id, pushParents[("installmentPlans", i.InstallmentPlanId)],
                    titles.GetValueOrDefault(("installments", i.Id)) ?? string.Empty));
        }

        return rows;

        // Local helper returning the ids of quarantined push parents of one entity kind; it
        // captures pushParents.
        Guid[] Ids(string entity) =>
            pushParents.Keys.Where(k => k.Item1 == entity).Select(k => k.Item2).ToArray();
    }

    /// <summary>
    /// Builds display titles keyed by entity and id from current local rows. Ids are grouped by
    /// entity, de-duplicated and queried 500 at a time so each Contains list stays bounded. Query
    /// filters are ignored so deleted or hidden rows still get a title; unknown entities and ids
    /// without a row get no entry, leaving callers to fall back.
    /// </summary>
    private async Task<Dictionary<(string, Guid), string>> LocalTitlesAsync(
        IReadOnlyList<(string Entity, Guid Id)> keys, CancellationToken ct)
    {
        var titles = new Dictionary<(string, Guid), string>();
        foreach (var group in keys.GroupBy(k => k.Entity))
        {
            var ids = group.Select(k => k.Id).Distinct().ToList();
            foreach (var chunk in ids.Chunk(500))
            {
                // Concatenation turns a null customer or product name into an empty piece, so a
                // transaction title can read "T-1 ·  · 1.250,00 ₺".
                IEnumerable<(Guid Id, string Title)> titlesInChunk = group.Key switch
                {
                    "customers" => (await db.Customers.IgnoreQueryFilters().AsNoTracking()
                        .Where(c => chunk.Contains(c.Id))
                        .Select(c => new { c.Id, c.CustomerCode, c.FullName })
                        .ToListAsync(ct))
                        .Select(c => (c.Id, c.CustomerCode + " · " + c.FullName)),
                    "customerTags" => (await db.CustomerTags.IgnoreQueryFilters().AsNoTracking()
                        .Where(t => chunk.Contains(t.Id))
                        .Select(t => new { t.Id, t.Name })
                        .ToListAsync(ct))
                        .Select(t => (t.Id, t.Name)),
                    "products" => (await db.Products.IgnoreQueryFilters().AsNoTracking()
                        .Where(p => chunk.Contains(p.Id))
                        .Select(p => new { p.Id, p.Sku, p.Name })
                        .ToListAsync(ct))
                        .Select(p => (p.Id, p.Sku + " · " + p.Name)),
                    "transactions" => (await db.AccountTransactions.IgnoreQueryFilters().AsNoTracking()
                        .Where(t => chunk.Contains(t.Id))
                        .Select(t => new { t.Id, t.TransactionNumber, t.Amount, Customer = t.Customer == null ? null : t.Customer.FullName })
                        .ToListAsync(ct))
                        .Select(t => (t.Id, t.TransactionNumber + " · " + t.Customer + " · " + t.Amount.ToString("N2", Tr) + " ₺")),
                    "expenses" => (await db.Expenses.IgnoreQueryFilters().AsNoTracking()
                        .Where(e => chunk.Contains(e.Id))
                        .Select(e => new { e.Id, e.ExpenseDate, e.Amount })
                        .ToListAsync(ct))
                        .Select(e => (e.Id, GarmeVan.Application.Common.IstanbulTime.DayOf(e.ExpenseDate).ToString("dd.MM.yyyy", Tr) + " · " + e.Amount.ToString("N2", Tr) + " ₺")),
                    "installmentPlans" => (await db.InstallmentPlans.IgnoreQueryFilters().AsNoTracking()
                        .Where(p => chunk.Contains(p.Id))
                        .Select(p => new { p.Id, p.TotalAmount, Customer = p.Customer == null ? null : p.Customer.FullName })
                        .ToListAsync(ct))
                        .Select(p => (p.Id, p.Customer + " · " + p.TotalAmount.ToString("N2", Tr) + " ₺")),
                    "installments" => (await db.Installments.IgnoreQueryFilters().AsNoTracking()
                        .Where(i => chunk.Contains(i.Id))
                        .Select(i => new { i.Id, i.SequenceNo, i.Amount })
                        .ToListAsync(ct))
                        .Select(i => (i.Id, i.SequenceNo + ". taksit · " + i.Amount.ToString("N2", Tr) + " ₺")),
                    "stockMovements" => (await db.StockMovements.IgnoreQueryFilters().AsNoTracking()
                        .Where(m => chunk.Contains(m.Id))
                        .Select(m => new { m.Id, m.Quantity, Product = m.Product == null ? null : m.Product.Name })
                        .ToListAsync(ct))
                        .Select(m => (m.Id, m.Product + " · " + m.Quantity + " adet")),
                    _ => Array.Empty<(Guid, string)>(),
                };
                // Ids were de-duplicated per entity, so each key is written once.
                foreach (var (id, title) in titlesInChunk)
                    titles[(group.Key, id)] = title;
            }
        }
        return titles;
    }
}

/// <summary>
/// Where the edit for a fixable issue opens: the record's entity and id, plus the owning customer's
/// id for customers and transactions.
/// </summary>
public sealed record SyncFixTarget(string Entity, Guid Id, Guid? CustomerId = null);
