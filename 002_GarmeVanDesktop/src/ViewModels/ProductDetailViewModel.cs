/*
 * Shows one product with its stock movements and records new stock-in or stock-out movements
 * through an inline panel. LoadProduct fetches the product first and then its movements. Each
 * open-panel command sets the movement type and label and resets the form fields.
 * SaveMovementAsync validates the quantity, persists the movement, closes the panel and reloads
 * the product, so CurrentStock and Movements reflect the new entry.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Desktop.ViewModels;

public partial class ProductDetailViewModel : ViewModelBase
{
    private readonly IProductService _productService;
    private readonly INavigationService _navigationService;
    private readonly INotificationService _notificationService;

    [ObservableProperty]
    private ProductListItem? _product;

    public ObservableCollection<StockMovement> Movements { get; } = new();

    // Movement inline panel state
    [ObservableProperty]
    private bool _isMovementPanelOpen;

    [ObservableProperty]
    private StockMovementType _movementType = StockMovementType.In;

    /// <summary>
    /// Kept in step with MovementType only by the two open-panel commands. Nothing derives it
    /// automatically.
    /// </summary>
    [ObservableProperty]
    private string _movementTypeLabel = "Giriş";

    [ObservableProperty]
    private int _movementQuantity = 1;

    [ObservableProperty]
    private string? _movementDescription;

    [ObservableProperty]
    private string? _movementReferenceNumber;

    public ProductDetailViewModel(
        IProductService productService,
        INavigationService navigationService,
        INotificationService notificationService)
    {
        _productService = productService;
        _navigationService = navigationService;
        _notificationService = notificationService;
    }

    /// <summary>
    /// Being async void, callers cannot await it. Every exception from loading is caught here and
    /// surfaced through ErrorMessage instead.
    /// </summary>
    public async void LoadProduct(Guid productId)
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            Product = await _productService.GetByIdAsync(productId);
            // When the service returns null, Movements is not cleared and keeps whatever it held
            // before.
            if (Product != null)
            {
                await RefreshMovementsAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ürün detayları yüklenirken hata.");
            ErrorMessage = "Ürün detay bilgileri yüklenemedi.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshMovementsAsync()
    {
        if (Product == null) return;
        // Passes the product's id and 100 as the second argument. The collection is replaced only
        // after the call returns.
        var moves = await _productService.GetMovementsAsync(Product.Product.Id, 100);
        Movements.Clear();
        foreach (var m in moves)
            Movements.Add(m);
    }

    [RelayCommand]
    private void OpenStockInPanel()
    {
        MovementType = StockMovementType.In;
        MovementTypeLabel = "Giriş";
        // Quantity resets to 1 and the text fields to empty, so values typed for an earlier
        // movement do not carry over.
        MovementQuantity = 1;
        MovementDescription = string.Empty;
        MovementReferenceNumber = string.Empty;
        IsMovementPanelOpen = true;
    }

    [RelayCommand]
    private void OpenStockOutPanel()
    {
        MovementType = StockMovementType.Out;
        MovementTypeLabel = "Çıkış";
        MovementQuantity = 1;
        MovementDescription = string.Empty;
        MovementReferenceNumber = string.Empty;
        IsMovementPanelOpen = true;
    }

    [RelayCommand]
    private void CloseMovementPanel()
    {
        IsMovementPanelOpen = false;
    }

    [RelayCommand]
    private async Task SaveMovementAsync()
    {
        if (Product == null) return;
        // Zero or negative quantities are rejected with a warning before anything is saved.
        if (MovementQuantity <= 0)
        {
            _notificationService.ShowWarning("Miktar sıfırdan büyük olmalıdır.");
            return;
        }

        // Çıkış'ta stokun üzerine çıkma uyarısı (engelleme yok).
        if (MovementType == StockMovementType.Out && MovementQuantity > Product.CurrentStock)
        {
            _notificationService.ShowWarning(
                $"Uyarı: mevcut stok ({Product.CurrentStock} {Product.Product.Unit}) yetersiz, yine de kaydediliyor.");
        }

        IsBusy = true;
        try
        {
            // Whitespace-only description or reference is sent as null. Otherwise the value is
            // trimmed, so "  A1 " is saved as "A1".
            await _productService.AddMovementAsync(
                Product.Product.Id,
                MovementType,
                MovementQuantity,
                string.IsNullOrWhiteSpace(MovementDescription) ? null : MovementDescription.Trim(),
                string.IsNullOrWhiteSpace(MovementReferenceNumber) ? null : MovementReferenceNumber.Trim());

            _notificationService.ShowSuccess(MovementType == StockMovementType.In
                ? "Stok girişi kaydedildi."
                : "Stok çıkışı kaydedildi.");
            IsMovementPanelOpen = false;
            // Re-reads the product and its movements after the save, so the displayed stock
            // includes the new movement.
            LoadProduct(Product.Product.Id);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Stok hareketi kaydedilirken hata oluştu.");
            // The exception text is appended to the message. The panel stays open because it is
            // closed only on success, so the user can retry.
            _notificationService.ShowError("Stok hareketi kaydedilemedi: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void GoBack()
    {
        // Navigates to the product list view model by type rather than to whichever view opened
        // this one.
        _navigationService.NavigateTo<ViewModels.ProductsViewModel>();
    }
}
