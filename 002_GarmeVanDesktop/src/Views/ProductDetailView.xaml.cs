/*
 * Code-behind for the product detail view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GarmeVan.Desktop.Views;

public partial class ProductDetailView : UserControl
{
    public ProductDetailView()
    {
        InitializeComponent();
    }
}
