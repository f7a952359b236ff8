/*
 * Window showing shutdown progress, with an optional status text that replaces the XAML default.
 */
using System.Windows;

namespace GarmeVan.Desktop.Views;

public partial class ShutdownProgressWindow : Window
{
    public ShutdownProgressWindow(string? statusMessage = null)
    {
        InitializeComponent();

        if (statusMessage != null)
        {
            TxtStatusMessage.Text = statusMessage;
        }
    }
}
