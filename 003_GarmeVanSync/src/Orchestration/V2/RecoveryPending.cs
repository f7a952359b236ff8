namespace GarmeVan.Sync.Orchestration.V2
{
    /// <summary>
    /// Kurtarma kartındaki "?" temsilinin TEK kaynağı.
    ///
    /// "?", satır ve tablo sayısının SAYILMADIĞI anlamına gelir — bu ayırt edici.
    /// 0 ise "sayıldı ve boş/eşleşiyor" demektir.
    /// </summary>
    public static class RecoveryPending
    {
        /// <summary>
        /// Must stay distinct from "0", which means counted and empty or matching, while this means
        /// never counted.
        /// </summary>
        public const string Unmeasured = "?";
    }
}
