/*
 * Typed base for one entity's V2 sync handler. Subclasses supply the DTO/entity mapping, the wire
 * id and the same-row predicate. The untyped overrides call back into the orchestrator's generic
 * methods with this handler, so the orchestrator works with concrete TEntity and TDto types. ToDto
 * turns an entity into a DTO, and ApplyServer and CreateFromServer turn a DTO into an entity,
 * setting the tombstone state, the server version and the dirty flag. Virtual hooks default to
 * no-ops or empty results, so a subclass overrides only what its entity needs. Small static
 * helpers compose validation checks.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Validation;
using GarmeVan.Domain.Entities.Base;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Infrastructure.Services;
using GarmeVan.Sync.Api.V2;
using GarmeVan.Sync.Dtos.V2;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// Tek bir varlık türünün V2 senkron işlemleri için taban: DTO ↔ varlık dönüşümü, sunucu satırının
/// uygulanması, yerel değişikliğin yeniden uygulanması, alan doğrulaması ve benzersizlik çakışması araması.
/// </summary>
internal abstract partial class SyncEntityHandler<TEntity, TDto> : SyncEntityHandler
    where TEntity : class, IAuditableEntity, IServerVersioned
    where TDto : SyncRowV2, new()
{
    public abstract Guid WireIdOf(TEntity entity);

    protected abstract void WriteDto(TEntity entity, TDto dto);

    protected abstract void ReadDto(TDto dto, TEntity entity);

    protected abstract TEntity NewEntity(TDto dto);

    public abstract Expression<Func<TEntity, bool>> SameRow(TEntity entity);

    public override Type EntityType => typeof(TEntity);

    /// <summary>
    /// Each of these three overrides passes `this` back to the orchestrator's generic method, which
    /// turns an untyped call into a typed one.
    /// </summary>
    internal override Task PushAsync(SyncV2Orchestrator orchestrator, IReadOnlySet<Guid> only, CancellationToken ct) =>
        orchestrator.PushEntityAsync<TEntity, TDto>(this, only, ct);

    internal override Task<Dictionary<Guid, RowResult>> ApplyRowsAsync(SyncV2Orchestrator orchestrator, IReadOnlyList<JsonElement> items, ApplyMode mode, bool finalAttempt, CancellationToken ct) =>
        orchestrator.ApplyRowsAsync<TEntity, TDto>(this, items, mode, finalAttempt, ct);

    internal override Task<HashSet<Guid>> InsertFromLookupAsync(SyncV2Orchestrator orchestrator, IReadOnlyList<JsonElement> items, int depth, CancellationToken ct) =>
        orchestrator.InsertFromLookupAsync<TEntity, TDto>(this, items, depth, ct);

    /// <summary>
    /// Yerelde saklanan DTO'yu izlenen varlığa yeniden uygular; varlık bulunmazsa ya da JSON boşsa false.
    /// </summary>
    internal override async Task<bool> ReapplyLocalAsync(GarmeVanDbContext db, string localJson, CancellationToken ct)
    {
        var dto = JsonSerializer.Deserialize<TDto>(localJson, SyncJson.Options);
        // A JSON `null` literal deserializes to null and returns false without touching the
        // database.
        if (dto is null) return false;
        // A row missing from the result of LoadTrackedAsync returns false, and nothing is saved.
        if (!(await LoadTrackedAsync(db, [dto], ct)).TryGetValue(dto.Id, out var entity)) return false;
        ReadDto(dto, entity);
        entity.RowStatus = dto.IsDeleted ? RowStatus.Deleted : RowStatus.Active;
        // A deleted row keeps an existing DeletedAt and gets the current time only when it has
        // none. Restoring the row clears DeletedAt.
        entity.DeletedAt = dto.IsDeleted ? entity.DeletedAt ?? DateTimeOffset.UtcNow : null;
        // If reapplying changed no tracked value, the entry stays Unchanged. Flagging Modified
        // forces SaveChanges to write the row anyway.
        if (db.Entry(entity).State == EntityState.Unchanged)
            db.Entry(entity).Property("Modified").IsModified = true;
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Default hook: an empty set of ids and no database work.
    /// </summary>
    internal virtual Task<HashSet<Guid>> ReconcileBeforePushAsync(SyncV2Orchestrator orchestrator, CancellationToken ct) =>
        Task.FromResult(new HashSet<Guid>());

    internal virtual Task AfterServerWonAsync(SyncV2Orchestrator orchestrator, TEntity localBefore, TDto server, CancellationToken ct) =>
        Task.CompletedTask;

    /// <summary>
    /// The default returns the shared EmptyFields instance, so no cascade is requested.
    /// </summary>
    internal virtual IReadOnlySet<string> CascadeFields(TDto local) => EmptyFields;

    internal virtual bool TracksAppliedChanges => false;

    internal virtual Task AfterRowsAppliedAsync(SyncV2Orchestrator orchestrator, IReadOnlyList<(TDto Local, TDto Remote)> changes, CancellationToken ct) => Task.CompletedTask;

    /// <summary>Silinmiş satır mı?</summary>
    protected virtual bool IsTombstone(TDto dto) => dto.IsDeleted;

    public async virtual Task<List<(TDto Local, TEntity Holder, string Field, UniqueResolution Resolution)>> FindUniqueConflictsAsync(GarmeVanDbContext db, IReadOnlyList<TDto> dtos, CancellationToken ct)
    {
        var result = new List<(TDto, TEntity, string, UniqueResolution)>();
        // Conflicts are looked up one DTO at a time, awaiting each call. Each DTO adds at most one
        // entry.
        foreach (var dto in dtos)
        {
            if (await FindUniqueConflictAsync(db, dto, ct) is { } conflict)
                result.Add((dto, conflict.Holder, conflict.Field, conflict.Resolution));
        }
        return result;
    }

    /// <summary>
    /// A JSON `null` element deserializes to null, which becomes a JsonException here instead of a
    /// null row.
    /// </summary>
    public override SyncRowV2 Parse(JsonElement element) =>
        element.Deserialize<TDto>(SyncJson.Options) ?? throw new JsonException("Boş satır.");

    /// <summary>
    /// Global query filters on the context are bypassed, so lookups see every stored row of this
    /// type.
    /// </summary>
    public IQueryable<TEntity> All(GarmeVanDbContext db) => db.Set<TEntity>().IgnoreQueryFilters();

    public virtual IEnumerable<ParentRef> Parents(TDto dto) => [];

    public virtual Guid? PaymentMethodRef(TDto dto) => null;

    public virtual (string Field, string Message)? Validate(TDto dto) => null;

    /// <summary>
    /// Dto'nun benzersiz değerini tutan yerel holder, alan ve uzlaştırma stratejisi; çakışma yoksa null.
    /// </summary>
    public virtual System.Threading.Tasks.Task<(TEntity Holder, string Field, UniqueResolution Resolution)?> FindUniqueConflictAsync(GarmeVanDbContext db, TDto dto, CancellationToken ct) =>
        System.Threading.Tasks.Task.FromResult<(TEntity, string, UniqueResolution)?>(null);

    /// <summary>
    /// Numara alanı çakışan varlık için yeni numara; null dönerse yeniden numaralama yapılamaz.
    /// </summary>
    public virtual Task<string?> RenumberAsync(TEntity entity, string field, DocumentNumberGenerator generator, CancellationToken ct) =>
        Task.FromResult<string?>(null);

    /// <summary>Varlık → DTO.</summary>
    public TDto ToDto(TEntity entity)
    {
        // BaseVersion records the server version the local copy was built from.
        var dto = new TDto
        {
            Id = WireIdOf(entity),
            IsDeleted = entity.RowStatus == RowStatus.Deleted,
            BaseVersion = entity.ServerVersion,
        };
        WriteDto(entity, dto);
        return dto;
    }

    /// <summary>
    /// Sunucu kopyasını varlığa uygular: alanlar, tombstone işareti + DeletedAt (restore'da temizlenir),
    /// Modified, ServerVersion; yerel kirlilik kalkar.
    /// </summary>
    public void ApplyServer(TDto dto, TEntity entity)
    {
        // ReadDto runs first so that the status, DeletedAt, version and Modified set below take
        // precedence over anything the mapping wrote.
        ReadDto(dto, entity);
        entity.RowStatus = dto.IsDeleted ? RowStatus.Deleted : RowStatus.Active;
        // The deletion time comes from the first available source: the existing value, then the
        // server's UpdatedAtUtc, then now. For example, with no existing value and UpdatedAtUtc
        // 10:00, DeletedAt becomes 10:00.
        entity.DeletedAt = dto.IsDeleted ? entity.DeletedAt ?? dto.UpdatedAtUtc ?? DateTimeOffset.UtcNow : null;
        entity.ServerVersion = dto.Version;
        // Without a server timestamp, Modified keeps its local value.
        if (dto.UpdatedAtUtc is not null) entity.Modified = dto.UpdatedAtUtc.Value;
        // Only entities that implement ISyncTracked have a dirty flag to clear.
        if (entity is ISyncTracked tracked) tracked.SyncDirty = false;
    }

    /// <summary>Varlığı sunucu satırından oluşturur.</summary>
    public TEntity CreateFromServer(TDto dto)
    {
        var entity = NewEntity(dto);
        ApplyServer(dto, entity);
        // CreatedAt is set after ApplyServer. It falls back from CreatedAtUtc to UpdatedAtUtc to
        // the current time.
        entity.CreatedAt = dto.CreatedAtUtc ?? dto.UpdatedAtUtc ?? DateTimeOffset.UtcNow;
        return entity;
    }

    /// <summary>
    /// Dto değeri, farklı wire id taşıyan bir holder'ın değerine eşit olan satırlar. Karşılaştırıcı
    /// verilmezse genel CI karşılaştırması kullanılır.
    /// </summary>
    protected System.Collections.Generic.List<(TDto Local, TEntity Holder, string Field, UniqueResolution Resolution)> Match(
        System.Collections.Generic.IReadOnlyList<TDto> dtos, System.Collections.Generic.List<TEntity> holders, Func<TDto, string> dtoValue, Func<TEntity, string> rowValue,
        string field, UniqueResolution resolution, System.Collections.Generic.IEqualityComparer<string>? comparer = null)
    {
        // This comparer is used only when the caller passes none.
        comparer ??= GeneralCiCollation.EqualityComparer;
        var result = new System.Collections.Generic.List<(TDto, TEntity, string, UniqueResolution)>();
        foreach (var dto in dtos)
        {
            var value = dtoValue(dto);
            // Null or empty values never count as conflicts.
            if (string.IsNullOrEmpty(value)) continue;
            // Holders with the DTO's own wire id are excluded, so a row never conflicts with
            // itself. Example: DTO Id A with value "X1" and holders A:"X1", B:"X1" gives B. The
            // first match in list order wins.
            var holder = holders.FirstOrDefault(h => comparer.Equals(rowValue(h), value) && WireIdOf(h) != dto.Id);
            if (holder is not null) result.Add((dto, holder, field, resolution));
        }
        return result;
    }

    /// <summary>Kayıtlı alan kurallarının dto için bozduğu ilk alan; uymuyorsa ya da tombstone ise null.</summary>
    protected (string Field, string Message)? FieldRules(TDto dto)
    {
        // Tombstones are never validated.
        if (IsTombstone(dto)) return null;
        // A throwaway entity is built from the DTO so that SyncFieldRules can check entity-level
        // rules without loading a stored row.
        var entity = NewEntity(dto);
        ReadDto(dto, entity);
        var rule = SyncFieldRules.Validate(entity);
        return rule is null ? null : (rule.Field, rule.Message);
    }

    /// <summary>
    /// Three outcomes: null and required gives "required"; null and optional passes; Guid.Empty
    /// always fails, whether required or not.
    /// </summary>
    protected static (string Field, string Message)? Ref(string field, Guid? value, bool required = true) =>
        value is null
            ? required ? (field, "Zorunlu alan boş.") : null
            : value == Guid.Empty ? (field, "Boş kimlik geçersiz.") : null;

    protected static (string Field, string Message)? First(params (string Field, string Message)?[] checks)
    {
        // Checks are evaluated eagerly as arguments, but only the first non-null result is
        // returned, so argument order sets priority.
        foreach (var c in checks) if (c is not null) return c;
        return null;
    }

    /// <summary>
    /// A single shared empty set, returned by the default CascadeFields.
    /// </summary>
    protected static readonly IReadOnlySet<string> EmptyFields = new HashSet<string>();
}
