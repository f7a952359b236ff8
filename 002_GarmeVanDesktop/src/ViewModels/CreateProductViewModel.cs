/*
 * Backs one form that both creates a new product and edits an existing one. A caller first runs
 * PrepareForCreate to reset the fields, or PrepareForEdit to load a stored product by id.
 * IsEditMode and ProductId carry that choice into SaveAsync, which validates the bound fields and
 * then either updates the fetched product or creates a new one before returning to the product
 * list. GenerateSkuAsync fills the SKU from the product service, and Cancel leaves without saving.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarmeVan.Domain.Entities;
using GarmeVan.Application.Services;
using Serilog;

namespace GarmeVan.Desktop.ViewModels
{
    public partial class CreateProductViewModel : ViewModelBase
    {
        private readonly IProductService _productService;
        private readonly INavigationService _navigationService;
        private readonly INotificationService _notificationService;

        /// <summary>
        /// Set only by the two Prepare methods; SaveAsync reads them to choose between updating and
        /// creating.
        /// </summary>
        [ObservableProperty] private bool _isEditMode;
        [ObservableProperty] private Guid _productId;

        [ObservableProperty] private string _name = string.Empty;
        [ObservableProperty] private string _sku = string.Empty;
        [ObservableProperty] private string? _barcode;
        /// <summary>
        /// The same default is restored by PrepareForCreate and used by SaveAsync whenever Unit is
        /// blank.
        /// </summary>
        [ObservableProperty] private string _unit = "adet";
        [ObservableProperty] private decimal _salePrice;
        [ObservableProperty] private decimal? _costPrice;
        [ObservableProperty] private int _lowStockThreshold;
        [ObservableProperty] private string? _description;
        [ObservableProperty] private bool _isActive = true;

        public CreateProductViewModel(
            IProductService productService,
            INavigationService navigationService,
            INotificationService notificationService)
        {
            _productService = productService;
            _navigationService = navigationService;
            _notificationService = notificationService;
        }

        /// <summary>
        /// Resets every bound field so values from an earlier edit do not carry into a new product.
        /// Barcode and Description become empty strings rather than null, and SaveAsync stores a
        /// blank barcode as null.
        /// </summary>
        public void PrepareForCreate()
        {
            IsEditMode = false;
            ProductId = Guid.Empty;
            Name = string.Empty;
            Sku = string.Empty;
            Barcode = string.Empty;
            Unit = "adet";
            SalePrice = 0m;
            CostPrice = null;
            LowStockThreshold = 0;
            Description = string.Empty;
            IsActive = true;
        }

        /// <summary>
        /// Declared async void, so the caller cannot await it and the form may appear before the
        /// fields are filled; IsBusy marks the load. Errors are caught here and shown, so none
        /// reach the caller. A null result leaves the fields as they were.
        /// </summary>
        public async void PrepareForEdit(Guid productId)
        {
            IsEditMode = true;
            ProductId = productId;
            IsBusy = true;
            try
            {
                var product = await _productService.GetByIdAsync(productId);
                if (product != null)
                {
                    // The service returns a wrapper, and the editable values sit on its Product.
                    var p = product.Product;
                    Name = p.Name;
                    Sku = p.Sku;
                    Barcode = p.Barcode;
                    Unit = p.Unit;
                    SalePrice = p.SalePrice;
                    CostPrice = p.CostPrice;
                    LowStockThreshold = p.LowStockThreshold;
                    Description = p.Description;
                    IsActive = p.IsActive;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ürün düzenleme için yüklenirken hata oluştu.");
                _notificationService.ShowError("Ürün bilgileri yüklenemedi.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The toolkit generates a GenerateSkuCommand from this method. On failure, Sku keeps its
        /// current value and only a warning is shown.
        /// </summary>
        [RelayCommand]
        private async Task GenerateSkuAsync()
        {
            try
            {
                var nextSku = await _productService.GenerateNextSkuAsync();
                Sku = nextSku;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SKU otomatik üretilemedi.");
                _notificationService.ShowWarning("SKU otomatik üretilemedi.");
            }
        }

        [RelayCommand]
        private async Task SaveAsync()
        {
            // The checks stop at the first failure, so only one warning appears. For example, a
            // blank Name with SalePrice 0 reports only the name. Nothing reaches the service until
            // all the checks pass.
            if (string.IsNullOrWhiteSpace(Name))
            {
                _notificationService.ShowWarning("Ürün adı boş bırakılamaz.");
                return;
            }

            if (string.IsNullOrWhiteSpace(Sku))
            {
                _notificationService.ShowWarning("SKU boş bırakılamaz.");
                return;
            }

            // Sale price must be strictly positive. Cost may be null and is rejected only when
            // negative.
            if (SalePrice <= 0)
            {
                _notificationService.ShowWarning("Satış fiyatı sıfırdan büyük olmalıdır.");
                return;
            }

            if (CostPrice.HasValue && CostPrice.Value < 0)
            {
                _notificationService.ShowWarning("Maliyet negatif olamaz.");
                return;
            }

            if (LowStockThreshold < 0)
            {
                _notificationService.ShowWarning("Düşük stok eşiği negatif olamaz.");
                return;
            }

            // The finally block clears IsBusy on every exit, including the early return when the
            // product is missing.
            IsBusy = true;
            try
            {
                if (IsEditMode)
                {
                    // Fetches the stored entity again, so the update applies to it with only the
                    // form's fields overwritten.
                    var existing = await _productService.GetByIdAsync(ProductId);
                    if (existing == null)
                    {
                        _notificationService.ShowError("Güncellenecek ürün bulunamadı.");
                        return;
                    }

                    var p = existing.Product;
                    p.Name = Name.Trim();
                    p.Sku = Sku.Trim();
                    // A whitespace-only barcode is saved as null. For example, "  " becomes null
                    // and " 123 " becomes "123".
                    p.Barcode = string.IsNullOrWhiteSpace(Barcode) ? null : Barcode.Trim();
                    p.Unit = string.IsNullOrWhiteSpace(Unit) ? "adet" : Unit.Trim();
                    p.SalePrice = SalePrice;
                    p.CostPrice = CostPrice;
                    p.LowStockThreshold = LowStockThreshold;
                    p.Description = Description?.Trim();
                    p.IsActive = IsActive;

                    await _productService.UpdateAsync(p);
                    _notificationService.ShowSuccess("Ürün başarıyla güncellendi.");
                }
                else
                {
                    // A new product is always saved with IsActive true, whatever the form's toggle
                    // holds.
                    var newProduct = new Product
                    {
                        Name = Name.Trim(),
                        Sku = Sku.Trim(),
                        Barcode = string.IsNullOrWhiteSpace(Barcode) ? null : Barcode.Trim(),
                        Unit = string.IsNullOrWhiteSpace(Unit) ? "adet" : Unit.Trim(),
                        SalePrice = SalePrice,
                        CostPrice = CostPrice,
                        LowStockThreshold = LowStockThreshold,
                        Description = Description?.Trim(),
                        IsActive = true
                    };

                    await _productService.CreateAsync(newProduct);
                    _notificationService.ShowSuccess("Ürün başarıyla oluşturuldu.");
                }

                // Reached only after a successful save. On an exception the form stays open with
                // the entered values.
                _navigationService.NavigateTo<ProductsViewModel>();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ürün kaydedilirken hata oluştu.");
                // The exception's own message is appended to the text the user sees.
                _notificationService.ShowError("Kayıt başarısız: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            // Leaves the fields untouched; the next visit relies on a Prepare method to reset or
            // reload them.
            _navigationService.NavigateTo<ProductsViewModel>();
        }
    }
}
