/*
 * Wraps WPF message boxes for confirmations, messages, warnings and errors. It also builds a small
 * modal text-input window in code. Every method blocks the calling thread until the user closes
 * the dialog.
 */
using System.Windows;
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.Services;

public class DialogService : IDialogService
{
    public bool ShowConfirmation(string title, string message)
    {
        // No is the default button, so pressing Enter declines. Only an explicit Yes returns true.
        return System.Windows.MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    public void ShowMessage(string title, string message)
    {
        System.Windows.MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public void ShowWarning(string title, string message)
    {
        System.Windows.MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    public void ShowError(string title, string message)
    {
        System.Windows.MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public string? ShowInputPrompt(string title, string message, string defaultValue = "")
    {
        var window = new Window
        {
            Title = title,
            Width = 400,
            Height = 180,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
            Topmost = true
        };

        // Set owner if the current main window is active
        if (System.Windows.Application.Current.MainWindow != null && 
            System.Windows.Application.Current.MainWindow.IsVisible)
        {
            // Owning the prompt to a visible main window keeps it in front of that window and
            // centers it there. Otherwise it is centered on the screen.
            window.Owner = System.Windows.Application.Current.MainWindow;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(15) };
        
        var textBlock = new System.Windows.Controls.TextBlock
        {
            Text = message,
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap
        };
        
        var textBox = new System.Windows.Controls.TextBox
        {
            Text = defaultValue,
            Margin = new Thickness(0, 0, 0, 15)
        };
        
        var buttonPanel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        
        // IsDefault and IsCancel make Enter trigger OK and Escape trigger Cancel.
        var okButton = new System.Windows.Controls.Button
        {
            Content = "Tamam",
            Width = 80,
            Height = 25,
            IsDefault = true,
            Margin = new Thickness(0, 0, 10, 0)
        };
        
        var cancelButton = new System.Windows.Controls.Button
        {
            Content = "İptal",
            Width = 80,
            Height = 25,
            IsCancel = true
        };
        
        // The DialogResult set here is what ShowDialog returns below.
        okButton.Click += (s, e) => { window.DialogResult = true; window.Close(); };
        cancelButton.Click += (s, e) => { window.DialogResult = false; window.Close(); };
        
        buttonPanel.Children.Add(okButton);
        buttonPanel.Children.Add(cancelButton);
        panel.Children.Add(textBlock);
        panel.Children.Add(textBox);
        panel.Children.Add(buttonPanel);
        
        window.Content = panel;
        textBox.Focus();
        // With the default text selected, typing replaces it.
        textBox.SelectAll();
        
        var result = window.ShowDialog();
        // Only OK returns the text, which may be empty. Cancel, Escape or closing the window
        // returns null, so callers can tell an empty entry from a cancellation.
        return result == true ? textBox.Text : null;
    }
}
