namespace GarmeVan.Sync.Orchestration.V2
{
    /// <summary>
    /// Satır uygulayıcısının aynı <c>ApplySideAsync</c> iskeletinde farklı
    /// davranacağı geçişler. Yalnız şu kararlar değişir:
    ///
    ///   Normal  — ModifiedAt çatışma kuralı uygulanır (incoming &gt; local ⇒
    ///             Uygula; aksi ⇒ Atla).
    ///   Baseline — yerel &gt; sunucu korunur (Atla); Force'un tersi yön.
    ///   Force   — ModifiedAt dalı geçilir, satır doğrudan uygulanır (seçili
    ///             geri yükleme).
    /// </summary>
    internal enum ApplyMode
    {
        /// <summary>
        /// Zero is the default, so an uninitialised mode falls back to the ModifiedAt conflict rule
        /// rather than forcing rows.
        /// </summary>
        Normal = 0,
        Baseline = 1,
        /// <summary>
        /// Force skips the timestamp check entirely, so a newer local row is overwritten.
        /// </summary>
        Force = 2,
    }
}
