/*
 * A WPF setup wizard that walks the user through tab pages, checks the database, saves the
 * first-run settings and then relaunches the application. Next and Back move `_currentStepIndex`
 * and keep `TabWizard.SelectedIndex` in step with it, and `UpdateStepState` then refreshes the
 * title, the buttons and the summary. Reaching step 5 applies pending migrations and tests the
 * connection, and the result in `_dbConnectedSuccessfully` decides whether Next is enabled there.
 * Pressing Next on the last tab saves the profile, the password and the backup settings, re-reads
 * the profile as a check, then starts a new process and shuts this one down. The phone and tax
 * number boxes accept only digits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using GarmeVan.Application.Common;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Desktop.Views;

public partial class WizardWindow : Window
{
    /// <summary>
    /// Resolved once in the constructor; only `DatabasePath` is read, to fill the summary text.
    /// </summary>
    private readonly DbConnectionStringProvider _connectionStringProvider;
    private readonly IFilePickerService _filePickerService;

    /// <summary>
    /// These three stay unset until a scope is created in `TestDatabaseConnectionAsync` or
    /// `CompleteWizardSetupAsync`, and each of those calls overwrites them.
    /// </summary>
    private ISettingsService _settingsService = null!;
    private IAuthenticationService _authService = null!;
    private IDatabaseHealthService _healthService = null!;

    /// <summary>
    /// Changed only by the Next and Back handlers, each of which then sets
    /// `TabWizard.SelectedIndex` and calls `UpdateStepState`.
    /// </summary>
    private int _currentStepIndex = 0;
    private bool _dbConnectedSuccessfully = false;
    /// <summary>
    /// Stops a second completion from starting, since the `async void` click handler can fire again
    /// while the save is still awaiting.
    /// </summary>
    private bool _isCompletingSetup;

    public WizardWindow()
    {
        InitializeComponent();
        // Typed text goes through the `PreviewTextInput` handlers, but a paste goes around them,
        // so paste has its own digit check.
        DataObject.AddPastingHandler(TxtPhone, Phone_Pasting);
        DataObject.AddPastingHandler(TxtTaxNumber, Numeric_Pasting);

        // Taken from the root provider rather than a scope, because these are kept for the whole
        // life of the window.
        _connectionStringProvider = App.Services.GetRequiredService<DbConnectionStringProvider>();
        _filePickerService = App.Services.GetRequiredService<IFilePickerService>();

        // Varsayılan yedekleme dizini
        // Prefilled so a user who never presses Browse still has a backup folder saved.
        TxtBackupFolder.Text = AppPaths.DefaultBackupFolder;

        RadioUseLock.Checked += (s, e) => PanelPasswordSetup.Visibility = Visibility.Visible;
        RadioNoLock.Checked += (s, e) => PanelPasswordSetup.Visibility = Visibility.Collapsed;

        // Sets up step 0, which hides Back and labels Next "İleri".
        UpdateStepState();
    }

    private void Phone_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Setting `Handled` to true blocks the input, so "7" gets through and "7a" is rejected;
        // empty text passes because `All` on an empty string is true.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void Phone_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Cancels the whole paste rather than removing bad characters, so "0532 123" is rejected
        // because of its space.
        if (!e.DataObject.GetDataPresent(DataFormats.Text) ||
            e.DataObject.GetData(DataFormats.Text) is not string pastedText ||
            pastedText.Any(character => !char.IsDigit(character)))
        {
            e.CancelCommand();
        }
    }

    private void Numeric_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Has the same effect as the `All` check in `Phone_PreviewTextInput`, written with `Any`
        // instead.
        e.Handled = e.Text.Any(character => !char.IsDigit(character));
    }

    private void Numeric_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(DataFormats.Text) ||
            e.DataObject.GetData(DataFormats.Text) is not string pastedText ||
            pastedText.Any(character => !char.IsDigit(character)))
        {
            e.CancelCommand();
        }
    }

    // --- Navigasyon Eventleri ---
    private void BtnBrowseBackup_Click(object sender, RoutedEventArgs e)
    {
        // The current text is passed as the starting folder, and a null or empty result (a
        // cancelled dialog) leaves the earlier value in place.
        var selectedDir = _filePickerService.SelectFolderDialog(TxtBackupFolder.Text);
        if (!string.IsNullOrEmpty(selectedDir))
        {
            TxtBackupFolder.Text = selectedDir;
        }
    }

    private async void BtnNext_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateCurrentStep())
        {
            return;
        }

        // With six tabs the last index is 5, so Next on the summary tab runs completion instead of
        // moving forward.
        if (_currentStepIndex < TabWizard.Items.Count - 1)
        {
            _currentStepIndex++;
            TabWizard.SelectedIndex = _currentStepIndex;
            UpdateStepState();

            // 5. Adım: DB Kontrolü Adımına gelince dosya erişilebilirliğini test et
            if (_currentStepIndex == 5)
            {
                // `UpdateStepState` has already set Next from the previous result; the test clears
                // that result and sets it again.
                await TestDatabaseConnectionAsync();
            }
        }
        else
        {
            // 6. Adım: Son Kayıt ve Başlat
            await CompleteWizardSetupAsync();
        }
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        if (_currentStepIndex > 0)
        {
            _currentStepIndex--;
            TabWizard.SelectedIndex = _currentStepIndex;
            UpdateStepState();
        }
    }

    private void UpdateStepState()
    {
        // The titles match tab indexes 0 to 5, and any other index gets the general wizard title.
        TxtStepTitle.Text = _currentStepIndex switch
        {
            0 => "Hoş Geldiniz",
            1 => "Hızlı Kullanım Rehberi",
            2 => "İşletme Bilgileri",
            3 => "Güvenlik Kilidi Ayarı",
            4 => "Yedekleme Tercihi",
            5 => "Özet & Başlat",
            _ => "Kurulum Sihirbazı"
        };

        BtnBack.Visibility = _currentStepIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Next is relabelled "Kurulumu Tamamla" only on the last tab.
        BtnNext.Content = _currentStepIndex == TabWizard.Items.Count - 1 ? "Kurulumu Tamamla" : "İleri";

        // The summary is rebuilt each time step 5 is shown, so edits made after going back appear
        // there.
        if (_currentStepIndex == 5)
        {
            TxtSummaryBusiness.Text = $"İşletme: {TxtBusinessName.Text}";
            TxtSummaryLock.Text = $"Uygulama Kilidi: {(RadioUseLock.IsChecked == true ? "Etkin" : "Devre Dışı")}";
            TxtSummaryBackup.Text = $"Yedekleme Dizini: {TxtBackupFolder.Text}";
            TxtSummaryDatabase.Text = $"Veritabanı: {_connectionStringProvider.DatabasePath}";

            // Next on the summary tab stays disabled until the database check has succeeded.
            BtnNext.IsEnabled = _dbConnectedSuccessfully;
        }
        else
        {
            BtnNext.IsEnabled = true;
        }
    }

    private bool ValidateCurrentStep()
    {
        // Only steps 2 and 3 have rules; every other step passes.
        switch (_currentStepIndex)
        {
            case 2: // İşletme Bilgileri
                if (string.IsNullOrWhiteSpace(TxtBusinessName.Text))
                {
                    MessageBox.Show("Lütfen İşletme Adı alanını doldurun.", "Doğrulama Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                break;

            case 3: // Güvenlik Parolası
                if (RadioUseLock.IsChecked == true)
                {
                    var pass = TxtSetupPassword.Password;
                    var confirm = TxtSetupPasswordConfirm.Password;
                    // A five-character password such as "abc12" is rejected, and so is one made
                    // only of spaces, whatever its length.
                    if (string.IsNullOrWhiteSpace(pass) || pass.Length < 6)
                    {
                        MessageBox.Show("Giriş parolası en az 6 karakter olmalıdır.", "Doğrulama Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                    // Compares the two strings exactly, character for character.
                    if (pass != confirm)
                    {
                        MessageBox.Show("Girdiğiniz parolalar birbiriyle eşleşmiyor.", "Doğrulama Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                }
                break;
        }

        return true;
    }

    private async Task TestDatabaseConnectionAsync()
    {
        // Reset first, so a retry that fails leaves Next disabled.
        _dbConnectedSuccessfully = false;
        BtnNext.IsEnabled = false;
        TxtDbStatus.Text = "Veritabanı denetleniyor...";
        TxtDbStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#2563EB");

        try
        {
            // The scope and its services are disposed when this method returns.
            using var scope = App.Services.CreateScope();
            _healthService = scope.ServiceProvider.GetRequiredService<IDatabaseHealthService>();

            // Migrations run before the connection test, and an exception from either goes to the
            // catch, which leaves the flag false.
            await _healthService.ApplyPendingMigrationsAsync();
            var isConnected = await _healthService.IsDatabaseConnectedAsync();
            if (isConnected)
            {
                TxtDbStatus.Text = "Veritabanı hazır.";
                TxtDbStatus.Foreground = System.Windows.Media.Brushes.Green;
                _dbConnectedSuccessfully = true;
                BtnNext.IsEnabled = true;
            }
            else
            {
                TxtDbStatus.Text = "Veritabanı dosyası açılamadı. Ayrıntı için hata günlüğüne bakın.";
                TxtDbStatus.Foreground = System.Windows.Media.Brushes.Red;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Kurulum sihirbazı veritabanını hazırlayamadı.");
            TxtDbStatus.Text = $"Veritabanı hazırlanamadı: {ex.Message}";
            TxtDbStatus.Foreground = System.Windows.Media.Brushes.Red;
        }
    }

    private async Task CompleteWizardSetupAsync()
    {
        if (_isCompletingSetup)
        {
            return;
        }

        _isCompletingSetup = true;
        try
        {
            // Next is disabled while saving and is enabled again only in the catch.
            BtnNext.IsEnabled = false;
            TxtDbStatus.Text = "Veritabanı şeması hazırlanıyor...";

            Log.Information("Sihirbaz ayarları kaydediliyor.");
            // The scope is disposed before the process restart below.
            using (var scope = App.Services.CreateScope())
            {
                _healthService = scope.ServiceProvider.GetRequiredService<IDatabaseHealthService>();
                _settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                _authService = scope.ServiceProvider.GetRequiredService<IAuthenticationService>();

                // 1. İşletme Profilini Kaydet
                var profile = new BusinessProfile
                {
                    Id = Guid.NewGuid(),
                    BusinessName = TxtBusinessName.Text.Trim(),
                    OwnerName = TxtOwnerName.Text.Trim(),
                    Phone = TxtPhone.Text.Trim(),
                    Email = TxtEmail.Text.Trim(),
                    Address = TxtAddress.Text.Trim(),
                    TaxOffice = TxtTaxOffice.Text.Trim(),
                    TaxNumber = TxtTaxNumber.Text.Trim(),
                    CurrencyCode = "TRY",
                    CreatedAt = DateTimeOffset.UtcNow
                };
                // Text fields are trimmed, the currency is always "TRY", and each call creates a
                // new `Id`.
                await _settingsService.SaveBusinessProfileAsync(profile);

                // 2. Parola Ayarı
                if (RadioUseLock.IsChecked == true)
                {
                    await _authService.SetPasswordAsync(TxtSetupPassword.Password);
                }
                else
                {
                    await _authService.SetPasswordAsync(null); // Parolasız çalıştır
                }

                // 3. Yedekleme Ayarları
                bool isBackupEnabled = ChkAutoBackup.IsChecked == true;
                // Both backup flags follow the one checkbox and are stored as the strings "True"
                // or "False".
                await _settingsService.SetSettingAsync("AutoBackupEnabled", isBackupEnabled ? "True" : "False");
                await _settingsService.SetSettingAsync("AutoBackupOnExit", isBackupEnabled ? "True" : "False");
                // The retention count and `DueSoonDays` are fixed values; the wizard offers no
                // control for them.
                await _settingsService.SetSettingAsync("BackupRetentionCount", "30");
                await _settingsService.SetSettingAsync("BackupFolder", TxtBackupFolder.Text);
                await _settingsService.SetSettingAsync("DueSoonDays", "7");

                // Written after the other settings but before the profile check below, so it is
                // already saved if that check throws.
                await _settingsService.SetSettingAsync("InitialSetupCompleted", "True");

                // Reads the profile back to confirm the save, and throws into the catch if it is
                // missing or its name is blank.
                var savedProfile = await _settingsService.GetBusinessProfileAsync();
                if (savedProfile == null || string.IsNullOrWhiteSpace(savedProfile.BusinessName))
                {
                    throw new InvalidOperationException("İşletme bilgileri doğrulanamadı. Lütfen tekrar deneyin.");
                }
            }

            Log.Information("Sihirbaz ayarları başarıyla kaydedildi. Uygulama normal modda yeniden başlatılıyor.");

            // Ana Pencereyi Yeniden Başlat (Programı Main() üzerinden baştan başlat)
            var executablePath = Environment.ProcessPath;
            // `Environment.ProcessPath` can be null, and the file is checked to exist before a
            // restart is tried.
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                throw new InvalidOperationException("Uygulama yeniden başlatma dosyası bulunamadı.");
            }

            // The new instance is started before this one shuts down.
            Process.Start(new ProcessStartInfo(executablePath) { UseShellExecute = true });
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // Clears the guard and re-enables Next so the user can try again; settings already
            // written are not rolled back here.
            _isCompletingSetup = false;
            BtnNext.IsEnabled = true;
            TxtDbStatus.Text = $"Kritik Hata: {ex.Message}";
            TxtDbStatus.Foreground = System.Windows.Media.Brushes.Red;
            Log.Error(ex, "Sihirbaz kurulumu kaydedilirken hata oluştu.");
            MessageBox.Show($"Kurulum tamamlanamadı:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Pencere inisiyatif dışı kapatılırsa (kurulum tamamlanmadan) App'i sonlandır
        if (System.Windows.Application.Current.MainWindow == this)
        {
            System.Windows.Application.Current.Shutdown();
        }
    }
}
