/*
 * Backs the expenses screen by loading expenses filtered by date range and category into an
 * observable list, newest first, together with overall totals and the three largest category
 * amounts. Loading starts in the constructor and again whenever FromDate, ToDate or
 * SelectedCategory changes; none of these calls is awaited. Add and Edit resolve a
 * CreateExpenseViewModel from App.Services, prepare it and navigate to it. Delete asks for
 * confirmation, deletes, then reloads. CategoryLabel supplies the Turkish category names shown in
 * the summary and in the delete prompt.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Desktop.ViewModels;

public partial class ExpensesViewModel : ViewModelBase
{
    private readonly IExpenseService _expenseService;
    private readonly IPaymentMethodService _paymentMethodService;
    private readonly INavigationService _navigationService;
    private readonly INotificationService _notificationService;
    private readonly IDialogService _dialogService;

    public ObservableCollection<Expense> Expenses { get; } = [];
    public ObservableCollection<CategorySummaryItem> CategorySummaryItems { get; } = [];

    [ObservableProperty]
    private DateTime? _fromDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

    [ObservableProperty]
    private DateTime? _toDate = DateTime.Today;

    [ObservableProperty]
    private ExpenseCategory? _selectedCategory;

    [ObservableProperty]
    private decimal _totalAmount;

    [ObservableProperty]
    private decimal _currentMonthAmount;

    public ExpensesViewModel(
        IExpenseService expenseService,
        IPaymentMethodService paymentMethodService,
        INavigationService navigationService,
        INotificationService notificationService,
        IDialogService dialogService)
    {
        _expenseService = expenseService;
        _paymentMethodService = paymentMethodService;
        _navigationService = navigationService;
        _notificationService = notificationService;
        _dialogService = dialogService;

        // Fire-and-forget: the constructor returns before the first load finishes, and LoadAsync
        // reports its own failures through ErrorMessage.
        _ = LoadAsync();
    }

    /// <summary>
    /// Each filter change starts its own reload, so several quick edits can leave loads running at
    /// the same time.
    /// </summary>
    partial void OnFromDateChanged(DateTime? value) => _ = LoadAsync();

    partial void OnToDateChanged(DateTime? value) => _ = LoadAsync();

    partial void OnSelectedCategoryChanged(ExpenseCategory? value) => _ = LoadAsync();

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Both bounds take the machine's current UTC offset rather than the offset in force on
            // that date.
            DateTimeOffset? fromOffset = FromDate.HasValue
                ? new DateTimeOffset(FromDate.Value.Date, DateTimeOffset.Now.Offset)
                : null;
            // Extends the end date to its last tick, so a ToDate of the 10th becomes
            // 23:59:59.9999999 on the 10th and that whole day is included.
            DateTimeOffset? toOffset = ToDate.HasValue
                ? new DateTimeOffset(ToDate.Value.Date.AddDays(1).AddTicks(-1), DateTimeOffset.Now.Offset)
                : null;

            var list = await _expenseService.GetAsync(fromOffset, toOffset, SelectedCategory);
            Expenses.Clear();
            foreach (var item in list.OrderByDescending(x => x.ExpenseDate))
                Expenses.Add(item);

            // Called without the filter values, so the totals and category summary do not follow
            // the date or category filter.
            var summary = await _expenseService.GetSummaryAsync();
            TotalAmount = summary.TotalAmount;
            CurrentMonthAmount = summary.CurrentMonthAmount;

            CategorySummaryItems.Clear();
            // Keeps only the three categories with the largest amounts.
            foreach (var kvp in summary.CategorySummary.OrderByDescending(x => x.Value).Take(3))
            {
                CategorySummaryItems.Add(new CategorySummaryItem(CategoryLabel(kvp.Key), kvp.Value));
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Masraflar listelenirken bir hata oluştu.";
            Log.Error(ex, "Masraf listesi çekilirken hata.");
        }
        finally
        {
            // Runs on success and on failure, so the busy state is always cleared.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Add()
    {
        var createVm = App.Services.GetRequiredService<CreateExpenseViewModel>();
        createVm.PrepareForCreate();
        _navigationService.NavigateTo(createVm);
    }

    [RelayCommand]
    private void Edit(Expense expense)
    {
        var createVm = App.Services.GetRequiredService<CreateExpenseViewModel>();
        createVm.PrepareForEdit(expense.Id);
        _navigationService.NavigateTo(createVm);
    }

    [RelayCommand]
    private async Task DeleteAsync(Expense expense)
    {
        // Nothing is deleted or reloaded unless the user confirms.
        if (!_dialogService.ShowConfirmation("Masrafı Sil",
            $"'{CategoryLabel(expense.Category)}' kategorisindeki {expense.Amount:C2} tutarındaki masrafı silmek istediğinize emin misiniz?"))
            return;

        try
        {
            await _expenseService.DeleteAsync(expense.Id);
            _notificationService.ShowSuccess("Masraf başarıyla silindi.");
            // Reloads only after a successful delete, so the list and totals reflect the removal.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Masraf silinirken hata oluştu.");
            _notificationService.ShowError($"Masraf silinemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Values without an explicit case fall back to the enum member's own name.
    /// </summary>
    internal static string CategoryLabel(ExpenseCategory category) => category switch
    {
        ExpenseCategory.Rent       => "Kira",
        ExpenseCategory.Utilities      => "Faturalar",
        ExpenseCategory.Salary     => "Maaş",
        ExpenseCategory.Supplies   => "Malzeme",
        ExpenseCategory.Taxes        => "Vergi",
        ExpenseCategory.Other      => "Diğer",
        _                          => category.ToString()
    };
}
