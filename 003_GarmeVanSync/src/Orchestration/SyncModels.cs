namespace GarmeVan.Sync.Orchestration
{
    /// <summary>
    /// Tamamlanan bir turda indirilen ve gönderilen kayıt sayısı; null sonuç turun başarısız olduğunu gösterir.
    /// </summary>
    public sealed record SyncResult(int Pulled, int Pushed);

    /// <summary>
    /// Bir senkronizasyon turunun sayaçları.
    /// </summary>
    /// <param name="Pulled">Sunucudan indirilen değişiklik sayısı.</param>
    /// <param name="Pushed">Sunucuya gönderilen yerel değişiklik sayısı.</param>
    /// <param name="Conflicts">Bu turda web'deki sürümle uzlaştırılan çakışma sayısı.</param>
    /// <param name="Quarantined">Gönderilemeyip eşitlenemeyen kayıt sayısı.</param>
    /// <param name="Renumbered">Eşleme ile yeniden numaralandırılan tekil değer sayısı.</param>
    public sealed record SyncCounters(int Pulled, int Pushed, int Conflicts, int Quarantined, int Renumbered)
    {
        /// <summary>
        /// Shared all-zero counters for outcomes that carried out no transfer; records compare by
        /// value, so this equals any other all-zero instance.
        /// </summary>
        public static readonly SyncCounters Zero = new(0, 0, 0, 0, 0);
    }

    /// <summary>
    /// Bir senkronizasyon çalıştırmasının sonucu.
    /// </summary>
    /// <param name="Kind">Sonucun sınıfı.</param>
    /// <param name="Message">Kullanıcıya gösterilecek metin.</param>
    /// <param name="Counters">Tur sayaçları.</param>
    /// <param name="OpenQuarantine">Senkronizasyon bittiğinde kalan eşitlenemeyen kayıt sayısı.</param>
    /// <param name="UnseenConflicts">Henüz incelenmemiş çakışma kaydı sayısı.</param>
    /// <param name="FinishedAt">Bitiş zamanı.</param>
    /// <param name="TokenTenantId">Sunucunun bildirdiği işletme; bilinmiyorsa null.</param>
    /// <param name="BoundTenantId">Cihazın bağlı olduğu işletme; yoksa null.</param>
    public sealed record SyncOutcome(
        SyncOutcomeKind Kind,
        string Message,
        SyncCounters Counters,
        int OpenQuarantine,
        int UnseenConflicts,
        DateTimeOffset FinishedAt,
        Guid? TokenTenantId = null,
        Guid? BoundTenantId = null)
    {
        /// <summary>
        /// Only Success counts here; a Success that still leaves quarantined records or unseen
        /// conflicts is true, and the badge reports those separately.
        /// </summary>
        public bool IsSuccess => Kind == SyncOutcomeKind.Success;

        /// <summary>Bu turda hiçbir aktarım başlatılamadı.</summary>
        public bool IsBlocked => Kind is
            SyncOutcomeKind.ServerDataMissing or
            SyncOutcomeKind.TenantMismatch or
            SyncOutcomeKind.RecoveryDecisionPending or
            SyncOutcomeKind.ServerNotV2 or
            SyncOutcomeKind.AuthRejected;

        /// <summary>Kullanıcının kurtarma seçimi yapması gerekiyor.</summary>
        public bool NeedsRecoveryDecision => Kind is
            SyncOutcomeKind.ServerDataMissing or
            SyncOutcomeKind.TenantMismatch or
            SyncOutcomeKind.RecoveryDecisionPending;

        /// <summary>
        /// For outcomes with no counters: zero counts, no open issues, no tenant ids, finished now
        /// in UTC.
        /// </summary>
        public static SyncOutcome Simple(SyncOutcomeKind kind, string message) =>
            new(kind, message, SyncCounters.Zero, 0, 0, DateTimeOffset.UtcNow);
    }

    /// <summary>Durum çubuğunda gösterilecek işaret.</summary>
    public sealed record SyncBadge(SyncBadgeSeverity Severity, string Text, string Detail, int IssueCount);

    /// <summary>
    /// Senkronizasyon sonucunda kullanıcıya gösterilecek mesaj.
    /// </summary>
    public sealed record SyncNotice(SyncBadgeSeverity Severity, string Text);
}
