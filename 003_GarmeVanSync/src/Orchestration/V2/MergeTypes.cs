using System.Globalization;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// Yerel veritabanından sunucuya gönderilebilecek veri kalemlerinin sayım anlık
/// görüntüsü. Birleştirme/yükleme kararı bu sayımlarla verilir.
/// </summary>
/// <param name="Customers">Müşteri satırları.</param>
/// <param name="Transactions">Cari hareket satırları.</param>
/// <param name="Products">Ürün satırları.</param>
/// <param name="StockMovements">Stok hareketi satırları.</param>
/// <param name="CustomerTags">Etiket satırları.</param>
/// <param name="CustomerTagLinks">Etiket-bağı satırları.</param>
/// <param name="InstallmentPlans">Taksit planı satırları.</param>
/// <param name="Installments">Taksit satırları.</param>
/// <param name="Expenses">Masraf satırları.</param>
public sealed record LocalDataCounts(
    int Customers,
    int Transactions,
    int Products,
    int StockMovements,
    int CustomerTags,
    int CustomerTagLinks,
    int InstallmentPlans,
    int Installments,
    int Expenses)
{
    /// <summary>Hedef veri katmanı boş (tüm sayımlar sıfır) bir görüntü.</summary>
    public static readonly LocalDataCounts Zero = new(0, 0, 0, 0, 0, 0, 0, 0, 0);

    /// <summary>Gönderilebilir toplam kayıt sayısı.</summary>
    public int Total => Customers + Transactions + Products + StockMovements
                        + CustomerTags + CustomerTagLinks + InstallmentPlans + Installments + Expenses;

    /// <summary>En az bir veri kalemi gönderilebilir mi.</summary>
    public bool Any => Total > 0;

    /// <summary>Kalem listesi — tel adı, etiket ve sayı.</summary>
    public IEnumerable<(string Wire, string Label, int Count)> Items()
    {
        // The wire names are also the keys for the indexer. An unknown name finds no tuple, so
        // FirstOrDefault returns the default tuple and the indexer gives 0. The order here sets
        // the order of the parts in Describe.
        yield return ("customers", "müşteri", Customers);
        yield return ("transactions", "cari hareket", Transactions);
        yield return ("products", "ürün", Products);
        yield return ("stockMovements", "stok hareketi", StockMovements);
        yield return ("customerTags", "etiket", CustomerTags);
        yield return ("customerTagLinks", "etiket bağı", CustomerTagLinks);
        yield return ("installmentPlans", "taksit planı", InstallmentPlans);
        yield return ("installments", "taksit", Installments);
        yield return ("expenses", "masraf", Expenses);
    }

    /// <summary>Tel adına göre sayı; bilinmeyen adda 0 döner.</summary>
    public int this[string wire] => Items()
        .FirstOrDefault(i => i.Wire == wire).Count;

    /// <summary>
    /// Kayıt sayımı açıklaması — ör. "12 müşteri, 340 cari hareket". Boş veri katmanında
    /// "hiç kayıt yok" döner.
    /// </summary>
    public string Describe()
    {
        // Zero-count items are dropped, so with 12 customers and 340 movements and everything else
        // zero the result is "12 müşteri, 340 cari hareket". Invariant culture keeps the digits
        // free of locale grouping.
        var parts = Items().Where(i => i.Count > 0)
            .Select(i => $"{i.Count.ToString(CultureInfo.InvariantCulture)} {i.Label}")
            .ToList();
        // A snapshot where every count is zero yields the fixed text instead of an empty string.
        return parts.Count == 0 ? "hiç kayıt yok" : string.Join(", ", parts);
    }
}

/// <summary>
/// Kurtarma analizi: kimlik durumu, sunucu durumu ve yerel sayımlar. Kurtarma durumu
/// bu değerlerden türetilir.
/// </summary>
/// <param name="TokenTenantId">Geçerli token'dan gelen bağlantı kimliği.</param>
/// <param name="PreviousTenantId">Durumda kalan önceki kimlik (ilk kez bağlanmada boş).</param>
/// <param name="ServerState">Sunucu parmak izi durumu.</param>
/// <param name="ServerHighWater">Sunucunun gördüğü en yüksek versiyon.</param>
/// <param name="Local">Yerel sayımlar.</param>
/// <param name="LocalMaxServerVersion">Yerelde görülmüş en yüksek sunucu versiyonu.</param>
/// <param name="EpochChanged">Aynı sunucu kimliği altında cursor/epoch belirsiz.</param>
public sealed record RecoveryAnalysis(
    Guid TokenTenantId,
    Guid? PreviousTenantId,
    ServerDataState ServerState,
    long ServerHighWater,
    LocalDataCounts Local,
    long LocalMaxServerVersion,
    bool EpochChanged = false)
{
    /// <summary>Aynı token'daki kimlik, önceki kimlikle aynı değil.</summary>
    public bool TenantChanged => PreviousTenantId is { } previous && previous != TokenTenantId;

    /// <summary>
    /// Sunucu yerel veriden gerideyse — kimlik aynı, sunucu boş değil ve epoch belirsiz veya
    /// yerelde sunucu versiyonu sunucunun gördüğünden yüksek.
    /// </summary>
    public bool ServerBehindLocal => !TenantChanged
                                     && ServerState != ServerDataState.Empty
                                     && (EpochChanged || LocalMaxServerVersion > ServerHighWater);

    /// <summary>
    /// Yerel veri, sunucu durumu ve kimlik değişiminden seçilen kurtarma durumu.
    /// </summary>
    public RecoverySituation Situation
    {
        // Computed on every read, so changes in the inputs of a new record are always reflected;
        // nothing is cached.
        get
        {
            // With no sendable local rows there is nothing to upload or merge, so this returns
            // None whatever the server or identity says.
            if (!Local.Any)
            {
                return RecoverySituation.None;
            }

            // Local data exists here, so the server state alone picks the action. An empty or
            // delete-only server takes a plain upload. An unknown state counts as a reset only
            // when the identity changed or the epoch is uncertain; otherwise nothing is done. Any
            // other state merges or replaces on an identity change, and merges only when
            // ServerBehindLocal holds.
            return ServerState switch
            {
                ServerDataState.Empty => RecoverySituation.UploadToEmptyServer,
                ServerDataState.OnlyDeleted => RecoverySituation.UploadToServerWithoutLiveData,
                ServerDataState.Unknown => (TenantChanged || EpochChanged)
                    ? RecoverySituation.UploadServerUnknown
                    : RecoverySituation.None,
                _ => TenantChanged
                    ? RecoverySituation.MergeOrReplace
                    : ServerBehindLocal
                        ? RecoverySituation.MergeAfterServerReset
                        : RecoverySituation.None
            };
        }
    }
}
