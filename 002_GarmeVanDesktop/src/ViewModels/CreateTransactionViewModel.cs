/*
 * View model for a form that records one account transaction for a single customer, either a debt
 * entry (TransactionType.Borc) or a collection (TransactionType.Tahsilat). Prepare must run first:
 * it copies the customer into bindable fields, sets per-type defaults, and loads the active
 * payment methods and the customer's current balance. SaveAsync validates the input and may ask
 * for confirmation against the credit limit or the balance. It then builds an AccountTransaction,
 * saves it, writes an audit entry and navigates to the customer detail view. Cancel returns to
 * that view, or to the customer list when no customer was prepared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Application.Services;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using GarmeVan.Domain.Constants;

namespace GarmeVan.Desktop.ViewModels
{
    public partial class CreateTransactionViewModel : ViewModelBase
    {
        private readonly ITransactionService _transactionService;
        private readonly ICustomerService _customerService;
        private readonly INavigationService _navigationService;
        private readonly IDialogService _dialogService;
        private readonly INotificationService _notificationService;
        private readonly IAuthenticationService _authService;
        private readonly IAuditService _auditService;
        private readonly IPaymentMethodService _paymentMethodService;
        private readonly ILicenseService _licenseService;

        /// <summary>
        /// Assigned only by Prepare; until then it is null despite the annotation, which is why
        /// Cancel checks it.
        /// </summary>
        [ObservableProperty]
        private Customer _customer = null!;

        [ObservableProperty]
        private Guid _customerId;

        [ObservableProperty]
        private string _customerName = string.Empty;

        /// <summary>
        /// Filled by Prepare; if loading fails it keeps its earlier value (0 on first use), and
        /// both confirmation checks in SaveAsync read it.
        /// </summary>
        [ObservableProperty]
        private decimal _currentBalance;

        // Transaction fields
        [ObservableProperty]
        private TransactionType _transactionType;

        [ObservableProperty]
        private string _transactionTypeStr = string.Empty;

        [ObservableProperty]
        private decimal _amount; // Should NOT be negative. Direction dictated by type.

        [ObservableProperty]
        private DateTime _transactionDate = DateTime.Today; // Date of the event

        [ObservableProperty]
        private DateTime? _dueDate;

        [ObservableProperty]
        private string _description = string.Empty;

        [ObservableProperty]
        private PaymentMethod? _selectedPaymentMethod;

        [ObservableProperty]
        private string? _referenceNumber;

        /// <summary>
        /// IsDebtType and IsPaymentType are both false for any type other than Borc or Tahsilat;
        /// SaveAsync then skips both checks and stores no payment method.
        /// </summary>
        [ObservableProperty]
        private bool _isDebtType;

        [ObservableProperty]
        private bool _isPaymentType;

        [ObservableProperty]
        private List<PaymentMethod> _paymentMethods = new();

        public CreateTransactionViewModel(
            ITransactionService transactionService,
            ICustomerService customerService,
            INavigationService navigationService,
            IDialogService dialogService,
            INotificationService notificationService,
            IAuthenticationService authService,
            IAuditService auditService,
            IPaymentMethodService paymentMethodService,
            ILicenseService licenseService)
        {
            _transactionService = transactionService;
            _customerService = customerService;
            _navigationService = navigationService;
            _dialogService = dialogService;
            _notificationService = notificationService;
            _authService = authService;
            _auditService = auditService;
            _paymentMethodService = paymentMethodService;
            _licenseService = licenseService;
        }

        /// <summary>
        /// Declared async void, so callers cannot await it, and the form shows the defaults below
        /// until the loads finish.
        /// </summary>
        public async void Prepare(Customer customer, TransactionType type)
        {
            Customer = customer;
            CustomerId = customer.Id;
            CustomerName = customer.FullName;
            TransactionType = type;

            IsDebtType = type == TransactionType.Borc;
            IsPaymentType = type == TransactionType.Tahsilat;

            // Any type that is not Borc gets the collection heading and description.
            TransactionTypeStr = IsDebtType ? "Borç Kaydı Ekle" : "Tahsilat Al";

            // Defaults
            Amount = 0;
            TransactionDate = DateTime.Today;
            DueDate = null;
            Description = IsDebtType ? "Borç Hareketi" : "Tahsilat Ödemesi";
            ReferenceNumber = string.Empty;

            IsBusy = true;

            try
            {
                // Fetch Payment Methods
                PaymentMethods = await _paymentMethodService.GetActiveAsync();
                // Prefers the cash seed entry, otherwise the first active method, and stays null
                // when the list is empty.
                SelectedPaymentMethod = PaymentMethods.FirstOrDefault(p => p.Id == PaymentMethodSeedIds.Cash) ?? PaymentMethods.FirstOrDefault();

                // Fetch latest balance
                var balance = await _customerService.CalculateBalanceAsync(customer.Id);
                CurrentBalance = balance;
            }
            catch (Exception ex)
            {
                // Payment methods and balance share one try, so a failed method lookup also leaves
                // the balance unloaded.
                Log.Error(ex, "Müşteri bakiyesi hesaplanamadı.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task SaveAsync()
        {
            // Zero and negative amounts are rejected because the type, not the sign, sets the
            // direction; these early returns happen before IsBusy is set.
            if (Amount <= 0)
            {
                _notificationService.ShowWarning("Tutar sıfırdan büyük olmalıdır.");
                return;
            }
            if (string.IsNullOrWhiteSpace(Description))
            {
                _notificationService.ShowWarning("Açıklama alanı zorunludur.");
                return;
            }

            if (IsDebtType)
            {
                // 1. Check if customer has a credit limit configured
                if (Customer?.CreditLimit.HasValue == true)
                {
                    // Only block or warn if Pro license is active
                    if (_licenseService.HasFeature(Application.Services.ProFeature.CreditLimitRisk))
                    {
                        // Example: balance 800 plus amount 300 gives 1100, which exceeds a limit
                        // of 1000 and triggers the prompt. A new balance exactly equal to the
                        // limit passes silently.
                        var newBalance = CurrentBalance + Amount;
                        if (newBalance > Customer.CreditLimit.Value)
                        {
                            string msg = $"Müşteri kredi limiti aşılacak!\n\n" +
                                         $"Mevcut Bakiye: {CurrentBalance:C2}\n" +
                                         $"Eklenecek Borç: {Amount:C2}\n" +
                                         $"Yeni Bakiye: {newBalance:C2}\n" +
                                         $"Müşteri Limiti: {Customer.CreditLimit.Value:C2}\n\n" +
                                         $"İşleme yine de devam etmek istiyor musunuz?";

                            var confirm = _dialogService.ShowConfirmation(
                                "Kredi Limiti Aşımı Uyarı", msg);

                            if (!confirm)
                                return;
                        }
                    }
                }
            }

            // Only a positive balance is compared. For example, with a balance of 500 an amount of
            // 700 asks for confirmation, while a zero or negative balance never prompts.
            if (IsPaymentType && CurrentBalance > 0)
            {
                if (Amount > CurrentBalance)
                {
                    var confirm = _dialogService.ShowConfirmation(
                        "Tahsilat Tutarı Uyarısı",
                        $"Girilen tahsilat tutarı ({Amount:C2}), müşterinin mevcut borç bakiyesinden ({CurrentBalance:C2}) büyüktür. Devam etmek istiyor musunuz?");

                    if (!confirm) return;
                }
            }

            IsBusy = true;
            try
            {
                // If this returns null, reading currentUser.Id throws and the outer catch reports
                // the save as failed.
                var currentUser = await _authService.GetCurrentUserAsync();

                // The date is local midnight of the chosen day, stamped with the machine's current
                // UTC offset. The due date keeps only its date part, and ReferenceNumber may be an
                // empty string because Prepare sets it so.
                var transaction = new AccountTransaction
                {
                    Id = Guid.NewGuid(),
                    CustomerId = CustomerId,
                    TransactionType = TransactionType,
                    TransactionDate = new DateTimeOffset(TransactionDate,
                        DateTimeOffset.Now.Offset),
                    DueDate = DueDate.HasValue ? DateOnly.FromDateTime(DueDate.Value) : (DateOnly?)null,
                    Amount = Amount, // Assume always positive in this UI
                    Description = Description.Trim(),
                    PaymentMethodId = IsPaymentType ? SelectedPaymentMethod?.Id : null,
                    ReferenceNumber = ReferenceNumber?.Trim(),
                    Status = TransactionStatus.Active,
                    CreatedByUserId = currentUser.Id,
                    CreatedAt = DateTimeOffset.UtcNow
                };

                // The audit entry is written only after the transaction is saved. If auditing
                // throws, the transaction stays saved and the failure is only logged.
                await _transactionService.CreateTransactionAsync(transaction);

                // Built after the save so the audit text matches the amount and customer just
                // stored.
                string actionDesc = IsDebtType
                    ? $"{CustomerName} müşterisine {Amount:C2} tutarında borç eklendi."
                    : $"{CustomerName} müşterisinden {Amount:C2} tutarında tahsilat alındı.";

                try
                {
                    // Passes null as the previous state and the new transaction as the current
                    // one, since this is a creation.
                    await _auditService.LogActionAsync(
                        "CREATE_TX", "AccountTransaction", transaction.Id,
                        actionDesc, null, transaction, currentUser.Id);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "İşlem kaydedildi ancak denetim kaydı yazılamadı.");
                }

                // The success message and navigation run only after the save succeeds, even if
                // auditing failed.
                _notificationService.ShowSuccess("Finansal hareket başarıyla kaydedildi.");

                // A fresh detail view model is resolved and told to load the customer before being
                // shown, so it reflects the new balance.
                var detailVm = App.Services.GetRequiredService<CustomerDetailViewModel>();
                detailVm.LoadCustomer(CustomerId);
                _navigationService.NavigateTo(detailVm);
            }
            catch (Exception ex)
            {
                // Catches failures from the user lookup, the save and the navigation; no
                // navigation happens afterwards, so the user stays on this form.
                Log.Error(ex, "İşlem kaydedilirken hata oluştu.");
                _notificationService.ShowError($"Kaydetme başarısız: {ex.Message}");
            }
            finally
            {
                // Runs on both success and failure so the busy indicator cannot stay on.
                IsBusy = false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            // A prepared form returns to that customer's detail view; an unprepared one falls back
            // to the customer list.
            if (Customer != null)
            {
                var vm = App.Services.GetRequiredService<CustomerDetailViewModel>();
                vm.LoadCustomer(CustomerId);
                _navigationService.NavigateTo(vm);
            }
            else
            {
                _navigationService.NavigateTo<CustomersViewModel>();
            }
        }
    }
}
