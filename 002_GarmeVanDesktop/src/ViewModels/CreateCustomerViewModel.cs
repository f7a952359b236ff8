/*
 * Backs a single customer form used both to create and to edit customers. A caller first runs
 * PrepareForCreate, which clears the fields and fetches a suggested customer code in the
 * background, or PrepareForEdit, which loads a stored customer by id. Either call sets IsEditMode
 * and CustomerId, which SaveAsync later reads. SaveAsync checks the input, then updates or creates
 * the customer through the customer service and returns to the customer list. The inherited IsBusy
 * flag is raised around each service round trip.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Desktop.ViewModels
{
    /// <summary>
    /// Yeni müşteri oluşturma ViewModel'ı — Açılış bakiyesi ve Müşteri kodu destekli.
    /// </summary>
    public partial class CreateCustomerViewModel : ViewModelBase
    {
        private readonly ICustomerService _customerService;
        private readonly INavigationService _navigationService;
        private readonly INotificationService _notificationService;

        #region Observable Properties

        /// <summary>
        /// Decides whether SaveAsync updates or creates. Only the two Prepare methods set it.
        /// </summary>
        [ObservableProperty]
        private bool _isEditMode;

        /// <summary>
        /// Stays Guid.Empty while creating. When editing, SaveAsync uses this id to fetch the
        /// record again.
        /// </summary>
        [ObservableProperty]
        private Guid _customerId;

        /// <summary>
        /// Copied only into a new Customer. When editing, the loaded code is shown but never
        /// written back.
        /// </summary>
        [ObservableProperty]
        private string _customerCode = string.Empty;

        [ObservableProperty]
        private string _fullName = string.Empty;

        [ObservableProperty]
        private string? _phone;

        [ObservableProperty]
        private string? _secondaryPhone;

        [ObservableProperty]
        private string? _address;

        [ObservableProperty]
        private string? _notes;

        [ObservableProperty]
        private decimal? _creditLimit;

        /// <summary>
        /// Must not be negative. Any value above zero also needs a type other than None, so 500
        /// with None is rejected.
        /// </summary>
        [ObservableProperty]
        private decimal _openingBalance;

        [ObservableProperty]
        private OpeningBalanceType _openingBalanceType;

        /// <summary>
        /// Used only when editing. New customers are always saved as active, whatever this holds.
        /// </summary>
        [ObservableProperty]
        private bool _isActive = true;

        #endregion

        public CreateCustomerViewModel(
            ICustomerService customerService,
            INavigationService navigationService,
            INotificationService notificationService)
        {
            _customerService = customerService;
            _navigationService = navigationService;
            _notificationService = notificationService;
        }

        /// <summary>
        /// Resets every field to its create-mode default. The optional text fields become empty
        /// strings, not null. Code generation runs fire-and-forget, so this returns before
        /// CustomerCode is filled in.
        /// </summary>
        public void PrepareForCreate()
        {
            IsEditMode = false;
            CustomerId = Guid.Empty;
            CustomerCode = string.Empty;
            FullName = string.Empty;
            Phone = string.Empty;
            SecondaryPhone = string.Empty;
            Address = string.Empty;
            Notes = string.Empty;
            CreditLimit = null;
            OpeningBalance = 0;
            OpeningBalanceType = OpeningBalanceType.None;
            IsActive = true;

            // Arkada kod üret
            _ = GenerateCodeAsync();
        }

        /// <summary>
        /// Writes the generated code when the service answers, so a code the user typed before then
        /// is replaced. Failures are caught here because nothing awaits this task.
        /// </summary>
        private async Task GenerateCodeAsync()
        {
            try
            {
                var code = await _customerService.GenerateNextCustomerCodeAsync();
                CustomerCode = code;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Müşteri kodu otomatik üretilemedi.");
                // Hata olsa bile boş kalsın, kullanıcı elle girebilir.
            }
        }

        /// <summary>
        /// Declared async void, so callers cannot await it and IsBusy is the only sign that loading
        /// is still in progress. If no customer is found, the fields keep their earlier values and
        /// no message is shown. Exceptions are caught here so they never leave the async void
        /// method.
        /// </summary>
        public async void PrepareForEdit(Guid customerId)
        {
            IsEditMode = true;
            CustomerId = customerId;
            IsBusy = true;

            try
            {
                var customer = await _customerService.GetByIdAsync(customerId);
                if (customer is not null)
                {
                    CustomerCode = customer.CustomerCode;
                    FullName = customer.FullName;
                    Phone = customer.Phone;
                    SecondaryPhone = customer.SecondaryPhone;
                    Address = customer.Address;
                    Notes = customer.Notes;
                    CreditLimit = customer.CreditLimit;
                    OpeningBalance = customer.OpeningBalance;
                    OpeningBalanceType = customer.OpeningBalanceType;
                    IsActive = customer.IsActive;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Müşteri düzenleme için yüklenirken hata oluştu.");
                _notificationService.ShowError("Müşteri bilgileri yüklenemedi.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Runs the checks in order, and the first one that fails shows a warning and returns
        /// before IsBusy is set. For example, a CreditLimit of -100 is rejected, while a null limit
        /// passes.
        /// </summary>
        [RelayCommand]
        private async Task SaveAsync()
        {
            // --- DOĞRULAMA ---

            if (string.IsNullOrWhiteSpace(FullName))
            {
                _notificationService.ShowWarning("Müşteri adı boş bırakılamaz.");
                return;
            }

            // Kredi Limiti Negatif Olamaz
            if (CreditLimit.HasValue && CreditLimit.Value < 0)
            {
                _notificationService.ShowWarning("Kredi limiti negatif olamaz.");
                return;
            }

            // Açılış Bakiyesi Negatif Olamaz
            if (OpeningBalance < 0)
            {
                _notificationService.ShowWarning("Açılış bakiyesi negatif olamaz.");
                return;
            }

            // Açılış bakiyesi varsa tipi seçilmiş olmalı
            if (OpeningBalance > 0 && OpeningBalanceType == OpeningBalanceType.None)
            {
                _notificationService.ShowWarning(
                    "Açılış bakiyesi için Borçlu veya Alacaklı seçmelisiniz.");
                return;
            }

            // The finally block clears this flag on every path, including the early return when
            // the customer is not found.
            IsBusy = true;
            try
            {
                if (IsEditMode)
                {
                    // Fetches the record again instead of reusing the copy loaded in
                    // PrepareForEdit. The form values are then applied to that fresh entity.
                    var customer = await _customerService.GetByIdAsync(CustomerId);
                    if (customer is null)
                    {
                        _notificationService.ShowError("Güncellenecek müşteri bulunamadı.");
                        return;
                    }

                    customer.FullName = FullName.Trim();
                    // The null-conditional Trim keeps null fields null and trims only the ones
                    // that have values.
                    customer.Phone = Phone?.Trim();
                    customer.SecondaryPhone = SecondaryPhone?.Trim();
                    customer.Address = Address?.Trim();
                    customer.Notes = Notes?.Trim();
                    customer.CreditLimit = CreditLimit;
                    customer.OpeningBalance = OpeningBalance;
                    customer.OpeningBalanceType = OpeningBalanceType;
                    customer.IsActive = IsActive;

                    await _customerService.UpdateAsync(customer);
                    _notificationService.ShowSuccess("Müşteri bilgileri başarıyla güncellendi.");
                }
                else
                {
                    var customer = new Customer
                    {
                        CustomerCode = CustomerCode.Trim(),
                        FullName = FullName.Trim(),
                        Phone = Phone?.Trim(),
                        SecondaryPhone = SecondaryPhone?.Trim(),
                        Address = Address?.Trim(),
                        Notes = Notes?.Trim(),
                        CreditLimit = CreditLimit,
                        OpeningBalance = OpeningBalance,
                        OpeningBalanceType = OpeningBalanceType,
                        IsActive = true
                    };
                    await _customerService.CreateAsync(customer);
                    _notificationService.ShowSuccess("Müşteri başarıyla oluşturuldu.");
                }

                // Reached only after a successful save. On an exception, the user stays on the
                // form and sees the exception message.
                _navigationService.NavigateTo<CustomersViewModel>();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Müşteri kaydedilirken hata oluştu.");
                _notificationService.ShowError($"Kayıt başarısız: {ex.Message}");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Leaves without saving or clearing anything. The fields keep their values until the next
        /// Prepare call.
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            _navigationService.NavigateTo<CustomersViewModel>();
        }
    }
}
