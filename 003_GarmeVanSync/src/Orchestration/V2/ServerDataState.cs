namespace GarmeVan.Sync.Orchestration.V2
{
    public enum ServerDataState
    {
        /// <summary>Sunucu uç noktası o an yakalanmamış.</summary>
        Unknown = 0,

        /// <summary>Sunucuda hiç satır yok.</summary>
        Empty = 1,

        /// <summary>Sunucu yalnız silinmiş satırlar taşıyor.</summary>
        OnlyDeleted = 2,

        /// <summary>Sunucuda canlı veri var.</summary>
        HasData = 3,
    }
}
