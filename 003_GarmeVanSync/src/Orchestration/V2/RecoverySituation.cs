namespace GarmeVan.Sync.Orchestration.V2
{
    /// <summary>
    /// Kurtarma seçeneklerini hangi durumun açtığı.
    /// </summary>
    public enum RecoverySituation
    {
        /// <summary>
        /// Zero means no recovery choice is offered; the upload cases differ only in how much is
        /// known about the server.
        /// </summary>
        None = 0,

        /// <summary>Yerel veri var, sunucu tamamen boş.</summary>
        UploadToEmptyServer = 1,

        /// <summary>Yerel veri var, sunucuda YALNIZ silinmiş satırlar var
        /// (diriltilecek canlı veri yok).</summary>
        UploadToServerWithoutLiveData = 2,

        /// <summary>Yerel veri var, sunucunun durumu bilinmiyor.</summary>
        UploadServerUnknown = 3,

        /// <summary>Hem yerel hem sunucu veri taşıyor: birleştir veya değiştir.</summary>
        MergeOrReplace = 4,

        /// <summary>Sunucu sıfırlanmış; birleştirme sonrası yeniden gönderim.</summary>
        MergeAfterServerReset = 5,
    }
}
