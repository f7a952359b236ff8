/*
 * Handles the main window's lock screen and its shutdown. Mouse and keyboard preview events report
 * activity to the activity service. When the view model's IsAppLocked changes to true, the overlay
 * PIN box is cleared and focused. Unlock attempts from Enter or the button go through one guarded
 * method into the view model, and the keypad buttons edit the same PasswordBox. The first close
 * request is cancelled, shutdown sync and then backup run, and the window closes itself again
 * before shutting the application down.
 */
using System.Windows;
using GarmeVan.Application.Services;
using GarmeVan.Desktop.ViewModels;

namespace GarmeVan.Desktop;

public partial class MainWindow : Window
{
    private readonly IApplicationShutdownService _shutdownService;
    private readonly IUserActivityService _activityService;
    /// <summary>
    /// Set only after sync and backup finish, so the second Close made by OnClosing is let through
    /// instead of starting the shutdown work again.
    /// </summary>
    private bool _isShutdownCompleted;
    /// <summary>
    /// True while sync and backup are running; any close request during that time is cancelled.
    /// </summary>
    private bool _isShutdownInProgress;
    /// <summary>
    /// Stops a second unlock attempt while one is still awaiting the view model, for example Enter
    /// and the button used in quick succession.
    /// </summary>
    private bool _isUnlocking;

    public MainWindow(MainViewModel viewModel, IApplicationShutdownService shutdownService, IUserActivityService activityService)
    {
        InitializeComponent();
        DataContext = viewModel;
        _shutdownService = shutdownService;
        _activityService = activityService;

        Closing += OnClosing;

        PreviewMouseMove += MainWindow_PreviewMouseMove;
        PreviewMouseDown += MainWindow_PreviewMouseDown;
        PreviewKeyDown += MainWindow_PreviewKeyDown;

        // ViewModel'in kilit durumunu dinleyerek PIN kutusunu klavyeyle asenkron focusla
        viewModel.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.IsAppLocked) && viewModel.IsAppLocked)
            {
                // Queued at Input priority rather than run inline, so the clear and focus happen
                // after this change notification returns; a change to unlocked does nothing here.
                Dispatcher.InvokeAsync(() =>
                {
                    OverlayPinBox.Clear();
                    OverlayPinBox.Focus();
                }, System.Windows.Threading.DispatcherPriority.Input);
            }
        };
    }

    private void MainWindow_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _activityService.ReportActivity();
    }

    private void MainWindow_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _activityService.ReportActivity();
    }

    private void MainWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        _activityService.ReportActivity();
    }

    private void OverlayPinBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Only the last character of the composed text is checked; a non-digit marks the event
        // handled so the PasswordBox never receives it.
        char ch = e.Text[e.Text.Length - 1];
        e.Handled = !char.IsDigit(ch);
    }

    private void OverlayPinBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Yazmaya başladığı an varsa önceki PIN kilit hatasını (validation hatasını) silelim
        if (DataContext is MainViewModel viewModel)
        {
            viewModel.HasLockError = false;
        }
    }

    private async void OverlayPinBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            e.Handled = true;
            await ExecuteUnlockAsync();
        }
    }

    private async void BtnUnlock_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteUnlockAsync();
    }

    private async Task ExecuteUnlockAsync()
    {
        // A call that arrives while another unlock is in progress returns at once; finally
        // restores the flag and the button even if the view model throws.
        if (_isUnlocking) return;
        _isUnlocking = true;
        BtnUnlock.IsEnabled = false;
        try
        {
            if (DataContext is MainViewModel viewModel)
            {
                string pin = OverlayPinBox.Password;
                // The entered PIN is wiped on both success and failure; only a failure puts focus
                // back for another try.
                if (await viewModel.UnlockWithPinAsync(pin))
                {
                    OverlayPinBox.Clear();
                }
                else
                {
                    OverlayPinBox.Clear();
                    OverlayPinBox.Focus();
                }
            }
        }
        finally
        {
            BtnUnlock.IsEnabled = true;
            _isUnlocking = false;
        }
    }

    private void BtnKeypad_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button btn && btn.Content is string digit)
        {
            // Keypad entry stops at 6 characters: with "123456" present, a further click is
            // ignored; typed input is not capped here.
            if (OverlayPinBox.Password.Length < 6)
            {
                OverlayPinBox.Password += digit;
            }
        }
    }

    private void BtnKeypadClear_Click(object sender, RoutedEventArgs e)
    {
        OverlayPinBox.Clear();
        OverlayPinBox.Focus();
    }

    private void BtnKeypadBackspace_Click(object sender, RoutedEventArgs e)
    {
        string current = OverlayPinBox.Password;
        // Drops the last character, e.g. "1234" becomes "123"; an empty box is left as it is but
        // still gets focus back.
        if (current.Length > 0)
        {
            OverlayPinBox.Password = current.Substring(0, current.Length - 1);
        }
        OverlayPinBox.Focus();
    }

    private async void BtnSaveNewPin_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            string newPin = OverlayNewPinBox.Password;
            string confirmPin = OverlayConfirmPinBox.Password;

            // Mismatched entries set the view model's error state and return without calling
            // SaveNewPinAsync.
            if (newPin != confirmPin)
            {
                viewModel.HasLockError = true;
                viewModel.LockErrorMessage = "Girilen PIN kodları uyuşmuyor!";
                return;
            }

            // After a successful save, both new-PIN boxes are cleared and focus moves to the
            // unlock PIN box; after a failure, they keep their contents.
            if (await viewModel.SaveNewPinAsync(newPin))
            {
                OverlayNewPinBox.Clear();
                OverlayConfirmPinBox.Clear();
                OverlayPinBox.Focus();
            }
        }
    }

    private void BtnExitApp_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_isShutdownCompleted)
        {
            return;
        }

        if (_isShutdownInProgress)
        {
            e.Cancel = true;
            return;
        }

        // Cancel must be set before the first await, because the event reads it when the handler
        // yields; set later, it would let the window close during shutdown. Disabling the window
        // blocks input meanwhile.
        e.Cancel = true;
        _isShutdownInProgress = true;
        IsEnabled = false;

        try
        {
            // Sync and backup run in order; a failed sync is only logged and does not stop the
            // backup, and a failed backup is likewise only logged.
            await _shutdownService.ExecuteShutdownSyncAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Kapanış senkronizasyon süreci başarısız oldu.");
        }

        try
        {
            await _shutdownService.ExecuteShutdownBackupAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Kapanış yedekleme süreci başarısız oldu.");
        }

        // Set before Close so that re-entering OnClosing returns at once and the close goes
        // through; Shutdown then ends the application.
        _isShutdownCompleted = true;
        Close();
        System.Windows.Application.Current.Shutdown();
    }
}
