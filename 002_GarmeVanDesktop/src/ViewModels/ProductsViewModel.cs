/*
 * Keeps an observable product list in step with a search term and an inactive-items toggle by
 * reloading through the product service whenever either changes. A version counter makes sure only
 * the newest load may touch the list, error text and busy flag. Commands also look up a product by
 * barcode, open detail, create or edit screens built from the app's service container, and confirm
 * before deleting or deactivating a product, reloading the list afterwards.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.ViewModels;

/// <summary>
/// Ürünlerin listelendiği ViewModel.
/// </summary>
public partial class ProductsViewModel : ViewModelBase
{
    private readonly IProductService _productService;
    private readonly INavigationService _navigationService;
    private readonly IDialogService _dialogService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Raised by each load; a load whose captured number no longer matches was overtaken by a later
    /// one and must leave shared state alone.
    /// </summary>
    private int _loadVersion;

    [ObservableProperty]
    private string _searchTerm = string.Empty;

    [ObservableProperty]
    private bool _showInactive;

    [ObservableProperty]
    private string _barcodeSearchTerm = string.Empty;

    /// <summary>
    /// Ürünler koleksiyonu.
    /// </summary>
    public ObservableCollection<ProductListItem> Products { get; } = new();

    public ProductsViewModel(
        IProductService productService,
        INavigationService navigationService,
        IDialogService dialogService,
        INotificationService notificationService)
    {
        _productService = productService;
        _navigationService = navigationService;
        _dialogService = dialogService;
        _notificationService = notificationService;

        // Started without awaiting, since a constructor cannot await; failures are caught and
        // logged inside the load itself.
        LoadProductsAsync();
    }

    /// <summary>
    /// Every change, such as each typed character, starts a new load, so several loads can be in
    /// flight at once.
    /// </summary>
    partial void OnSearchTermChanged(string value)
    {
        LoadProductsAsync();
    }

    partial void OnShowInactiveChanged(bool value)
    {
        LoadProductsAsync();
    }

    [RelayCommand]
    public async Task LoadProductsAsync()
    {
        // Example: load 1 starts, the user types, and load 2 starts; when load 1's results arrive,
        // 1 != 2, so they are dropped.
        var version = ++_loadVersion;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var items = await _productService.GetAllAsync(SearchTerm, ShowInactive);
            // Checked after the await because a newer load may have started while this one waited.
            if (version != _loadVersion) return;
            Products.Clear();
            foreach (var item in items)
            {
                Products.Add(item);
            }
        }
        catch (Exception ex)
        {
            if (version == _loadVersion) ErrorMessage = "Ürünler listelenirken bir hata oluştu.";
            Log.Error(ex, "Ürün listesi çekilirken hata.");
        }
        finally
        {
            // Only the newest load clears the flag, so an older load finishing late cannot hide
            // the busy state of one still running.
            if (version == _loadVersion) IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SearchByBarcodeAsync()
    {
        var barcode = BarcodeSearchTerm.Trim();
        // Input that is empty or only whitespace is ignored.
        if (string.IsNullOrEmpty(barcode)) return;

        try
        {
            var product = await _productService.GetByBarcodeAsync(barcode);
            if (product == null)
            {
                _notificationService.ShowWarning($"'{barcode}' barkodlu ürün bulunamadı.");
                return;
            }

            // Cleared only on a match, so an unknown barcode stays in the box to be corrected.
            BarcodeSearchTerm = string.Empty;
            // Ürün detay sayfasına yönlendir
            NavigateToDetail(product.Product.Id);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Barkod ile ürün aranırken hata oluştu.");
            _notificationService.ShowError("Barkod araması başarısız oldu.");
        }
    }

    [RelayCommand]
    private void NavigateToDetail(Guid productId)
    {
        var detailVm = App.Services.GetRequiredService<ProductDetailViewModel>();
        // The detail model is given its product before navigation so the page opens already
        // prepared.
        detailVm.LoadProduct(productId);
        _navigationService.NavigateTo(detailVm);
    }

    [RelayCommand]
    private void CreateProduct()
    {
        var createVm = App.Services.GetRequiredService<CreateProductViewModel>();
        createVm.PrepareForCreate();
        _navigationService.NavigateTo(createVm);
    }

    [RelayCommand]
    private void EditProduct(Guid productId)
    {
        var editVm = App.Services.GetRequiredService<CreateProductViewModel>();
        // The same view model type serves creating and editing; the prepare call picks the mode.
        editVm.PrepareForEdit(productId);
        _navigationService.NavigateTo(editVm);
    }

    [RelayCommand]
    private async Task DeactivateProductAsync(Guid productId)
    {
        var confirmed = _dialogService.ShowConfirmation(
            "Ürünü Sil / Pasifleştir",
            "Bu ürünü silmek/pasifleştirmek istediğinize emin misiniz? Stok hareketi bulunan ürünler pasif duruma getirilir.");

        if (!confirmed)
        {
            return;
        }

        try
        {
            var isDeleted = await _productService.DeleteOrDeactivateAsync(productId);
            // A true result means the product was deleted; false means it was only made inactive.
            _notificationService.ShowSuccess(isDeleted ? "Ürün başarıyla silindi." : "Ürünün stok hareketi bulunduğu için pasif duruma getirildi.");
            // Reloads so the list reflects the deletion or the new inactive state.
            await LoadProductsAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ürün silinirken/pasifleştirilirken hata oluştu.");
            _notificationService.ShowError($"İşlem gerçekleştirilemedi: {ex.Message}");
        }
    }
}
