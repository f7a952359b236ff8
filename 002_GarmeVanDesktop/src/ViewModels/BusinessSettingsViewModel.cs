/*
 * Backs a form for editing the business profile, which includes an optional logo image.
 * LoadSettingsAsync copies the stored profile into bindable fields and keeps the entity in
 * _originalProfile. SaveSettingsAsync validates the fields, writes them back onto that same
 * entity, saves it, notifies the static OnBusinessNameSaved subscriber and records an audit entry.
 * SelectLogo copies the chosen image into an Assets folder and stores the copy's path. The
 * OnPropertyChanged override sets IsDirty whenever a field other than IsDirty or IsBusy changes.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Application.Common;

namespace GarmeVan.Desktop.ViewModels
{
    public partial class BusinessSettingsViewModel : ObservableObject
    {
        private readonly ISettingsService _settingsService;
        private readonly IAuditService _auditService;
        /// <summary>
        /// Holds the last loaded or saved entity; it is null until a load returns a profile, and in
        /// that case saving creates a new BusinessProfile.
        /// </summary>
        private BusinessProfile? _originalProfile;

        /// <summary>
        /// Static, so every instance shares one subscriber; it is called with the trimmed business
        /// name only after a save succeeds.
        /// </summary>
        public static Action<string>? OnBusinessNameSaved;

        [ObservableProperty]
        private string _businessName = string.Empty;

        [ObservableProperty]
        private string _ownerName = string.Empty;

        [ObservableProperty]
        private string _phone = string.Empty;

        [ObservableProperty]
        private string _email = string.Empty;

        [ObservableProperty]
        private string _address = string.Empty;

        [ObservableProperty]
        private string _taxOffice = string.Empty;

        [ObservableProperty]
        private string _taxNumber = string.Empty;

        [ObservableProperty]
        private string? _logoPath;

        [ObservableProperty]
        private string _currencyCode = "TRY";

        /// <summary>
        /// The generated setter raises a change only when the value actually differs, so assigning
        /// the same text again leaves the flag as it is.
        /// </summary>
        [ObservableProperty]
        private bool _isDirty;

        [ObservableProperty]
        private bool _isBusy;

        public BusinessSettingsViewModel(ISettingsService settingsService, IAuditService auditService)
        {
            _settingsService = settingsService;
            _auditService = auditService;
        }

        public async Task LoadSettingsAsync()
        {
            IsBusy = true;
            try
            {
                _originalProfile = await _settingsService.GetBusinessProfileAsync();

                if (_originalProfile != null)
                {
                    BusinessName = _originalProfile.BusinessName;
                    OwnerName = _originalProfile.OwnerName ?? string.Empty;
                    Phone = _originalProfile.Phone ?? string.Empty;
                    Email = _originalProfile.Email ?? string.Empty;
                    Address = _originalProfile.Address ?? string.Empty;
                    TaxOffice = _originalProfile.TaxOffice ?? string.Empty;
                    TaxNumber = _originalProfile.TaxNumber ?? string.Empty;
                    LogoPath = _originalProfile.LogoPath;
                    // A stored null currency falls back to "TRY", matching the field's default
                    // value.
                    CurrencyCode = _originalProfile.CurrencyCode ?? "TRY";
                }

                // Each assignment above went through OnPropertyChanged and set IsDirty, so the
                // flag is cleared afterwards so that loaded data counts as unchanged.
                IsDirty = false;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "İşletme ayarları yüklenemedi.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private void SelectLogo()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Resim Dosyaları (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    string sourcePath = dialog.FileName;
                    // The extension is lowercased, so "LOGO.PNG" yields ".png" and passes the
                    // check below.
                    string ext = Path.GetExtension(sourcePath).ToLower();
                    
                    // The extension is checked again here because the dialog filter only limits
                    // which files are listed and does not bind the result.
                    if (ext != ".png" && ext != ".jpg" && ext != ".jpeg")
                    {
                        MessageBox.Show("Sadece PNG, JPG veya JPEG uzantılı logolar kabul edilmektedir.", "Geçersiz Dosya Türü", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // AppPaths.Root üzerinden Assets dizini oluşturalım
                    string targetDir = Path.Combine(AppPaths.Root, "Assets");
                    Directory.CreateDirectory(targetDir);

                    // The "N" format writes the GUID as 32 hex digits without hyphens, giving a
                    // name like logo_<32 hex>.png, so each pick gets a new file and earlier logo
                    // copies stay on disk.
                    string fileName = $"logo_{Guid.NewGuid():N}{ext}";
                    string targetPath = Path.Combine(targetDir, fileName);

                    File.Copy(sourcePath, targetPath, overwrite: true);

                    // The stored path points at the copy inside the Assets folder, not at the file
                    // the user picked.
                    LogoPath = targetPath;
                    IsDirty = true;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Logo kopyalanırken hata oluştu.");
                    MessageBox.Show("Logo yüklenemedi: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        [RelayCommand]
        private void RemoveLogo()
        {
            LogoPath = null;
            IsDirty = true;
        }

        [RelayCommand]
        public async Task SaveSettingsAsync()
        {
            // Validation runs before IsBusy is set, so a rejected save never toggles the busy
            // state.
            if (string.IsNullOrWhiteSpace(BusinessName))
            {
                MessageBox.Show("İşletme adı alanı boş bırakılamaz.", "Doğrulama Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!string.IsNullOrWhiteSpace(Email))
            {
                var pattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
                if (!System.Text.RegularExpressions.Regex.IsMatch(Email, pattern))
                {
                    MessageBox.Show("Lütfen geçerli bir e-posta adresi girin.", "Doğrulama Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            IsBusy = true;
            try
            {
                // The fields are written onto the loaded entity in place, so they stay changed on
                // it even if the save call throws.
                var profile = _originalProfile ?? new BusinessProfile();
                profile.BusinessName = BusinessName.Trim();
                profile.OwnerName = OwnerName.Trim();
                profile.Phone = Phone.Trim();
                profile.Email = Email.Trim();
                profile.Address = Address.Trim();
                profile.TaxOffice = TaxOffice.Trim();
                profile.TaxNumber = TaxNumber.Trim();
                profile.LogoPath = LogoPath;
                // The saved currency is always "TRY", whatever the CurrencyCode property holds.
                profile.CurrencyCode = "TRY";

                await _settingsService.SaveBusinessProfileAsync(profile);
                _originalProfile = profile;
                IsDirty = false;

                OnBusinessNameSaved?.Invoke(profile.BusinessName);

                // If audit logging throws, the catch below reports an error even though the
                // profile has already been saved and IsDirty cleared.
                await _auditService.LogActionAsync(
                    "BusinessProfileUpdated",
                    "BusinessProfile",
                    profile.Id,
                    "İşletme bilgileri güncellendi."
                );

                MessageBox.Show("İşletme ayarları başarıyla kaydedildi.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "İşletme ayarları kaydedilemedi.");
                MessageBox.Show("Kaydetme hatası: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // IsDirty is excluded because setting it raises this method again. IsBusy is excluded
            // so that loading and saving do not count as edits.
            if (e.PropertyName != nameof(IsDirty) && e.PropertyName != nameof(IsBusy))
            {
                IsDirty = true;
            }
        }
    }
}
