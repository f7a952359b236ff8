/*
 * Backs a form that creates an installment plan for one customer. Prepare(customer) must run first
 * to set the customer id and name and reset the defaults. SaveAsync checks the amount, count and
 * interval against SyncFieldRules, then builds a CreateInstallmentPlanInput and asks the
 * installment service for the plan. After that it writes an audit entry and returns to that
 * customer's detail page. Cancel goes back to the detail page, or to the customer list if no
 * customer was prepared.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using GarmeVan.Application.Services;
using GarmeVan.Application.Validation;
using GarmeVan.Domain.Entities;

namespace GarmeVan.Desktop.ViewModels;

/// <summary>
/// Taksit planı oluşturma ViewModel'i
/// </summary>
public partial class CreateInstallmentPlanViewModel : ViewModelBase
{
    private readonly IInstallmentService _installmentService;
    private readonly INavigationService _navigationService;
    private readonly INotificationService _notificationService;
    private readonly IAuditService _auditService;

    #region Observable Properties

    /// <summary>
    /// This is read only by Cancel to choose where to return; saving uses CustomerId.
    /// </summary>
    [ObservableProperty]
    private Customer? _customer;

    [ObservableProperty]
    private Guid _customerId;

    [ObservableProperty]
    private string _customerName = string.Empty;

    [ObservableProperty]
    private decimal _totalAmount;

    /// <summary>
    /// The starting count equals the minimum, so an untouched form passes the count check.
    /// </summary>
    [ObservableProperty]
    private int _installmentCount = SyncFieldRules.MinInstallmentCount;

    [ObservableProperty]
    private DateTime _startDate = DateTime.Today;

    [ObservableProperty]
    private int _intervalMonths = 1;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string? _referenceNumber;

    #endregion

    public CreateInstallmentPlanViewModel(
        IInstallmentService installmentService,
        INavigationService navigationService,
        INotificationService notificationService,
        IAuditService auditService)
    {
        _installmentService = installmentService;
        _navigationService = navigationService;
        _notificationService = notificationService;
        _auditService = auditService;
    }

    /// <summary>
    /// Müşteri bilgileriyle ViewModel'i hazırlar
    /// </summary>
    public void Prepare(Customer customer)
    {
        // The customer must not be null, because its Id and FullName are read directly.
        Customer = customer;
        CustomerId = customer.Id;
        CustomerName = customer.FullName;
        
        // Varsayılan değerleri sıfırla
        TotalAmount = 0;
        InstallmentCount = SyncFieldRules.MinInstallmentCount;
        StartDate = DateTime.Today;
        IntervalMonths = 1;
        // A default description is filled in, so the required-description check passes unless the
        // user clears it.
        Description = "Taksitli Borç";
        ReferenceNumber = string.Empty;
    }

    #region Commands

    /// <summary>
    /// Taksit planını kaydeder
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Validasyon
        if (TotalAmount < 0.01m || TotalAmount > SyncFieldRules.MaxMoney)
        {
            // The lower bound of 0.01 rejects zero, negatives and values such as 0.005. This
            // message and the ones below state the bounds as fixed text, while the checks read
            // SyncFieldRules, so both must change together.
            _notificationService.ShowWarning("Toplam tutar 0.01 ile 100.000.000 arasında olmalıdır.");
            return;
        }

        // Both bounds are inclusive, so counts equal to the minimum or maximum are accepted.
        if (InstallmentCount < SyncFieldRules.MinInstallmentCount || InstallmentCount > SyncFieldRules.MaxInstallmentCount)
        {
            _notificationService.ShowWarning("Taksit sayısı 2 ile 36 arasında olmalıdır.");
            return;
        }

        if (IntervalMonths < SyncFieldRules.MinIntervalMonths || IntervalMonths > SyncFieldRules.MaxIntervalMonths)
        {
            _notificationService.ShowWarning("Taksit aralığı 1 ile 12 ay arasında olmalıdır.");
            return;
        }

        // Whitespace-only text is rejected here; the accepted text is trimmed when the input is
        // built.
        if (string.IsNullOrWhiteSpace(Description))
        {
            _notificationService.ShowWarning("Açıklama alanı zorunludur.");
            return;
        }

        IsBusy = true;

        try
        {
            // StartDate loses its time of day, and an empty or whitespace reference number is sent
            // as null.
            var input = new CreateInstallmentPlanInput(
                CustomerId: CustomerId,
                TotalAmount: TotalAmount,
                InstallmentCount: InstallmentCount,
                StartDate: DateOnly.FromDateTime(StartDate),
                IntervalMonths: IntervalMonths,
                Description: Description.Trim(),
                ReferenceNumber: string.IsNullOrWhiteSpace(ReferenceNumber) ? null : ReferenceNumber.Trim()
            );

            // The audit entry needs the new plan's id, so it is written only after creation
            // succeeds; a failed audit write is only logged, since the plan is already saved.
            var planId = await _installmentService.CreatePlanAsync(input);

            // Audit log kaydı
            try
            {
                // TotalAmount is formatted with C2, so the currency text follows the current
                // culture.
                await _auditService.LogActionAsync(
                    actionType: "CREATE_INSTALLMENT_PLAN",
                    entityName: "InstallmentPlan",
                    entityId: planId,
                    description: $"{CustomerName} müşterisi için {TotalAmount:C2} tutarında, {InstallmentCount} taksitli plan oluşturuldu."
                );
            }
            catch (Exception ex)
            {
                // This is logged as a warning, not an error, and the success message still
                // follows.
                Log.Warning(ex, "Taksit planı oluşturuldu ancak denetim kaydı yazılamadı.");
            }

            _notificationService.ShowSuccess("Taksit planı başarıyla oluşturuldu.");

            // Müşteri detayına geri dön
            var customerDetailVm = App.Services.GetRequiredService<CustomerDetailViewModel>();
            // The detail view model is taken from App.Services and loaded with this customer
            // before navigation, so the page opens on the right record.
            customerDetailVm.LoadCustomer(CustomerId);
            _navigationService.NavigateTo(customerDetailVm);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Taksit planı oluşturulurken hata oluştu.");
            // The exception message is shown to the user; no audit entry is written on this path.
            _notificationService.ShowError($"Taksit planı oluşturulamadı: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// İşlemi iptal eder
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        // Customer is null only when Prepare has not run, and then there is no detail page to
        // return to.
        if (Customer != null)
        {
            var customerDetailVm = App.Services.GetRequiredService<CustomerDetailViewModel>();
            customerDetailVm.LoadCustomer(CustomerId);
            _navigationService.NavigateTo(customerDetailVm);
        }
        else
        {
            _navigationService.NavigateTo<CustomersViewModel>();
        }
    }

    #endregion
}
