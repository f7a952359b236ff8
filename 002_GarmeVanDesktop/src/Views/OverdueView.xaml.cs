/*
 * Code-behind for the overdue view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GarmeVan.Desktop.Views;

public partial class OverdueView : UserControl
{
    public OverdueView()
    {
        InitializeComponent();
    }
}
