namespace GarmeVan.Application.Services;

/// <summary>
/// Bir satir reddi rapor icin taşınan yapı.
/// </summary>
public sealed record ImportRowError(int RowNumber, string Message);

/// <summary>
/// Toplu müşteri import sonucu.
/// </summary>
public sealed record ImportCustomersResult(
    int TotalRows,
    int SuccessCount,
    int FailureCount,
    List<ImportRowError> Errors);
