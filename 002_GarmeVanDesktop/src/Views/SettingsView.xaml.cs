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
    }

    private async void SettingsView_Loaded(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is SettingsViewModel vm)
        {
            // InitializeAsync runs only when the DataContext is already a SettingsViewModel by the
            // time Loaded fires; otherwise nothing is loaded.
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
