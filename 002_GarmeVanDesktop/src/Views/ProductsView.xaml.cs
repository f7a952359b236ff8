/*
 * Loads the product list layout and lets the Enter key in the barcode box trigger the view model's
 * barcode search.
 */
using System.Windows.Controls;
using System.Windows.Input;
using GarmeVan.Desktop.ViewModels;

namespace GarmeVan.Desktop.Views;

public partial class ProductsView : UserControl
{
    public ProductsView()
    {
        InitializeComponent();
    }

    private void TxtBarcode_KeyDown(object sender, KeyEventArgs e)
    {
        // Only a ProductsViewModel DataContext is handled, and the command runs only when
        // CanExecute allows it; otherwise Enter does nothing here.
        if (e.Key == Key.Enter && DataContext is ProductsViewModel viewModel)
        {
            if (viewModel.SearchByBarcodeCommand.CanExecute(null))
            {
                viewModel.SearchByBarcodeCommand.Execute(null);
            }
        }
    }
}
