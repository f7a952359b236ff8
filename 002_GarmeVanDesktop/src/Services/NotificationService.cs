/*
 * Shows short toast messages near the bottom-right corner of the screen, colored by severity. Each
 * public method passes a background and a text color to ShowToast. ShowToast builds a borderless,
 * topmost window on the UI thread and closes it with a three-second DispatcherTimer. Toasts are
 * independent of each other, so several calls stack their windows at the same spot.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.Services;

public class NotificationService : INotificationService
{
    public void ShowSuccess(string message)
    {
        ShowToast(message, "#15803D", "#FFFFFF");
    }

    public void ShowInfo(string message)
    {
        ShowToast(message, "#0B2E6B", "#FFFFFF");
    }

    public void ShowWarning(string message)
    {
        ShowToast(message, "#D97706", "#FFFFFF");
    }

    public void ShowError(string message)
    {
        ShowToast(message, "#B91C1C", "#FFFFFF");
    }

    private void ShowToast(string message, string bgHex, string fgHex)
    {
        // Invoke lets callers on any thread show a toast. On the UI thread the lambda runs
        // directly.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var converter = new BrushConverter();
            var bgBrush = (Brush?)converter.ConvertFromString(bgHex) ?? Brushes.Navy;
            var fgBrush = (Brush?)converter.ConvertFromString(fgHex) ?? Brushes.White;

            // AllowsTransparency requires WindowStyle.None. With the transparent background, only
            // the rounded border and its shadow are visible.
            Window toastWindow = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                SizeToContent = SizeToContent.WidthAndHeight,
                Topmost = true,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                ResizeMode = ResizeMode.NoResize
            };

            var border = new Border
            {
                Background = bgBrush,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(20, 12, 20, 12),
                Margin = new Thickness(10),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    Direction = 315,
                    ShadowDepth = 3,
                    Opacity = 0.2
                }
            };

            var textBlock = new TextBlock
            {
                Text = message,
                Foreground = fgBrush,
                FontFamily = new FontFamily("Segoe UI"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 300
            };

            border.Child = textBlock;
            toastWindow.Content = border;

            // Position at bottom right
            var workArea = SystemParameters.WorkArea;
            // Example: with the work area's right edge at 1920, Left is 1580. A full-width toast
            // measures 300 text plus 40 padding plus 20 margin, which is about 360 px.
            toastWindow.Left = workArea.Right - 340; // roughly based on 300 max width + padding
            toastWindow.Top = workArea.Bottom - 100;

            toastWindow.Show();

            // Timer to close after 3 seconds
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };

            // The closure holds both the window and the timer. Stopping the timer after the first
            // tick keeps it from firing again, and the catch ignores a window that is already
            // closed.
            timer.Tick += (s, e) =>
            {
                try
                {
                    toastWindow.Close();
                }
                catch
                {
                    // Ignore errors if already closed
                }
                timer.Stop();
            };

            timer.Start();
        });
    }
}
