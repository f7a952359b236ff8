/*
 * Shows the Win32 save, open and folder dialogs and returns the chosen path, or null when the user
 * cancels.
 */
using Microsoft.Win32;
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.Services;

public class FilePickerService : IFilePickerService
{
    public string? SaveFileDialog(string filter, string defaultFileName, string? defaultFolder = null)
    {
        var dialog = new SaveFileDialog
        {
            Filter = filter,
            FileName = defaultFileName,
            InitialDirectory = defaultFolder ?? string.Empty
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? OpenFileDialog(string filter)
    {
        var dialog = new OpenFileDialog
        {
            Filter = filter
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? SelectFolderDialog(string? defaultFolder = null)
    {
        // Multiselect is off, so reading the single FolderName is enough.
        var dialog = new OpenFolderDialog
        {
            InitialDirectory = defaultFolder ?? string.Empty,
            Multiselect = false
        };

        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
