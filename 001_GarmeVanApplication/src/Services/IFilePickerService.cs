namespace GarmeVan.Application.Services;

/// <summary>
/// Dosya kaydetme/açma/klasör seçme diyalogları için UI'dan bağımsız soyutlama.
/// </summary>
public interface IFilePickerService
{
    /// <summary>
    /// Dosya kaydetme diyaloğu.
    /// Kullanıcı iptal ederse null döner.
    /// </summary>
    string? SaveFileDialog(string filter, string defaultFileName, string? defaultFolder = null);

    /// <summary>
    /// Dosya açma diyaloğu.
    /// Kullanıcı iptal ederse null döner.
    /// </summary>
    string? OpenFileDialog(string filter);

    /// <summary>
    /// Klasör seçme diyaloğu.
    /// Kullanıcı iptal ederse null döner.
    /// </summary>
    string? SelectFolderDialog(string? defaultFolder = null);
}
