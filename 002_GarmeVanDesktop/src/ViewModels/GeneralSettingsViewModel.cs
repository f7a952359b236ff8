/*
 * Loads the due-soon day count from the settings service into DueSoonDays, lets the view edit it,
 * and on save checks the 1 to 90 range, writes it back as text and adds an audit entry. A
 * property-change hook marks the form dirty on every change except to IsDirty and IsBusy, so load
 * and save clear IsDirty only after the values they assign have raised their notifications.
 */
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarmeVan.Application.Common;
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.ViewModels;

/// <summary>
/// General section of the settings page: how many days ahead a due date counts as "yaklaşan"
/// (the value the wizard first writes).
/// </summary>
public partial class GeneralSettingsViewModel : ObservableObject
{
    private readonly ISettingsService _settingsService;
    private readonly IAuditService _auditService;

    [ObservableProperty] private int _dueSoonDays = 7;

    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private bool _isBusy;

    public GeneralSettingsViewModel(ISettingsService settingsService, IAuditService auditService)
    {
        _settingsService = settingsService;
        _auditService = auditService;
    }

    public async Task LoadSettingsAsync()
    {
        IsBusy = true;
        try
        {
            // Assigning DueSoonDays fires the dirty hook when the value changes, which is why
            // IsDirty is reset on the next line and not before.
            DueSoonDays = await _settingsService.GetSettingAsync<int>(ApplicationSettingKeys.DueSoonDays);
            IsDirty = false;
        }
        catch (Exception ex)
        {
            // A failed load is only logged; DueSoonDays keeps its previous value, which is 7 on
            // first use.
            Serilog.Log.Error(ex, "Genel ayarlar yüklenemedi.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task SaveSettingsAsync()
    {
        if (DueSoonDays is < 1 or > 90)
        {
            MessageBox.Show("Yaklaşan vade günü 1 ile 90 arasında olmalıdır.", "Doğrulama Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        IsBusy = true;
        try
        {
            await _settingsService.SetSettingAsync(ApplicationSettingKeys.DueSoonDays, DueSoonDays.ToString());
            IsDirty = false;
            await _auditService.LogActionAsync("GeneralSettingsUpdated", "Settings", Guid.Empty, "Genel ayarlar güncellendi.");
            MessageBox.Show("Genel ayarlar başarıyla kaydedildi.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Genel ayarlar kaydedilemedi.");
            MessageBox.Show($"Kaydetme hatası: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // IsDirty and IsBusy are left out so setting them does not mark the form dirty, and
        // setting IsDirty here does not call the hook again.
        if (e.PropertyName != nameof(IsDirty) && e.PropertyName != nameof(IsBusy))
        {
            IsDirty = true;
        }
    }
}
