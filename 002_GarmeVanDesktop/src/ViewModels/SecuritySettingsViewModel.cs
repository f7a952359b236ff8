/*
 * Loads the password flag and the two lock options from the authentication service, lets the view
 * edit them and saves them back. The three password strings raise no change notifications, so
 * filling them never marks the form dirty. Saving validates first, then changes the password if
 * one was typed, stores the lock options, writes audit entries, clears the strings and re-reads
 * the password flag.
 */
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.ViewModels;

/// <summary>
/// Security section of the settings page: password change and the lock options (auto-lock
/// minutes, lock at startup). The passwords are copied in from PasswordBoxes by the view just
/// before saving and are never bound.
/// </summary>
public partial class SecuritySettingsViewModel : ObservableObject
{
    private readonly IAuthenticationService _authService;
    private readonly IAuditService _auditService;

    [ObservableProperty] private bool _isPasswordEnabled;
    [ObservableProperty] private int _autoLockMinutes;
    [ObservableProperty] private bool _requireLockAtStartup;

    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private bool _isBusy;

    public string CurrentPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
    public string ConfirmNewPassword { get; set; } = string.Empty;

    public SecuritySettingsViewModel(IAuthenticationService authService, IAuditService auditService)
    {
        _authService = authService;
        _auditService = auditService;
    }

    public async Task LoadSettingsAsync()
    {
        IsBusy = true;
        try
        {
            // The reads run one after another; if one throws, the later ones are skipped and
            // IsDirty keeps whatever the earlier assignments left, since the failure is only
            // logged.
            IsPasswordEnabled = await _authService.IsPasswordEnabledAsync();
            AutoLockMinutes = await _authService.GetAutoLockMinutesAsync();
            RequireLockAtStartup = await _authService.GetRequireLockAtStartupAsync();
            IsDirty = false;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Güvenlik ayarları yüklenemedi.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Saves the lock options and, when a new password was typed, changes the password after the
    /// current one is checked. Returns true when everything was saved.
    /// </summary>
    public async Task<bool> SaveSecurityAsync()
    {
        // An empty NewPassword means no password change; the lock options are still saved.
        var changePassword = !string.IsNullOrEmpty(NewPassword);
        if (changePassword)
        {
            if (NewPassword.Length < 6)
            {
                MessageBox.Show("Yeni parola en az 6 karakter olmalıdır.", "Doğrulama Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (NewPassword != ConfirmNewPassword)
            {
                MessageBox.Show("Yeni parolalar birbiriyle eşleşmiyor.", "Doğrulama Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // The current password is checked only when a password is already enabled, so setting
            // a first password needs no current one.
            if (IsPasswordEnabled && !await _authService.ValidatePasswordOrPinAsync(CurrentPassword))
            {
                MessageBox.Show("Mevcut parola hatalı.", "Doğrulama Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }
        // Zero is accepted; only negative minutes are rejected.
        if (AutoLockMinutes < 0)
        {
            MessageBox.Show("Otomatik kilit süresi negatif olamaz.", "Doğrulama Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        IsBusy = true;
        // There is no catch: an error from the service reaches the caller, and finally still
        // resets IsBusy.
        try
        {
            if (changePassword)
            {
                await _authService.SetPasswordAsync(NewPassword);
                await _auditService.LogActionAsync("PasswordChanged", "AppUser", null, "Giriş parolası değiştirildi.");
            }
            await _authService.SetAutoLockMinutesAsync(AutoLockMinutes);
            await _authService.SetRequireLockAtStartupAsync(RequireLockAtStartup);
            await _auditService.LogActionAsync("SecuritySettingsUpdated", "Settings", Guid.Empty, "Kilit ayarları güncellendi.");

            // Clearing NewPassword makes a later save skip the password change.
            CurrentPassword = NewPassword = ConfirmNewPassword = string.Empty;
            // Re-read after the save; IsPasswordEnabled is left out of the dirty hook, so this
            // assignment does not mark the form dirty.
            IsPasswordEnabled = await _authService.IsPasswordEnabledAsync();
            IsDirty = false;
            MessageBox.Show("Güvenlik ayarları başarıyla kaydedildi.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // IsPasswordEnabled is left out with IsDirty and IsBusy because this class assigns it only
        // from the service.
        if (e.PropertyName is not (nameof(IsDirty) or nameof(IsBusy) or nameof(IsPasswordEnabled)))
        {
            IsDirty = true;
        }
    }
}
