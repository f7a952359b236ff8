/*
 * Turns a sync recovery analysis into the panel the UI shows, and summarizes a finished recovery
 * upload as user-facing text. RecoveryPanel.From maps each RecoverySituation to a fixed
 * combination of offered actions, which are upload or merge, wipe-and-download, and return to the
 * previous tenant. It reuses a few shared explanation snippets in both the body text and the
 * confirmation text. RecoverySummary holds per-table counts and derives a completion flag and
 * status message from them.
 */
using System.Collections.Generic;
using System.Linq;
using GarmeVan.Sync;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// Senkron kurtarma durumunda arayüzün gösterdiği panel: başlık, açıklama ve sunulan seçenekler
/// (yükleme/birleştirme, verileri silip indirme, önceki işletmeye dönme) ile onay metinleri.
/// </summary>
public sealed record RecoveryPanel(
    bool Visible,
    string Title,
    string Text,
    bool OfferUpload,
    string UploadLabel,
    string UploadConfirm,
    bool OfferWipe,
    string WipeConfirm,
    bool OfferRestorePrevious)
{
    /// <summary>
    /// Shared "show nothing" value, with every flag false and every string empty. From returns it
    /// for a null analysis and for any situation not handled in its switch.
    /// </summary>
    public static readonly RecoveryPanel Hidden = new(false, string.Empty, string.Empty, false, string.Empty, string.Empty, false, string.Empty, false);

    /// <summary>
    /// Upload button label, used by every situation except MergeOrReplace, which uses MergeLabel
    /// instead.
    /// </summary>
    public const string UploadToServerLabel = "Bu Bilgisayardaki Veriyi Sunucuya Yükle";
    public const string MergeLabel = "Bu Bilgisayardaki Veriyi Bu İşletmeyle Birleştir";

    /// <summary>
    /// Explanation snippets reused verbatim in both Text and UploadConfirm, so the panel body and
    /// the confirmation dialog always say the same thing. Changing one snippet changes every
    /// situation that embeds it.
    /// </summary>
    internal const string KeepsLocal =
        "Bu bilgisayardaki hiçbir kayıt kalıcı olarak silinmez, hepsi yerinde kalır; sunucuda olmayanlar gönderilir. " +
        "İşlemden önce otomatik yerel yedek alınır. Yarıda kesilirse sonraki senkronda kaldığı yerden sürer, aynı kayıt iki kez oluşmaz.";

    internal const string PaymentMethodsMapped =
        "Sunucudaki işletmede karşılığı olmayan ödeme yöntemleri, bu bilgisayardaki hareket ve giderlerde " +
        "\"Diğer\" ödeme yöntemine bağlanır.";

    internal const string ServerWinsOnMerge =
        "Sunucuda aynı kimlikli kayıt varsa eşlenir (çift kayıt oluşmaz); içeriği farklı ya da sunucuda silinmiş kayıtlar bu bilgisayarda da " +
        "sunucudaki hâline döner (sunucuda silinmişse burada da silinmiş olur); bu bilgisayardaki önceki değer Ayarlar > Senkronizasyon > " +
        "Çakışmalar'da ve işlem öncesi yedekte kalır.";

    /// <summary>Kurtarma durumunu arayüzün gösterdiği panele çevirir. Durum kurtarma gerektirmiyorsa hiçbir şey gösterilmez.
    /// İşletme değiştiyse ve önceki anahtar duruyorsa "önceki işletmeye dön" da sunulur.</summary>
    public static RecoveryPanel From(RecoveryAnalysis analysis, bool hasPreviousKey = false)
    {
        // A null analysis yields the hidden panel instead of throwing.
        if (analysis is null)
        {
            return Hidden;
        }

        // The local record counts are described once here and embedded in the panel text, the
        // upload confirmation and, for MergeOrReplace, the wipe confirmation.
        var local = analysis.Local.Describe();
        // "Restore previous" is offered only when the tenant actually changed and an earlier key
        // is still available. For example, TenantChanged = true with hasPreviousKey = false gives
        // false. MergeAfterServerReset ignores this value and always passes false.
        var canRestorePrevious = analysis.TenantChanged && hasPreviousKey;
        // OfferUpload is true in every visible case. OfferWipe is true only for MergeOrReplace,
        // the one case with live server data to download. UploadToEmptyServer is the only upload
        // text that leaves out ServerWinsOnMerge. UploadServerUnknown picks its title from
        // TenantChanged.
        return analysis.Situation switch
        {
            RecoverySituation.UploadToEmptyServer => new RecoveryPanel(
                Visible: true,
                Title: "Sunucudaki işletme boş",
                Text: $"Bu anahtarın işletmesinde sunucuda hiç kayıt yok. Bu bilgisayarda {local} var. Önerilen: bu bilgisayardaki veriyi " +
                    $"sunucuya yükleyin (silinmiş ve iptal edilmiş kayıtlar dahil hepsi). {KeepsLocal} {PaymentMethodsMapped} " +
                    $"Sunucu boş olduğu için \"verileri silip indir\" seçeneği sunulmaz.",
                OfferUpload: true,
                UploadLabel: UploadToServerLabel,
                UploadConfirm: $"Bu bilgisayardaki {local} sunucudaki boş işletmeye yüklenecek.\n\n{KeepsLocal}\n\n{PaymentMethodsMapped}\n\nDevam edilsin mi?",
                OfferWipe: false,
                WipeConfirm: string.Empty,
                canRestorePrevious),
            RecoverySituation.UploadToServerWithoutLiveData => new RecoveryPanel(
                Visible: true,
                Title: "Sunucudaki işletmede silinmemiş kayıt yok",
                Text: $"Bu anahtarın işletmesinde sunucuda yalnız silinmiş kayıtlar var. Bu bilgisayarda {local} var. Önerilen: bu bilgisayardaki " +
                    $"veriyi sunucuya yükleyin (silinmiş ve iptal edilmiş kayıtlar dahil hepsi). {KeepsLocal} {ServerWinsOnMerge} {PaymentMethodsMapped} " +
                    $"Sunucuda silinmemiş kayıt olmadığı için \"verileri silip indir\" seçeneği sunulmaz.",
                OfferUpload: true,
                UploadLabel: UploadToServerLabel,
                UploadConfirm: $"Bu bilgisayardaki {local} sunucudaki işletmeye yüklenecek.\n\n{KeepsLocal}\n\n{ServerWinsOnMerge}\n\n{PaymentMethodsMapped}\n\nDevam edilsin mi?",
                OfferWipe: false,
                WipeConfirm: string.Empty,
                canRestorePrevious),
            RecoverySituation.UploadServerUnknown => new RecoveryPanel(
                Visible: true,
                Title: analysis.TenantChanged ? "Bu anahtar başka bir işletmeye ait" : "Sunucudaki veri yeniden kurulmuş",
                Text: $"Senkron durduruldu; bu bilgisayardaki hiçbir kayıt gönderilmedi. Sunucuda bu işletmenin verisi olup olmadığı öğrenilemedi. " +
                    $"Bu bilgisayarda {local} var. Bu veriyi bu işletmeye yükleyebilirsiniz. {KeepsLocal} {ServerWinsOnMerge} {PaymentMethodsMapped} " +
                    $"Bilgi alınamadığı için \"verileri silip indir\" seçeneği kapalıdır.",
                OfferUpload: true,
                UploadLabel: UploadToServerLabel,
                UploadConfirm: $"Sunucudaki veri denetlenemedi. Bu bilgisayardaki {local} bu işletmeye yüklenecek.\n\n{KeepsLocal}\n\n{ServerWinsOnMerge}\n\n{PaymentMethodsMapped}\n\nDevam edilsin mi?",
                OfferWipe: false,
                WipeConfirm: string.Empty,
                canRestorePrevious),
            RecoverySituation.MergeOrReplace => new RecoveryPanel(
                Visible: true,
                Title: "Bu anahtar başka bir işletmeye ait",
                Text: $"Senkron durduruldu; bu bilgisayardaki hiçbir kayıt gönderilmedi. Sunucudaki işletmede kayıt var; bu bilgisayarda {local} var. " +
                    $"Birleştirebilirsiniz: {KeepsLocal} {ServerWinsOnMerge} {PaymentMethodsMapped} Ya da önceki anahtara dönebilir veya bu bilgisayardaki " +
                    $"verileri (önce yedek alınarak) silip işletmenin verilerini indirebilirsiniz.",
                OfferUpload: true,
                UploadLabel: MergeLabel,
                UploadConfirm: $"Bu bilgisayardaki {local} bu işletmenin sunucudaki verisiyle birleştirilecek.\n\n{KeepsLocal}\n\n{ServerWinsOnMerge}\n\n{PaymentMethodsMapped}\n\nDevam edilsin mi?",
                OfferWipe: true,
                WipeConfirm: WipeText(local),
                canRestorePrevious),
            RecoverySituation.MergeAfterServerReset => new RecoveryPanel(
                Visible: true,
                Title: "Sunucudaki veri bu bilgisayardakinden geride",
                Text: $"Sunucu bu bilgisayarın daha önce eşitlediği kayıtları tanımıyor (sunucu yeniden kurulmuş olabilir). Senkron durduruldu; " +
                    $"bu bilgisayarda {local} var. Veriyi yeniden yükleyin: {KeepsLocal} {ServerWinsOnMerge} {PaymentMethodsMapped}",
                OfferUpload: true,
                UploadLabel: UploadToServerLabel,
                UploadConfirm: $"Bu bilgisayardaki {local} sunucuya yeniden yüklenecek.\n\n{KeepsLocal}\n\n{ServerWinsOnMerge}\n\n{PaymentMethodsMapped}\n\nDevam edilsin mi?",
                OfferWipe: false,
                WipeConfirm: string.Empty,
                OfferRestorePrevious: false),
            _ => Hidden
        };
    }

    /// <summary>
    /// Builds the wipe confirmation around the same local counts string used elsewhere in the
    /// panel. Only MergeOrReplace calls it; the other situations set WipeConfirm to empty.
    /// </summary>
    private static string WipeText(string counts) =>
        "Bu bilgisayardaki " + counts + " KALICI olarak silinecek ve girilen anahtarın işletmesindeki veriler indirilecek.\n\n" +
        "Önce otomatik bir yerel yedek alınır; yedek alınamazsa hiçbir şey silinmez. Bu bilgisayardaki veriler yeni işletmeye GÖNDERİLMEZ.\n\n" +
        "Devam etmek istiyor musunuz?";
}

/// <summary>
/// Outcome of preparing a recovery: a success flag, a user message, the path of the backup taken,
/// and the local record counts.
/// </summary>
public sealed record RecoveryPrepareResult(bool IsSuccess, string Message, string BackupPath, LocalDataCounts Local);

/// <summary>Kurtarma denetiminin özeti. <paramref name="Tables"/> her tablo için yerelde ve sunucuda canlı kayıt sayısını ve sunucuda eksik olan yerel kayıt sayısını taşır.</summary>
public sealed record RecoverySummary(
    IReadOnlyList<(string Name, string Label, int LocalLive, int ServerLive, int Missing)> Tables,
    int CustomersCompared,
    int CustomersMatching,
    int PendingRows,
    int OpenQuarantine)
{
    /// <summary>
    /// Total local records absent on the server across all tables. It is 0 when Tables is empty.
    /// For example, Missing values 0 and 2 give 2.
    /// </summary>
    public int MissingOnServer => Tables.Sum(t => t.Missing);

    /// <summary>
    /// Completion needs no missing records, every compared customer balance matching, and nothing
    /// pending. OpenQuarantine is not checked here, so a summary with quarantined rows can still
    /// count as complete.
    /// </summary>
    public bool IsComplete =>
        MissingOnServer == 0 &&
        CustomersMatching == CustomersCompared &&
        PendingRows == 0;

    public string ToText()
    {
        // Lists only tables that have records on at least one side, and shows their server counts.
        // A table with LocalLive 3 and ServerLive 0 appears as "0 <label>". A table with zero on
        // both sides is omitted. If no table qualifies, the string is empty and the "no records"
        // wording replaces it.
        var tableList = string.Join(", ", Tables.Where(t => t.ServerLive > 0 || t.LocalLive > 0).Select(t => $"{t.ServerLive} {t.Label}"));
        var balanceText = $"Müşteri bakiyesi: {CustomersMatching}/{CustomersCompared} müşteride bu bilgisayarla aynı.";
        var text = $"Sunucuda: {(tableList.Length == 0 ? "kayıt yok" : tableList)}. " + balanceText;

        // The complete message carries just the server table list and the balance line. The
        // incomplete branch below also reports the missing, pending and quarantined counts.
        if (IsComplete)
        {
            return "Yükleme tamamlandı; bu bilgisayardaki bütün kayıtlar sunucuda. " + text;
        }

        return "Yükleme tamamlanmadı. " + text +
            $" Sunucuda olmayan yerel kayıt: {MissingOnServer}, gönderilmeyi bekleyen: {PendingRows}, eşitlenemeyen: {OpenQuarantine} " +
            "(Ayarlar > Senkronizasyon > Eşitlenemeyen kayıtlar). Kalanlar sonraki senkronda yeniden denenir.";
    }
}
