/*
 * Loads, edits and stores report-output preferences for a WPF settings screen through a settings
 * service keyed by string names. LoadSettingsAsync reads each key into observable properties,
 * rewrites a stale folder path or footer and stores it straight away, then clears the dirty flag.
 * Any later change to another property marks the view model dirty through the OnPropertyChanged
 * override. SaveSettingsAsync checks that the chosen folder is writable, stores every key, clears
 * the dirty flag and records an audit entry. IsBusy covers each async operation and is reset in
 * finally blocks.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.ViewModels
{
    public partial class ReportSettingsViewModel(
        ISettingsService settingsService,
        IFilePickerService filePickerService,
        IAuditService auditService) : ObservableObject
    {
        private readonly ISettingsService _settingsService = settingsService;
        private readonly IFilePickerService _filePickerService = filePickerService;
        private readonly IAuditService _auditService = auditService;

        /// <summary>
        /// Each [ObservableProperty] field generates a public property without the underscore and
        /// with a capital first letter, e.g. _defaultReportFolder becomes DefaultReportFolder, and
        /// its change notifications feed the dirty tracking at the end of the class.
        /// </summary>
        [ObservableProperty]
        private string _defaultReportFolder = string.Empty;

        [ObservableProperty]
        private bool _reportShowLogo;

        [ObservableProperty]
        private bool _reportShowContactInfo;

        [ObservableProperty]
        private string _reportFooterText = string.Empty;

        [ObservableProperty]
        private bool _reportAutoOpenFile;

        [ObservableProperty]
        private bool _reportAskReceiptAfterPayment;

        [ObservableProperty]
        private bool _reportAskDocumentAfterDebt;

        [ObservableProperty]
        private bool _reportExcelFreezeHeader;

        [ObservableProperty]
        private bool _reportExcelEnableFilters;

        /// <summary>
        /// Any change to another property sets this flag, so it has to be cleared explicitly after
        /// loading and after saving.
        /// </summary>
        [ObservableProperty]
        private bool _isDirty;

        [ObservableProperty]
        private bool _isBusy;

        public async Task LoadSettingsAsync()
        {
            IsBusy = true;
            try
            {
                string defaultFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "VeresiyePro", "Raporlar");
                // A null from the service falls back to a folder under the user's Documents; that
                // fallback is only shown, not stored, until the user saves.
                DefaultReportFolder = await _settingsService.GetSettingAsync("DefaultReportFolder") ?? defaultFolder;
                ReportShowLogo = await _settingsService.GetSettingAsync<bool>("ReportShowLogo");
                ReportShowContactInfo = await _settingsService.GetSettingAsync<bool>("ReportShowContactInfo");
                ReportFooterText = await _settingsService.GetSettingAsync("ReportFooterText") ?? "Bu belge Veresiye Pro tarafından oluşturulmuştur.";

                // Önceki "Zenith" isimli varsayılanları dinamik olarak "VeresiyePro" ile değiştir
                if (DefaultReportFolder.Contains("GarmeVan", StringComparison.OrdinalIgnoreCase))
                {
                    // A folder path containing "GarmeVan" in any casing is rewritten and stored at
                    // once, without waiting for the user to press save.
                    DefaultReportFolder = DefaultReportFolder.Replace("GarmeVan", "VeresiyePro", StringComparison.OrdinalIgnoreCase);
                    // This write happens before the remaining keys are read, so the rewritten path
                    // stays stored even if a later read fails and the catch is reached.
                    await _settingsService.SetSettingAsync("DefaultReportFolder", DefaultReportFolder);
                }
                // A footer containing this word anywhere, in any casing, is replaced whole by the
                // default text, so any custom wording around it is lost.
                if (ReportFooterText.Contains("Zenith", StringComparison.OrdinalIgnoreCase))
                {
                    ReportFooterText = "Bu belge Veresiye Pro tarafından oluşturulmuştur.";
                    await _settingsService.SetSettingAsync("ReportFooterText", ReportFooterText);
                }
                ReportAutoOpenFile = await _settingsService.GetSettingAsync<bool>("ReportAutoOpenFile");
                ReportAskReceiptAfterPayment = await _settingsService.GetSettingAsync<bool>("ReportAskReceiptAfterPayment");
                ReportAskDocumentAfterDebt = await _settingsService.GetSettingAsync<bool>("ReportAskDocumentAfterDebt");
                ReportExcelFreezeHeader = await _settingsService.GetSettingAsync<bool>("ReportExcelFreezeHeader");
                ReportExcelEnableFilters = await _settingsService.GetSettingAsync<bool>("ReportExcelEnableFilters");
                // Every assignment above raised PropertyChanged and set IsDirty through the
                // override; resetting it here makes a freshly loaded screen read as unchanged. If
                // any step throws, this line is skipped and the flag stays set.
                IsDirty = false;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Raporlama ayarları yüklenemedi.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The toolkit generates BrowseReportFolderCommand from this method for binding.
        /// </summary>
        [RelayCommand]
        private void BrowseReportFolder()
        {
            string? folder = _filePickerService.SelectFolderDialog(DefaultReportFolder);
            // A null or empty result, as from a cancelled dialog, leaves the current folder
            // untouched.
            if (!string.IsNullOrEmpty(folder))
            {
                DefaultReportFolder = folder;
                IsDirty = true;
            }
        }

        /// <summary>
        /// The generated command is named SaveSettingsCommand, with the Async suffix dropped.
        /// </summary>
        [RelayCommand]
        public async Task SaveSettingsAsync()
        {
            // Empty or whitespace-only paths are rejected before IsBusy is set, so there is no
            // busy state to undo.
            if (string.IsNullOrWhiteSpace(DefaultReportFolder))
            {
                MessageBox.Show("Rapor klasörü geçerli bir yol olmalıdır.", "Doğrulama Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            IsBusy = true;
            try
            {
                // Klasör yazılabilirlik kontrolü
                try
                {
                    // Creating the folder first lets a new path pass the check; the GUID in N
                    // format, 32 hex digits without hyphens, keeps the probe file from clashing
                    // with an existing name.
                    Directory.CreateDirectory(DefaultReportFolder);
                    string testFile = Path.Combine(DefaultReportFolder, $"write_test_{Guid.NewGuid():N}.tmp");
                    File.WriteAllText(testFile, "test");
                    File.Delete(testFile);
                }
                catch (Exception)
                {
                    MessageBox.Show("Seçilen klasöre yazma izniniz bulunmamaktadır. Lütfen başka bir klasör seçin.", "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // The outer finally still runs and resets IsBusy; no setting has been written
                    // at this point.
                    return;
                }

                // Keys are written one at a time, so if one write throws, the earlier ones stay
                // stored and IsDirty remains true. Booleans are stored as bool.ToString() text,
                // "True" or "False".
                await _settingsService.SetSettingAsync("DefaultReportFolder", DefaultReportFolder);
                await _settingsService.SetSettingAsync("ReportShowLogo", ReportShowLogo.ToString());
                await _settingsService.SetSettingAsync("ReportShowContactInfo", ReportShowContactInfo.ToString());
                await _settingsService.SetSettingAsync("ReportFooterText", ReportFooterText);
                await _settingsService.SetSettingAsync("ReportAutoOpenFile", ReportAutoOpenFile.ToString());
                await _settingsService.SetSettingAsync("ReportAskReceiptAfterPayment", ReportAskReceiptAfterPayment.ToString());
                await _settingsService.SetSettingAsync("ReportAskDocumentAfterDebt", ReportAskDocumentAfterDebt.ToString());
                await _settingsService.SetSettingAsync("ReportExcelFreezeHeader", ReportExcelFreezeHeader.ToString());
                await _settingsService.SetSettingAsync("ReportExcelEnableFilters", ReportExcelEnableFilters.ToString());

                IsDirty = false;

                // This runs after IsDirty is cleared, so if the audit call throws, the user sees
                // an error although every setting is already saved.
                await _auditService.LogActionAsync("ReportSettingsUpdated", "Settings", Guid.Empty, "Raporlama ve şablon yazdırma ayarları güncellendi.");
                MessageBox.Show("Raporlama ayarları başarıyla kaydedildi.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Raporlama ayarları kaydedilemedi.");
                MessageBox.Show("Kaydetme hatası: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Without the IsBusy exclusion, resetting IsBusy in the finally blocks would mark the
            // form dirty right after a load or save; excluding IsDirty keeps its own notification
            // from being handled here.
            if (e.PropertyName != nameof(IsDirty) && e.PropertyName != nameof(IsBusy))
            {
                IsDirty = true;
            }
        }
    }
}
