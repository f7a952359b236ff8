/*
 * Keeps the latest sync state and turns outcomes into status-bar badges and user notices. Report
 * stores each outcome together with the last success time and the consecutive-failure count, all
 * under one lock, and then raises Changed. GetBadge reads that state and passes it to the static
 * BuildBadge. Notices go into a single held slot: HoldNoticeFor builds the automatic-run notice
 * into it, and TakeHeldNotice empties it. The static builders use no instance state, so callers
 * can format any outcome directly.
 */
namespace GarmeVan.Sync.Orchestration;

/// <summary>Senkronizasyon durumunu kullanıcı arayüzüne taşıyan servis.</summary>
public interface ISyncStatusTracker
{
    /// <summary>Son başarılı senkronizasyon zamanı.</summary>
    DateTimeOffset? LastSuccessAt { get; }

    /// <summary>Son senkronizasyon sonucu.</summary>
    SyncOutcome? LastOutcome { get; }

    /// <summary>Art arda başarısız sonuç sayısı.</summary>
    int ConsecutiveFailures { get; }

    /// <summary>Durum değişince tetiklenir.</summary>
    event Action<SyncOutcome>? Changed;

    /// <summary>Bir senkronizasyon sonucunu kaydeder.</summary>
    void Report(SyncOutcome outcome);

    /// <summary>Durum çubuğunda gösterilecek işaret.</summary>
    SyncBadge GetBadge();

    /// <summary>
    /// Mesaj hemen gösterilemiyorsa bir sonraki uygun anda gösterilmek üzere tutar.
    /// </summary>
    void HoldNotice(SyncNotice notice);

    /// <summary>Bekleyen mesajı okur ve siler.</summary>
    SyncNotice? TakeHeldNotice();

    /// <summary>
    /// Sonuçtan otomatik tur mesajını üretip <see cref="HoldNotice"/> ile tutar.
    /// </summary>
    void HoldNoticeFor(SyncOutcome outcome);
}

/// <summary>
/// Senkronizasyon sonucunu kullanıcı arayüzünde gösterilecek biçimde tutan servis.
/// Hem son durumu (<see cref="LastOutcome"/>) hem de bekleyen mesajı
/// (<see cref="HoldNoticeFor"/> / <see cref="TakeHeldNotice"/>) tutar.
/// </summary>
public sealed class SyncStatusTracker : ISyncStatusTracker
{
    /// <summary>
    /// Only Report writes this; GetBadge reads it, and a null value gives the "Senkron bekliyor"
    /// badge.
    /// </summary>
    private SyncOutcome? _last;
    private DateTimeOffset? _lastSuccess;
    /// <summary>
    /// Reset to zero by a success and increased by every other reported kind except NotConfigured.
    /// BuildBadge raises Offline and Retryable badges to Error once this reaches 3.
    /// </summary>
    private int _failures;
    /// <summary>
    /// A single slot, so a newer non-null notice replaces an unread older one.
    /// </summary>
    private SyncNotice? _held;
    /// <summary>
    /// Guards all four mutable fields, so readers on other threads see consistent single values.
    /// </summary>
    private readonly object _lock = new();

    public DateTimeOffset? LastSuccessAt
    {
        get { lock (_lock) { return _lastSuccess; } }
    }

    public SyncOutcome? LastOutcome
    {
        get { lock (_lock) { return _last; } }
    }

    public int ConsecutiveFailures
    {
        get { lock (_lock) { return _failures; } }
    }

    public event Action<SyncOutcome>? Changed;

    public void Report(SyncOutcome outcome)
    {
        // AlreadyRunning changes no state and raises no Changed event, so the running round's
        // eventual outcome stays the one shown.
        if (outcome.Kind == SyncOutcomeKind.AlreadyRunning) return;

        lock (_lock)
        {
            _last = outcome;
            if (outcome.IsSuccess)
            {
                _lastSuccess = outcome.FinishedAt;
                _failures = 0;
            }
            else
            {
                // NotConfigured still replaces the last outcome but neither counts as a failure
                // nor clears the streak. For example, Offline, Offline, NotConfigured leaves the
                // count at 2.
                if (outcome.Kind != SyncOutcomeKind.NotConfigured)
                    _failures++;
            }
        }

        // Raised after the lock is released, so handlers don't run while holding it.
        Changed?.Invoke(outcome);
    }

    public SyncBadge GetBadge()
    {
        // Each property takes the lock separately.
        return BuildBadge(LastOutcome, LastSuccessAt, ConsecutiveFailures);
    }

    public void HoldNotice(SyncNotice? notice)
    {
        // An automatic notice with nothing to show comes back as null, and ignoring it here keeps
        // any earlier held notice.
        if (notice is null) return;
        lock (_lock) _held = notice;
    }

    public SyncNotice? TakeHeldNotice()
    {
        lock (_lock)
        {
            // Read and clear happen under the same lock, so two callers can't both take the same
            // notice.
            var held = _held;
            _held = null;
            return held;
        }
    }

    public void HoldNoticeFor(SyncOutcome outcome)
    {
        // Uses manual: false, so only a successful round that had conflicts produces a notice
        // here; every other kind yields null.
        HoldNotice(BuildNotice(outcome, manual: false, LastSuccessAt, ConsecutiveFailures));
    }

    /// <summary>
    /// consecutiveFailures defaults to 1, so Offline and Retryable results show as warnings unless
    /// the caller passes the real count.
    /// </summary>
    public static string BuildResultMessage(
        SyncOutcome outcome,
        DateTimeOffset? lastSuccess = null,
        int consecutiveFailures = 1)
        => outcome.IsSuccess
            ? BuildNotice(outcome, manual: true, lastSuccess, consecutiveFailures)?.Text ?? "Senkronizasyon tamamlandı."
            : BuildBadge(outcome, lastSuccess, consecutiveFailures).Text + ": " + outcome.Message;

    /// <summary>
    /// Sonuçtan durum çubuğu işaretini üretir; <see cref="GetBadge"/> de bunu kullanır.
    /// </summary>
    public static SyncBadge BuildBadge(SyncOutcome? outcome, DateTimeOffset? lastSuccess, int consecutiveFailures)
    {
        // The time is converted to local time before formatting.
        string lastText = lastSuccess is { } t
            ? $"Son başarılı senkron: {t.ToLocalTime():dd.MM.yyyy HH:mm}"
            : "Henüz başarılı senkron yok";

        if (outcome is null)
            return new SyncBadge(SyncBadgeSeverity.Info, "Senkron bekliyor", lastText, 0);

        // The sum of still-open quarantined records and unseen conflicts. For example, 2 open and
        // 1 unseen give an IssueCount of 3.
        int issues = outcome.OpenQuarantine + outcome.UnseenConflicts;

        // Arm order matters. A Success with both quarantine and conflicts matches the first arm,
        // giving a Warning that says "2 kayıt eşitlenemedi" and adds the conflict hint. Kinds with
        // no arm of their own, such as AlreadyRunning, fall to the last arm.
        return outcome.Kind switch
        {
            SyncOutcomeKind.Success when outcome.OpenQuarantine > 0
                => new SyncBadge(SyncBadgeSeverity.Warning,
                    $"{outcome.OpenQuarantine} kayıt eşitlenemedi",
                    lastText + ". Ayarlar > Senkronizasyon > Eşitlenemeyen kayıtlar." +
                        (outcome.UnseenConflicts > 0
                            ? " " + ConflictHint(outcome.UnseenConflicts)
                            : string.Empty),
                    issues),

            SyncOutcomeKind.Success when outcome.UnseenConflicts > 0
                => new SyncBadge(SyncBadgeSeverity.Info,
                    $"{outcome.UnseenConflicts} çakışma kaydı",
                    lastText + ". " + ConflictHint(outcome.UnseenConflicts),
                    issues),

            SyncOutcomeKind.Success
                => new SyncBadge(SyncBadgeSeverity.Ok, "Senkron tamam", lastText, 0),

            SyncOutcomeKind.NotConfigured
                => new SyncBadge(SyncBadgeSeverity.Info, "Senkron kapalı",
                    "Entegrasyon anahtarı girilmemiş.", 0),

            SyncOutcomeKind.Offline
                => new SyncBadge(
                    consecutiveFailures >= 3 ? SyncBadgeSeverity.Error : SyncBadgeSeverity.Warning,
                    "Sunucuya ulaşılamıyor",
                    lastText + ". Bağlantı gelince yeniden denenecek.",
                    issues),

            SyncOutcomeKind.Retryable
                => new SyncBadge(
                    consecutiveFailures >= 3 ? SyncBadgeSeverity.Error : SyncBadgeSeverity.Warning,
                    "Senkron yeniden denenecek",
                    lastText + ". " + outcome.Message,
                    issues),

            SyncOutcomeKind.AuthRejected
                => new SyncBadge(SyncBadgeSeverity.Error, "Anahtar reddedildi",
                    "Entegrasyon anahtarı geçersiz, iptal edilmiş ya da işletme askıda. " +
                    "Ayarlar > Senkronizasyon.", issues),

            SyncOutcomeKind.ServerNotV2
                => new SyncBadge(SyncBadgeSeverity.Error, "Sunucu güncel değil",
                    "Sunucu bu sürümün senkron protokolünü desteklemiyor; web tarafı güncellenmeli.", issues),

            SyncOutcomeKind.TenantMismatch
                => new SyncBadge(SyncBadgeSeverity.Error, "Anahtar başka işletmeye ait",
                    "Senkron durduruldu, hiçbir veri gönderilmedi. Ayarlar > Senkronizasyon'dan seçim yapın.", issues),

            SyncOutcomeKind.ServerDataMissing
                => new SyncBadge(SyncBadgeSeverity.Error, "Sunucudaki veri bulunamadı",
                    "Bu cihazdaki veriler korunuyor. Ayarlar > Senkronizasyon'dan \"Bu Bilgisayardaki " +
                    "Veriyi Sunucuya Yükle\" ile yeniden yükleyin.", issues),

            SyncOutcomeKind.RecoveryDecisionPending
                => new SyncBadge(SyncBadgeSeverity.Error, "Seçim bekleniyor",
                    "Senkron durduruldu, hiçbir veri gönderilmedi. Ayarlar > Senkronizasyon'da sunucudaki " +
                    "işletme için seçim yapın.", issues),

            _ => new SyncBadge(SyncBadgeSeverity.Warning, "Senkron tamamlanamadı",
                lastText + ". " + outcome.Message, issues)
        };
    }

    /// <summary>
    /// Shared by both Success badge arms so the conflict wording stays the same.
    /// </summary>
    private static string ConflictHint(int count)
        => $"{count} kayıtta web'deki sürüm uygulandı ya da numara/etiket eşlendi; bu cihazdaki önceki değerler " +
           "Ayarlar > Senkronizasyon > Çakışmalar'da, \"Yerel Değeri Yeniden Uygula\" ile geri alınabilir.";

    /// <summary>
    /// Senkronizasyon sonucundan kullanıcıya gösterilecek mesajı üretir; gösterilecek bir şey
    /// yoksa null döner.
    /// </summary>
    public static SyncNotice? BuildNotice(
        SyncOutcome outcome,
        bool manual,
        DateTimeOffset? lastSuccess = null,
        int consecutiveFailures = 1)
    {
        switch (outcome.Kind)
        {
            // Uses Counters.Conflicts, the conflicts resolved in this round, and not
            // UnseenConflicts. So a round that produced no new conflicts never mentions older ones
            // here.
            case SyncOutcomeKind.Success:
                var problems = new List<string>();
                if (outcome.Counters.Conflicts > 0)
                    problems.Add(
                        $"{outcome.Counters.Conflicts} kayıtta web'de sonradan yapılmış değişiklik uygulandı; bu cihazdaki değerler " +
                        "Ayarlar > Senkronizasyon > Çakışmalar'da duruyor, isterseniz \"Yerel Değeri Yeniden Uygula\" ile geri alabilirsiniz.");
                if (outcome.OpenQuarantine > 0)
                    problems.Add(
                        $"{outcome.OpenQuarantine} kayıt eşitlenemedi (Ayarlar > Senkronizasyon > Eşitlenemeyen kayıtlar).");

                // Quarantine alone doesn't interrupt an automatic run. With manual false,
                // Conflicts 0 and OpenQuarantine 4, this falls through and returns null, and the
                // badge carries the warning instead.
                if (problems.Count > 0)
                {
                    // Conflicts force a notice even for automatic runs, with any quarantine text
                    // joined after the conflict text.
                    if (manual || outcome.Counters.Conflicts > 0)
                        return new SyncNotice(SyncBadgeSeverity.Warning,
                            "Senkronizasyon tamamlandı. " + string.Join(" ", problems));
                }

                // An automatic success with nothing to report stays silent.
                if (!manual) return null;
                // A manual run always gets a confirmation with this round's pulled and pushed
                // counts.
                return new SyncNotice(SyncBadgeSeverity.Ok,
                    $"Senkronizasyon tamamlandı ({outcome.Counters.Pulled} indirildi, " +
                    $"{outcome.Counters.Pushed} gönderildi).");

            case SyncOutcomeKind.AlreadyRunning:
                // Only someone who pressed sync by hand needs to know a round is already in
                // progress.
                return manual ? new SyncNotice(SyncBadgeSeverity.Info, "Senkronizasyon zaten sürüyor.") : null;

            case SyncOutcomeKind.NotConfigured:
                return null;

            // Failures raise a notice only for manual runs. The text reuses the badge title, for
            // example "Sunucuya ulaşılamıyor: " followed by the outcome message.
            default:
                if (!manual) return null;
                return new SyncNotice(SyncBadgeSeverity.Warning,
                    BuildBadge(outcome, lastSuccess, consecutiveFailures).Text + ": " + outcome.Message);
        }
    }
}
