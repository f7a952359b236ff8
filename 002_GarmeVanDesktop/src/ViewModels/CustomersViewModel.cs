/*
 * Backs the customer list screen: it loads customers with their balances, narrows them by balance
 * sign and optionally by tag, and publishes the result into the bound Customers collection. Any
 * change to search text, the inactive switch, the balance filter, the tag filter or the license
 * state starts a new LoadCustomersAsync. A shared load counter lets only the newest load write
 * results, clear the busy flag or report an error. The tag and bulk-import commands first pass
 * through the upgrade prompt. The navigation commands resolve a fresh view model from
 * App.Services, prepare it and hand it to the navigation service.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Desktop.Views;

namespace GarmeVan.Desktop.ViewModels;

public partial class CustomersViewModel : ViewModelBase
{
    private readonly ICustomerService _customerService;
    private readonly INavigationService _navigationService;
    private readonly IDialogService _dialogService;
    private readonly INotificationService _notificationService;
    private readonly ICustomerTagService _customerTagService;
    private readonly IExcelService _excelService;
    private readonly IFilePickerService _filePickerService;
    private readonly ILicenseService _licenseService;
    private readonly IUpgradePromptService _upgradePromptService;

    public ObservableCollection<CustomerDebtDto> Customers { get; } = new();
    public ObservableCollection<CustomerTagSummary> TagFilterOptions { get; } = new();

    [ObservableProperty]
    private string _searchTerm = string.Empty;

    [ObservableProperty]
    private bool _showInactive = false;

    /// <summary>
    /// Read by LoadCustomersAsync: 1 keeps balances above zero, 2 keeps exactly zero, 3 keeps
    /// negative balances, and any other value keeps everything.
    /// </summary>
    [ObservableProperty]
    private int _selectedFilterIndex = 0; // 0: Tümü, 1: Borçlular, 2: Ödendi, 3: Alacaklılar
    /// <summary>
    /// True while RefreshTagFilterOptionsAsync rebuilds the options and reselects an entry, so that
    /// its own assignment to SelectedTagFilter does not start another load.
    /// </summary>
    private bool _isUpdatingTagFilters;

    /// <summary>
    /// Incremented at the start of each load; a load whose number is no longer current drops its
    /// results so that only the latest search and filter are shown.
    /// </summary>
    private int _loadVersion;

    [ObservableProperty]
    private CustomerTagSummary? _selectedTagFilter = AllTagsOption;

    [ObservableProperty]
    private bool _hasTagsFeature;

    [ObservableProperty]
    private bool _hasBulkImportFeature;

    /// <summary>
    /// Guid.Empty marks the entry that means no tag filter; LoadCustomersAsync skips tag filtering
    /// when this entry is selected. It is static, so it is set before the instance initializer of
    /// _selectedTagFilter reads it.
    /// </summary>
    private static readonly CustomerTagSummary AllTagsOption = new(Guid.Empty, "Tüm Etiketler", null, 0);

    public CustomersViewModel(
        ICustomerService customerService,
        INavigationService navigationService,
        IDialogService dialogService,
        INotificationService notificationService,
        ICustomerTagService customerTagService,
        IExcelService excelService,
        IFilePickerService filePickerService,
        ILicenseService licenseService,
        IUpgradePromptService upgradePromptService)
    {
        _customerService = customerService;
        _navigationService = navigationService;
        _dialogService = dialogService;
        _notificationService = notificationService;
        _customerTagService = customerTagService;
        _excelService = excelService;
        _filePickerService = filePickerService;
        _licenseService = licenseService;
        _upgradePromptService = upgradePromptService;

        HasTagsFeature = _licenseService.HasFeature(ProFeature.CustomerTags);
        HasBulkImportFeature = _licenseService.HasFeature(ProFeature.BulkImport);

        // A weak subscription, so the license service's handler list does not by itself keep this
        // view model alive.
        WeakEventManager<ILicenseService, LicenseSnapshot>.AddHandler(
            _licenseService, nameof(ILicenseService.LicenseChanged), OnLicenseChanged);
        TagFilterOptions.Add(AllTagsOption);

        LoadCustomersAsync();
    }

    private void OnLicenseChanged(object? sender, LicenseSnapshot snapshot)
    {
        // Runs on the UI thread whichever thread raised the event, because the reload writes to
        // collections and properties bound to the view.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            HasTagsFeature = _licenseService.HasFeature(ProFeature.CustomerTags);
            HasBulkImportFeature = _licenseService.HasFeature(ProFeature.BulkImport);
            LoadCustomersAsync();
        });
    }

    partial void OnSearchTermChanged(string value) => LoadCustomersAsync();

    partial void OnShowInactiveChanged(bool value) => LoadCustomersAsync();

    partial void OnSelectedFilterIndexChanged(int value) => LoadCustomersAsync();

    /// <summary>
    /// Ignores selection changes made while the option list is being rebuilt, since the load that
    /// did the rebuild filters by tag right afterwards.
    /// </summary>
    partial void OnSelectedTagFilterChanged(CustomerTagSummary? value)
    {
        if (_isUpdatingTagFilters) return;
        LoadCustomersAsync();
    }

    [RelayCommand]
    public async Task LoadCustomersAsync()
    {
        // For example, load A takes number 1 and the user types again, so load B takes 2. When A's
        // service call returns, 1 differs from 2 and A exits without touching Customers.
        var version = ++_loadVersion;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var allCustomers = await _customerService.GetCustomersWithBalancesAsync(SearchTerm, ShowInactive);
            // The same check is repeated after every await, because a newer load may have started
            // while this one waited.
            if (version != _loadVersion) return;
            
            IEnumerable<CustomerDebtDto> filtered = SelectedFilterIndex switch
            {
                1 => allCustomers.Where(x => x.Balance > 0),
                2 => allCustomers.Where(x => x.Balance == 0),
                3 => allCustomers.Where(x => x.Balance < 0),
                _ => allCustomers
            };

            var filteredList = filtered.ToList();

            if (HasTagsFeature)
            {
                // One batched lookup for all remaining customers. Customers missing from the
                // result get an empty list, so the tag filter below can call Tags.Any without a
                // null check.
                var tagsByCustomer = await _customerTagService.GetTagsByCustomerAsync(filteredList.Select(c => c.Id).ToList());
                if (version != _loadVersion) return;
                foreach (var customer in filteredList)
                {
                    customer.Tags = tagsByCustomer.TryGetValue(customer.Id, out var tags)
                        ? tags
                        : new List<CustomerTagBadge>();
                }

                await RefreshTagFilterOptionsAsync();
                if (version != _loadVersion) return;

                // Tag filtering happens only when the tags feature is on; without it, a stored
                // selection is ignored.
                if (SelectedTagFilter is not null && SelectedTagFilter.Id != Guid.Empty)
                {
                    filteredList = filteredList
                        .Where(c => c.Tags.Any(t => t.Id == SelectedTagFilter.Id))
                        .ToList();
                }
            }

            Customers.Clear();
            foreach (var cust in filteredList)
            {
                Customers.Add(cust);
            }
        }
        catch (Exception ex)
        {
            // A stale load logs its failure but leaves the message alone, so it cannot overwrite
            // the state shown for the newer load.
            if (version == _loadVersion)
                ErrorMessage = "Müşteriler listelenirken bir hata oluştu.";
            Log.Error(ex, "Müşteri listesi çekilirken hata.");
        }
        finally
        {
            // The newest load owns the busy flag, so a stale load ending early does not clear it
            // while the newer one is still running.
            if (version == _loadVersion)
                IsBusy = false;
        }
    }

    private async Task RefreshTagFilterOptionsAsync()
    {
        _isUpdatingTagFilters = true;
        try
        {
            var tags = await _customerTagService.GetTagsAsync();
            // The selection is kept by Id because the option list is rebuilt from newly fetched
            // objects.
            var selectedId = SelectedTagFilter?.Id ?? Guid.Empty;

            TagFilterOptions.Clear();
            TagFilterOptions.Add(AllTagsOption);
            foreach (var tag in tags)
                TagFilterOptions.Add(tag);

            var match = TagFilterOptions.FirstOrDefault(t => t.Id == selectedId);
            // If the selected tag was deleted, no option matches its Id, and the selection falls
            // back to the all-tags entry.
            SelectedTagFilter = match ?? AllTagsOption;
        }
        finally
        {
            _isUpdatingTagFilters = false;
        }
    }

    [RelayCommand]
    private void ManageTags()
    {
        // When the user is not on Pro, the upgrade prompt handles it and the command stops here.
        if (!_upgradePromptService.EnsurePro("Müşteri Kategorileri ve Etiketleri",
            "Müşterilerinizi renkli etiketlerle kategorilere ayırın."))
        {
            return;
        }

        var screen = new Views.CustomerTagsDialog(_customerTagService, _dialogService);
        screen.ShowDialog();
        // Reloads after the modal dialog closes, since tags may have been added, renamed or
        // removed there.
        LoadCustomersAsync();
    }

    [RelayCommand]
    private async Task DownloadImportTemplateAsync()
    {
        if (!_upgradePromptService.EnsurePro("Toplu Müşteri İçe Aktarma",
            "Excel şablonuyla yüzlerce müşteriyi tek seferde ekleyin."))
        {
            return;
        }

        var path = _filePickerService.SaveFileDialog(
            "Excel Dosyası (*.xlsx)|*.xlsx",
            "Musteri_Ice_Aktarma_Sablonu.xlsx");

        // An empty path means the save dialog was cancelled.
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            await _excelService.ExportCustomerImportTemplateAsync(path);
            _notificationService.ShowSuccess("İçe aktarma şablonu kaydedildi.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "İçe aktarma şablonu oluşturulurken hata.");
            _notificationService.ShowError("Şablon oluşturulamadı: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task ImportFromExcelAsync()
    {
        if (!_upgradePromptService.EnsurePro("Toplu Müşteri İçe Aktarma",
            "Excel şablonuyla yüzlerce müşteriyi tek seferde ekleyin."))
        {
            return;
        }

        var path = _filePickerService.OpenFileDialog("Excel Dosyası (*.xlsx)|*.xlsx");
        if (string.IsNullOrEmpty(path)) return;

        IsBusy = true;
        try
        {
            var result = await _customerService.ImportFromExcelAsync(path);
            new ImportResultDialog(result).ShowDialog();

            // Reloads only when at least one row was imported. For example, a result with
            // SuccessCount 0 leaves the current list as it is.
            if (result.SuccessCount > 0)
                await LoadCustomersAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Excel'den içe aktarma sırasında hata.");
            _notificationService.ShowError("İçe aktarma başarısız: " + ex.Message);
        }
        finally
        {
            // The reload's own finally may already have cleared the flag; clearing it here covers
            // the paths that do not reload.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void NavigateToDetail(Guid customerId)
    {
        var detailVm = App.Services.GetRequiredService<CustomerDetailViewModel>();
        detailVm.LoadCustomer(customerId);
        _navigationService.NavigateTo(detailVm);
    }

    [RelayCommand]
    private void CreateCustomer()
    {
        var createVm = App.Services.GetRequiredService<CreateCustomerViewModel>();
        createVm.PrepareForCreate();
        _navigationService.NavigateTo(createVm);
    }

    [RelayCommand]
    private void EditCustomer(Guid customerId)
    {
        var createVm = App.Services.GetRequiredService<CreateCustomerViewModel>();
        createVm.PrepareForEdit(customerId);
        _navigationService.NavigateTo(createVm);
    }

    [RelayCommand]
    private async Task DeactivateCustomerAsync(Guid customerId)
    {
        // Only customers in the currently displayed list can be acted on; an Id that is not shown
        // ends the command without a prompt.
        var customer = Customers.FirstOrDefault(c => c.Id == customerId);
        if (customer is null) return;

        if (!_dialogService.ShowConfirmation("Müşteriyi Pasifleştir", $"'{customer.Name}' isimli müşteriyi pasif duruma getirmek istediğinize emin misiniz? Pasif müşteriler işlem ekranlarında listelenmez."))
            return;

        try
        {
            var result = await _customerService.DeleteOrDeactivateAsync(customerId);
            // A false result reports a failure and skips the reload, so the list stays unchanged.
            if (result)
            {
                _notificationService.ShowSuccess("Müşteri başarıyla pasifleştirildi/silindi.");
                await LoadCustomersAsync();
            }
            else
            {
                _notificationService.ShowError("İşlem gerçekleştirilemedi.");
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError("Hata: " + ex.Message);
        }
    }
}
