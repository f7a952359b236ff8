namespace GarmeVan.Application.DTOs;

/// <summary>
/// Init-only flags, fixed once detection finishes.
/// </summary>
public sealed class LegacyDetection
{
    public bool ConfigFound { get; init; }
    public bool ServiceInstalled { get; init; }
    public bool DataDirectoryFound { get; init; }

    /// Varsayilan (yerel) hedef veritabani acilabildi ve bos.
    public bool TargetIsEmpty { get; init; }

    /// Ayni makinede bu kaynagi (config.ini'daki DatabaseName verisi) icin
    /// tamamlanmis bir aktarim kaydi bulundu — TargetIsEmpty'den daha baskin.
    public bool AlreadyImported { get; init; }

    public bool TargetReadFailed { get; init; }

    /// <summary>
    /// Any one trace of the old install, whether config, service or data folder, is enough to count
    /// as found.
    /// </summary>
    public bool LegacyFound => ConfigFound || ServiceInstalled || DataDirectoryFound;

    /// <summary>
    /// Import is offered only onto an empty target and never twice; a failed read of the target
    /// leaves TargetIsEmpty false, so nothing is offered.
    /// </summary>
    public bool ShouldOfferImport => LegacyFound && TargetIsEmpty && !AlreadyImported;
}
