/*
 * Code-behind for the reports screen that only loads its XAML layout.
 */
using System.Windows.Controls;
using GarmeVan.Desktop.ViewModels;

namespace GarmeVan.Desktop.Views;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
    }
}
