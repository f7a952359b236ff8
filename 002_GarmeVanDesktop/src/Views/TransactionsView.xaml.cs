/*
 * Code-behind for a user control that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace GarmeVan.Desktop.Views;

public partial class TransactionsView : UserControl
{
    public TransactionsView()
    {
        InitializeComponent();
    }
}
