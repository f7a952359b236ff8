/*
 * Code-behind for the about view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace GarmeVan.Desktop.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
