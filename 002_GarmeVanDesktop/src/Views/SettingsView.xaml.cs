using System;
using System.Windows;
using System.Windows.Controls;
using Serilog;
using GarmeVan.Desktop.ViewModels;

namespace GarmeVan.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        this.Loaded += SettingsView_Loaded;
        // Settings shown again keeps this view (same DataTemplate) with a new view model, and Loaded does not fire.
        this.DataContextChanged += (_, _) => { if (IsLoaded) SettingsView_Loaded(this, new RoutedEventArgs()); };
    }

    private SettingsViewModel? _initializedViewModel;

    private async void SettingsView_Loaded(object sender, RoutedEventArgs e)
    {
        // Each SettingsViewModel shown is initialised once.
        if (this.DataContext is SettingsViewModel vm && vm != _initializedViewModel)
        {
            _initializedViewModel = vm;
            await vm.InitializeAsync();
        }
    }

    private async void BtnSaveSyncKey_Click(object sender, RoutedEventArgs e)
    {
        // Secret SADECE PasswordBox'tan okunur — ViewModel'de PasswordBox referansı asla tutulmaz.
        if (this.DataContext is SettingsViewModel vm)
        {
            // The secret is passed straight from the PasswordBox; the box is cleared only on
            // success so the user can retry after a failure.
            var saved = await vm.Sync.SaveAndSyncAsync(TxtSyncSecret.Password);
            if (saved)
            {
                // Kaydettikten hemen sonra kutuyu temizle (dispose edilemez, string'i nullify edemez ama en azından clear).
                TxtSyncSecret.Clear();
            }
        }
    }

    /// <summary>
    /// This is an async void handler, so the catch keeps a failed save from escaping as an
    /// unhandled exception.
    /// </summary>
    private async void BtnSaveSecurity_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (this.DataContext is SettingsViewModel vm)
            {
                // Şifreler SADECE PasswordBox'tan okunur — ViewModel'de PasswordBox referansı asla tutulmaz.
                vm.Security.CurrentPassword = CurrentPasswordBox.Password;
                vm.Security.NewPassword = NewPasswordBox.Password;
                vm.Security.ConfirmNewPassword = ConfirmNewPasswordBox.Password;

                var saved = await vm.Security.SaveSecurityAsync();
                if (saved)
                {
                    // Kaydettikten hemen sonra kutuları temizle.
                    CurrentPasswordBox.Clear();
                    NewPasswordBox.Clear();
                    ConfirmNewPasswordBox.Clear();
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Güvenlik ayarları ekranında beklenmeyen hata oluştu.");
            MessageBox.Show($"Güvenlik ayarları kaydedilemedi: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
