/*
 * Holds the outcome of importing older data: per-table source and imported counts, verification
 * totals, notes, unmapped items and clamped values. SummaryText turns these into a Turkish message
 * for the user. LegacyDataUpgradeResult reuses the same clamp summary through Notice.
 */
using GarmeVan.Application.Validation;

namespace GarmeVan.Application.DTOs;

public sealed record LegacyTableCount(string Table, long Source, long Imported);

public sealed class LegacyImportResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public List<LegacyTableCount> Tables { get; } = [];
    public int CustomersVerified { get; set; }
    public decimal TotalBalance { get; set; }
    public int EmptyTextNormalized { get; set; }
    public List<string> Unmapped { get; } = [];
    public List<string> Notes { get; } = [];

    public List<ClampedValue> Clamped { get; } = [];

    public string? SafetyBackupPath { get; set; }

    /// Türkçe kullanıcı-yüzü özet; <see cref="IsSuccess"/>false ise hata.
    public string SummaryText()
    {
        // On failure it shows ErrorMessage, or a fixed Turkish message when that is null.
        if (!IsSuccess) return ErrorMessage ?? "Eski sürüm verisi aktarılamadı.";

        // A table that is missing counts as 0. If Customers imported 10 rows and
        // AccountTransactions 250, the text reads "10 müşteri, 250 hareket".
        var customers = Tables.Find(t => t.Table == "Customers")?.Imported ?? 0;
        var transactions = Tables.Find(t => t.Table == "AccountTransactions")?.Imported ?? 0;

        var text = $"Eski sürüm verisi aktarıldı: {customers} müşteri, {transactions} hareket. "
                 + $"{CustomersVerified} müşterinin bakiyesi kaynakla birebir aynı.";

        // The clamp note and the unmapped count are appended only when they exist, so a clean
        // import gives just the two sentences.
        var clampNote = LegacyValueClamp.Summary(Clamped);
        if (clampNote is not null) text += " " + clampNote;

        if (Unmapped.Count > 0)
            text += $" Aktarılmayan {Unmapped.Count} kaynak öğe günlükte listelendi.";

        return text;
    }
}

public sealed class LegacyDataUpgradeResult
{
    public int EmptyTextNormalized { get; set; }
    /// <summary>
    /// Recomputed from Clamped on each read, so it reflects values added after construction.
    /// </summary>
    public string? Notice => LegacyValueClamp.Summary(Clamped);

    public List<ClampedValue> Clamped { get; } = [];
}
