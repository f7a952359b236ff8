/*
 * Dialog that sets a PIN and turns on PIN lock mode in one step. It checks that the PIN is 4 to 6
 * digits and matches its confirmation, then saves it through the authentication service and
 * records an audit entry when an audit service was supplied. It returns DialogResult true on
 * success and false on cancel; on failure it stays open and shows the error.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Serilog;
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.Views;

public partial class QuickPinSetupDialog : Window
{
    private readonly IAuthenticationService _authService;
    /// <summary>
    /// Optional, so the dialog also works without auditing.
    /// </summary>
    private readonly IAuditService? _auditService;

    public QuickPinSetupDialog(IAuthenticationService authService, IAuditService? auditService = null)
    {
        InitializeComponent();
        _authService = authService;
        _auditService = auditService;

        Loaded += (s, e) => TxtPin.Focus();
    }

    private void TxtPin_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Filters typed input by its last character only, for example rejecting "x" and accepting
        // "7".
        e.Handled = !char.IsDigit(e.Text, e.Text.Length - 1);
    }

    private void Input_PasswordChanged(object sender, RoutedEventArgs e)
    {
        TxtError.Visibility = Visibility.Collapsed;
    }

    private async void BtnSaveAndLock_Click(object sender, RoutedEventArgs e)
    {
        // Both entries are trimmed, so surrounding spaces neither fail the length check nor cause
        // a mismatch.
        string pin = TxtPin.Password.Trim();
        string confirm = TxtPinConfirm.Password.Trim();

        // Example: "123" is too short, "1234567" is too long and "12a4" fails the all-digits
        // check. Only something like "1234" or "123456" passes.
        if (string.IsNullOrEmpty(pin) || pin.Length < 4 || pin.Length > 6 || !pin.All(char.IsDigit))
        {
            TxtError.Text = "PIN kodu yalnızca 4 ile 6 haneli rakamlardan oluşmalıdır.";
            TxtError.Visibility = Visibility.Visible;
            TxtPin.Focus();
            return;
        }

        if (pin != confirm)
        {
            TxtError.Text = "Girilen PIN kodları birbiriyle uyuşmuyor!";
            TxtError.Visibility = Visibility.Visible;
            TxtPinConfirm.Focus();
            return;
        }

        // The button stays disabled from here on so the PIN cannot be saved twice; it is
        // re-enabled only when saving fails.
        BtnSaveAndLock.IsEnabled = false;

        try
        {
            // PIN kodunu kaydet ve modu aktif yap
            await _authService.SetLockModeAsync("Pin", pin);

            // İşlemi Günlüğe (Audit Log) kaydet
            if (_auditService != null)
            {
                await _auditService.LogActionAsync("LockEnabledQuick", "AppUser", Guid.Empty, "Hızlı PIN kodu belirlendi ve kilit modu aktif edildi.");
            }

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Hızlı PIN kaydedilirken hata oluştu.");
            // The exception message is shown as-is after the fixed prefix.
            TxtError.Text = "Kaydetme hatası: " + ex.Message;
            TxtError.Visibility = Visibility.Visible;
            BtnSaveAndLock.IsEnabled = true;
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // The caller gets false, so it can tell a cancel apart from a successful save.
        DialogResult = false;
        Close();
    }
}
