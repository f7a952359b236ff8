/*
 * Code-behind for the expenses view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GarmeVan.Desktop.Views;

public partial class ExpensesView : UserControl
{
    public ExpensesView()
    {
        InitializeComponent();
    }
}
