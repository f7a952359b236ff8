/*
 * Opens or prints a PDF by handing its path to the Windows shell. It returns a completed task that
 * is true when starting the process did not throw.
 */
using System.Diagnostics;
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.Services;

public class PrintService : IPrintService
{
    public Task<bool> OpenPdfAsync(string pdfPath, CancellationToken cancellationToken = default)
    {
        try
        {
            // With UseShellExecute, the OS picks the application registered for the file. A
            // missing file or a missing association throws, which yields false.
            Process.Start(new ProcessStartInfo
            {
                FileName = pdfPath,
                UseShellExecute = true
            });
            return Task.FromResult(true);
        }
        catch (Exception)
        {
            return Task.FromResult(false);
        }
    }

    public Task<bool> PrintPdfAsync(string pdfPath, CancellationToken cancellationToken = default)
    {
        try
        {
            // Open the print dialog or trigger print verb via shell
            Process.Start(new ProcessStartInfo
            {
                FileName = pdfPath,
                Verb = "print",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = true
            });
            return Task.FromResult(true);
        }
        catch (Exception)
        {
            // Fallback: open the file normally so the OS can handle it
            return OpenPdfAsync(pdfPath, cancellationToken);
        }
    }
}
