/*
 * Backs a form that either records a new expense or edits an existing one. PrepareForCreate or
 * PrepareForEdit must run before the form is used: each resets or fills the fields and loads the
 * active payment methods into PaymentMethods. The IsEditMode and ExpenseId values they set decide
 * which branch SaveAsync takes. SaveAsync validates the fields, then updates the stored expense or
 * creates a new one, and returns to the expense list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using GarmeVan.Application.Common;
using GarmeVan.Application.Services;
using GarmeVan.Application.Validation;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Desktop.ViewModels;

/// <summary>
/// Masraf oluşturma ve düzenleme ViewModel'i
/// </summary>
public partial class CreateExpenseViewModel : ViewModelBase
{
    private readonly IExpenseService _expenseService;
    private readonly IPaymentMethodService _paymentMethodService;
    private readonly INavigationService _navigationService;
    private readonly INotificationService _notificationService;

    #region Observable Properties

    [ObservableProperty]
    private bool _isEditMode;

    [ObservableProperty]
    private Guid _expenseId;

    [ObservableProperty]
    private DateTime? _expenseDate = DateTime.Today;

    [ObservableProperty]
    private ExpenseCategory _category = ExpenseCategory.Other;

    [ObservableProperty]
    private decimal _amount;

    [ObservableProperty]
    private PaymentMethod? _paymentMethod;

    [ObservableProperty]
    private string? _description;

    [ObservableProperty]
    private List<PaymentMethod> _paymentMethods = new();

    #endregion

    public CreateExpenseViewModel(
        IExpenseService expenseService,
        IPaymentMethodService paymentMethodService,
        INavigationService navigationService,
        INotificationService notificationService)
    {
        _expenseService = expenseService;
        _paymentMethodService = paymentMethodService;
        _navigationService = navigationService;
        _notificationService = notificationService;
    }

    /// <summary>
    /// Yeni masraf oluşturma için hazırlık yapar
    /// </summary>
    public void PrepareForCreate()
    {
        IsEditMode = false;
        ExpenseId = Guid.Empty;
        ExpenseDate = DateTime.Today;
        Category = ExpenseCategory.Other;
        Amount = 0;
        PaymentMethod = null;
        Description = string.Empty;

        // The task is discarded, so the fields reset at once and the list fills in later.
        // LoadPaymentMethodsAsync logs its own exceptions, so the discarded task carries none.
        _ = LoadPaymentMethodsAsync();
    }

    /// <summary>
    /// Mevcut masrafı düzenleme için hazırlık yapar
    /// </summary>
    public async void PrepareForEdit(Guid expenseId)
    {
        // Because the method is async void, callers cannot await it and the fields fill in after
        // it returns. ExpenseId is set before loading, so SaveAsync targets this id even if the
        // load fails.
        IsEditMode = true;
        ExpenseId = expenseId;
        IsBusy = true;

        try
        {
            // This is awaited first because the payment method below is matched by id against
            // PaymentMethods. If the list were not loaded yet, the match would always be null.
            await LoadPaymentMethodsAsync();

            var expense = await _expenseService.GetByIdAsync(expenseId);
            // When no expense is found, the form fields keep whatever values they held before this
            // call.
            if (expense != null)
            {
                // The day is taken in Istanbul time, where it was saved, so the saved calendar day
                // is shown whatever the machine's time zone.
                ExpenseDate = IstanbulTime.DayOf(expense.ExpenseDate).ToDateTime(TimeOnly.MinValue);
                Category = expense.Category;
                Amount = expense.Amount;
                Description = expense.Description;
                // The selection must be an instance taken from PaymentMethods. If the saved id is
                // not among the active methods, this becomes null, and a later save writes a null
                // PaymentMethodId.
                PaymentMethod = expense.PaymentMethodId.HasValue 
                    ? PaymentMethods.FirstOrDefault(p => p.Id == expense.PaymentMethodId.Value) 
                    : null;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Masraf düzenleme için yüklenirken hata oluştu.");
            _notificationService.ShowError("Masraf bilgileri yüklenemedi.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Ödeme yöntemlerini yükler
    /// </summary>
    private async Task LoadPaymentMethodsAsync()
    {
        try
        {
            var methods = await _paymentMethodService.GetActiveAsync();
            // The whole list is replaced, so the new reference raises the property change
            // notification.
            PaymentMethods = methods;
        }
        catch (Exception ex)
        {
            // On failure, PaymentMethods keeps its previous contents (an empty list at first), and
            // the form can still save without a payment method.
            Log.Error(ex, "Ödeme yöntemleri yüklenirken hata oluştu.");
            // Ödeme yöntemi yüklenemese bile devam et
        }
    }

    #region Commands

    /// <summary>
    /// Masrafı kaydeder (Yeni oluştur veya güncelle)
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Validasyon
        if (!ExpenseDate.HasValue)
        {
            _notificationService.ShowWarning("Lütfen bir tarih seçin.");
            return;
        }

        // Zero and negative amounts are rejected; this form sets no upper bound.
        if (Amount <= 0)
        {
            _notificationService.ShowWarning("Tutar sıfırdan büyük olmalıdır.");
            return;
        }

        // A null description passes, because a comparison with a null length is false. The length
        // is measured before trimming.
        if (Description?.Length > SyncFieldRules.ExpenseDescriptionMax)
        {
            _notificationService.ShowWarning("Açıklama en fazla 500 karakter olabilir.");
            return;
        }

        IsBusy = true;

        try
        {
            // Only the calendar date is kept, so picker values of 5 March 14:30 and 5 March 09:00
            // store the same day.
            var expenseDateOffset = IstanbulTime.MidnightOf(DateOnly.FromDateTime(ExpenseDate.Value.Date));

            if (IsEditMode)
            {
                // Mevcut masrafı güncelle
                var existingExpense = await _expenseService.GetByIdAsync(ExpenseId);
                // The entity is fetched again, so the update applies to the stored copy. If it is
                // gone, no navigation happens and finally still clears IsBusy.
                if (existingExpense == null)
                {
                    _notificationService.ShowError("Güncellenecek masraf bulunamadı.");
                    return;
                }

                // Entity'yi güncelle
                existingExpense.ExpenseDate = expenseDateOffset;
                existingExpense.Category = Category;
                existingExpense.Amount = Amount;
                // A whitespace-only description is trimmed to an empty string, not null.
                existingExpense.Description = Description?.Trim();
                existingExpense.PaymentMethodId = PaymentMethod?.Id;

                await _expenseService.UpdateAsync(existingExpense);
                _notificationService.ShowSuccess("Masraf başarıyla güncellendi.");
            }
            else
            {
                // Yeni masraf oluştur
                var expense = new Expense
                {
                    ExpenseDate = expenseDateOffset,
                    Category = Category,
                    Amount = Amount,
                    Description = Description?.Trim(),
                    PaymentMethodId = PaymentMethod?.Id
                };

                await _expenseService.CreateAsync(expense);
                _notificationService.ShowSuccess("Masraf başarıyla oluşturuldu.");
            }

            // This is reached only when the create or update did not throw.
            _navigationService.NavigateTo<ExpensesViewModel>();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Masraf kaydedilirken hata oluştu.");
            // The exception message is shown to the user as is.
            _notificationService.ShowError($"Kayıt başarısız: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// İşlemi iptal eder ve masraf listesine döner
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        // Unsaved input is dropped without a prompt; the fields keep their values until the next
        // Prepare call.
        _navigationService.NavigateTo<ExpensesViewModel>();
    }

    #endregion
}
