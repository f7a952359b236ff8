namespace GarmeVan.Application.Services;

/// <summary>
/// PDF yazdırma ve açma için UI'dan bağımsız soyutlama.
/// </summary>
public interface IPrintService
{
    /// <summary>
    /// Returns true when the PDF was sent to the printer.
    /// </summary>
    Task<bool> PrintPdfAsync(string pdfPath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns true when the PDF was opened.
    /// </summary>
    Task<bool> OpenPdfAsync(string pdfPath, CancellationToken cancellationToken = default);
}
