/*
 * Shows the outcome of a customer import in a window. It gives a one-line summary of total,
 * successful and rejected rows, and lists per-row errors in a grid. When there are no errors, it
 * swaps the grid for a no-errors message.
 */
using System.Windows;
using System.Windows.Controls;
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.Views;

public partial class ImportResultDialog : Window
{
    public ImportResultDialog(ImportCustomersResult result)
    {
        InitializeComponent();

        // A zero row count selects the empty-file message, whatever the success and failure counts
        // hold.
        TxtSummary.Text = result.TotalRows == 0
            ? "Dosyada işlenecek satır bulunamadı."
            : $"{result.TotalRows} satırdan {result.SuccessCount}'i başarıyla aktarıldı, {result.FailureCount} satır reddedildi.";

        if (result.Errors.Count > 0)
        {
            ErrorsGrid.ItemsSource = result.Errors;
        }
        else
        {
            ErrorsGrid.Visibility = Visibility.Collapsed;
            TxtNoErrors.Visibility = Visibility.Visible;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
