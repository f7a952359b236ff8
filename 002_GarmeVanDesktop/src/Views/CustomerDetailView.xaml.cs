/*
 * Code-behind for the customer detail control; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GarmeVan.Desktop.Views
{
    public partial class CustomerDetailView : UserControl
    {
        public CustomerDetailView()
        {
            InitializeComponent();
        }
    }
}
