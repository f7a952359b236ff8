/*
 * Code-behind for the customers list control; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GarmeVan.Desktop.Views
{
    public partial class CustomersView : UserControl
    {
        public CustomersView()
        {
            InitializeComponent();
        }
    }
}
