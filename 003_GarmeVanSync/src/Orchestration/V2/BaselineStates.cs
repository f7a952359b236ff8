namespace GarmeVan.Sync.Orchestration.V2
{
    /// <summary>
    /// Tek kaynak — ne üreticinin (orchestrator) ne tüketicilerin (persister /
    /// daemon) string literal karşılaştırması yaparak farklı değerlere düşmesi
    /// mümkün. Yeni durum eklenirse burası güncellenir, derleyici kullanımları
    /// tutarlı tutar.
    /// </summary>
    internal static class BaselineStates
    {
        /// <summary>
        /// Consumers compare these strings, so renaming a value breaks any state already persisted
        /// under the old text.
        /// </summary>
        public const string NotStarted = "NotStarted";
        public const string InProgress = "InProgress";
        /// <summary>
        /// Done ends the baseline.
        /// </summary>
        public const string Done = "Done";
    }
}
