/*
 * Backs the customer detail screen. LoadCustomer fetches the customer, its balance, installment
 * plans, optional risk data, tags and notification logs. RefreshTransactionList then builds the
 * statement grid in memory from Customer.Transactions. The date filters, the cancelled-row filter
 * and the selected row drive the grid and the receipt and debt print buttons through the toolkit's
 * generated change hooks. Most commands return early when no customer is loaded, and paid features
 * call EnsurePro first; commands that change data reload through LoadCustomer or
 * LoadInstallmentPlansAsync. Exports and prints map the grid's real rows back to entities and pass
 * the start date along.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GarmeVan.Domain.Constants;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Desktop.ViewModels;

/// <summary>
/// Müşteri detay ve cari hesap hareketleri ekranı ViewModel'i.
/// </summary>
public partial class CustomerDetailViewModel : ViewModelBase
{
    /// <summary>
    /// Every dependency comes through the constructor except two kinds: the creation view models
    /// and the authentication service. Those are fetched from App.Services at the moment a command
    /// needs them.
    /// </summary>
    private readonly ICustomerService _customerService;
    private readonly ITransactionService _transactionService;
    private readonly INavigationService _navigationService;
    private readonly IDialogService _dialogService;
    private readonly INotificationService _notificationService;
    private readonly IPdfService _pdfService;
    private readonly IExcelService _excelService;
    private readonly IPrintService _printService;
    private readonly IFilePickerService _filePickerService;
    private readonly IInstallmentService _installmentService;
    private readonly IPaymentMethodService _paymentMethodService;
    private readonly IReportService _reportService;
    private readonly ILicenseService _licenseService;
    private readonly IUpgradePromptService _upgradePromptService;
    private readonly ICustomerTagService _customerTagService;
    private readonly IReminderService _reminderService;

    /// <summary>
    /// The loaded customer. Its Transactions collection is the in-memory source for the grid, the
    /// selected-row checks and all statement exports. The grid therefore only reflects saved
    /// changes after LoadCustomer fetches the customer again.
    /// </summary>
    [ObservableProperty]
    private Customer? _customer;

    /// <summary>
    /// Balance as computed by the customer service. It is separate from the grid's running total,
    /// which depends on the date filter. This value is also what the reminder dialog receives.
    /// </summary>
    [ObservableProperty]
    private decimal _currentBalance;

    /// <summary>
    /// StartDate, EndDate and IncludeCancelled are pure filters. Each change calls
    /// RefreshTransactionList through its generated hook and makes no service call.
    /// </summary>
    [ObservableProperty]
    private DateTime? _startDate;

    [ObservableProperty]
    private DateTime? _endDate;

    [ObservableProperty]
    private bool _includeCancelled;

    /// <summary>
    /// Seçili hesap hareket satırı.
    /// </summary>
    [ObservableProperty]
    private TransactionRowDto? _selectedRow;

    /// <summary>
    /// Tahsilat makbuzu butonunun aktif/pasif durumu.
    /// </summary>
    [ObservableProperty]
    private bool _isReceiptButtonEnabled;

    /// <summary>
    /// Borç işlem belgesi butonunun aktif/pasif durumu.
    /// </summary>
    [ObservableProperty]
    private bool _isDebtButtonEnabled;

    /// <summary>
    /// Müşteriye atanmış etiketlerin listesi.
    /// </summary>
    public ObservableCollection<CustomerTagBadge> CustomerTags { get; } = new();

    /// <summary>
    /// Müşterinin son iletişim bildirim logları listesi.
    /// </summary>
    public ObservableCollection<NotificationLog> CustomerNotificationLogs { get; } = new();

    /// <summary>
    /// Hesap hareketleri listesi.
    /// </summary>
    public ObservableCollection<TransactionRowDto> TransactionRows { get; } = new();

    /// <summary>
    /// Müşterinin taksit planları listesi.
    /// </summary>
    public ObservableCollection<InstallmentPlanSummary> InstallmentPlans { get; } = new();

    /// <summary>
    /// Seçili plana ait taksit satırları.
    /// </summary>
    public ObservableCollection<InstallmentRow> SelectedPlanInstallments { get; } = new();

    /// <summary>
    /// Seçili taksit planı.
    /// </summary>
    [ObservableProperty]
    private InstallmentPlanSummary? _selectedInstallmentPlan;

    /// <summary>
    /// Müşterinin risk verisi (limit ve vade).
    /// </summary>
    [ObservableProperty]
    private CustomerRiskRow? _customerRisk;

    /// <summary>
    /// Has no backing field, so its change is raised by hand in OnCustomerRiskChanged.
    /// </summary>
    public bool HasRiskBadge => CustomerRisk != null;

    /// <summary>
    /// ViewModel oluşturucusu.
    /// </summary>
    public CustomerDetailViewModel(
        ICustomerService customerService,
        ITransactionService transactionService,
        INavigationService navigationService,
        IDialogService dialogService,
        INotificationService notificationService,
        IPdfService pdfService,
        IExcelService excelService,
        IPrintService printService,
        IFilePickerService filePickerService,
        IInstallmentService installmentService,
        IPaymentMethodService paymentMethodService,
        IReportService reportService,
        ILicenseService licenseService,
        IUpgradePromptService upgradePromptService,
        ICustomerTagService customerTagService,
        IReminderService reminderService)
    {
        _customerService = customerService;
        _transactionService = transactionService;
        _navigationService = navigationService;
        _dialogService = dialogService;
        _notificationService = notificationService;
        _pdfService = pdfService;
        _excelService = excelService;
        _printService = printService;
        _filePickerService = filePickerService;
        _installmentService = installmentService;
        _paymentMethodService = paymentMethodService;
        _reportService = reportService;
        _licenseService = licenseService;
        _upgradePromptService = upgradePromptService;
        _customerTagService = customerTagService;
        _reminderService = reminderService;
    }

    /// <summary>
    /// Seçili müşteriyi ve hareketlerini yükler.
    /// </summary>
    public async void LoadCustomer(Guid customerId)
    {
        // LoadCustomer is async void, so callers such as EditTransactionAsync and
        // CancelTransactionAsync cannot await it. It reports progress through IsBusy and failures
        // through ErrorMessage instead of throwing.
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // If the id is not found, Customer becomes null and every later step is skipped,
            // leaving the balance and lists with their previous contents.
            Customer = await _customerService.GetByIdAsync(customerId);
            if (Customer != null)
            {
                CurrentBalance = await _customerService.CalculateBalanceAsync(customerId);
                // Customer must already be set here, because RefreshTransactionList reads it and
                // returns at once while it is null.
                RefreshTransactionList();
                await LoadInstallmentPlansAsync(customerId);

                // Risk data is loaded only when the CreditLimitRisk feature is available.
                // Otherwise it is set to null, which turns HasRiskBadge false through
                // OnCustomerRiskChanged.
                if (_licenseService.HasFeature(ProFeature.CreditLimitRisk))
                {
                    CustomerRisk = await _reportService.GetCustomerRiskAsync(customerId);
                }
                else
                {
                    CustomerRisk = null;
                }

                // Tags and logs load last. An exception in any earlier await skips them and ends
                // in the catch block with the generic message.
                await RefreshCustomerTagsAsync(customerId);
                await RefreshNotificationLogsAsync(customerId);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Müşteri detayları yüklenirken hata.");
            ErrorMessage = "Müşteri detay bilgileri yüklenemedi.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshCustomerTagsAsync(Guid customerId)
    {
        // Replaces the contents of the get-only collection in place, so bindings to CustomerTags
        // keep working.
        var tags = await _customerTagService.GetTagsOfCustomerAsync(customerId);
        CustomerTags.Clear();
        foreach (var t in tags)
        {
            CustomerTags.Add(t);
        }
    }

    [RelayCommand]
    private void ManageCustomerTags()
    {
        if (Customer == null)
        {
            return;
        }

        // EnsurePro returning false stops the command before the dialog is built.
        if (!_upgradePromptService.EnsurePro(
                "Müşteri Kategorileri ve Etiketleri",
                "Müşterilerinizi renkli etiketlerle kategorilere ayırın."))
        {
            return;
        }

        // The dialog is handed the tag service and the customer id. The reload after it is started
        // without being awaited, so the command returns before the tags are back.
        var dialog = new Views.CustomerTagsDialog(_customerTagService, _dialogService, Customer.Id);
        dialog.ShowDialog();

        // Dialog kapandıktan sonra etiketleri yeniden yükle.
        _ = RefreshCustomerTagsAsync(Customer.Id);
    }

    private async Task RefreshNotificationLogsAsync(Guid customerId)
    {
        // Logs are fetched only when at least one messaging feature is licensed. With neither
        // WhatsApp nor SMS, the list is emptied and no server sync happens.
        if (!_licenseService.HasFeature(ProFeature.WhatsApp)
            && !_licenseService.HasFeature(ProFeature.SmsNotifications))
        {
            CustomerNotificationLogs.Clear();
            return;
        }

        // Sunucu loglarını çek ve yerel veritabanına senkronize et.
        await _reminderService.RefreshLogsAsync();

        // Read after the sync so the list includes entries that RefreshLogsAsync brought in.
        var logs = await _reminderService.GetLogsForCustomerAsync(customerId);
        CustomerNotificationLogs.Clear();
        foreach (var log in logs)
        {
            CustomerNotificationLogs.Add(log);
        }
    }

    [RelayCommand]
    private void SendReminder()
    {
        if (Customer == null)
        {
            return;
        }

        if (!_upgradePromptService.EnsurePro(
                "WhatsApp ve SMS Bildirimleri",
                "Müşterilerinize borç hatırlatmaları ve ödeme teşekkürleri gönderin."))
        {
            return;
        }

        // The dialog receives CurrentBalance from the customer service, not the filtered grid
        // total.
        var dialog = new Views.SendReminderDialog(_reminderService, _dialogService, Customer, CurrentBalance);
        dialog.ShowDialog();

        // Gönderim sonrası logları yeniden yükle.
        _ = RefreshNotificationLogsAsync(Customer.Id);
    }

    /// <summary>
    /// Hareket listesini su anki filtreler ile yeniden olusturur ve tabloya doldurur.
    /// </summary>
    private void RefreshTransactionList()
    {
        if (Customer == null)
        {
            return;
        }

        // Builds the grid in three passes. First comes one carried or opening row, then the
        // filtered transactions oldest first with a running balance. Finally the whole list is
        // reversed so the newest row is on top.
        TransactionRows.Clear();

        DateTimeOffset? startOffset = StatementStart;

        // The end date is widened to the last tick of that day, so a transaction at any time on
        // the chosen day passes the filter below. Like StatementStart, it uses the machine's
        // current UTC offset.
        DateTimeOffset? endOffset = EndDate.HasValue
            ? new DateTimeOffset(EndDate.Value.Date.AddDays(1).AddTicks(-1), DateTimeOffset.Now.Offset)
            : null;

        decimal runningBalance = 0;

        // Acilis bakiyesini baslangic degeri olarak al
        decimal currentBalanceBeforeDate = Customer.OpeningBalanceType switch
        {
            OpeningBalanceType.Debt => Customer.OpeningBalance,
            OpeningBalanceType.Credit => -Customer.OpeningBalance,
            _ => 0m
        };

        // Baslangic tarihinden once iptal edilmemis islemlerin kumulatif toplamini bul
        if (startOffset.HasValue)
        {
            // Only active, non-opening transactions dated before the start count toward the
            // carried balance, whatever IncludeCancelled says. Example: an opening credit of 40
            // gives -40. An earlier Borc of 100 makes it 60, and a Tahsilat of 30 makes it 30,
            // which the carried row shows as debt 30.
            var beforeTransactions = Customer.Transactions
                .Where(t => t.Status == TransactionStatus.Active &&
                           t.TransactionType != TransactionType.OpeningDebt &&
                           t.TransactionType != TransactionType.OpeningCredit &&
                           t.TransactionDate < startOffset.Value)
                .OrderBy(x => x.TransactionDate)
                .ThenBy(x => x.CreatedAt);

            foreach (var t in beforeTransactions)
            {
                // Borc and BorcDuzeltme raise the balance, and every other type lowers it. The
                // main loop below applies the same rule.
                if (t.TransactionType is TransactionType.Borc or TransactionType.BorcDuzeltme)
                {
                    currentBalanceBeforeDate += t.Amount;
                }
                else
                {
                    currentBalanceBeforeDate -= t.Amount;
                }
            }
        }

        // Without a start date this is just the signed opening balance, so the running total still
        // starts from it.
        runningBalance = currentBalanceBeforeDate;

        // Eğer başlangıç tarihi seçilmişse, "Devreden Bakiye" satırı ekle
        if (StartDate.HasValue)
        {
            // A synthetic row with a Guid.Empty id, which the selection hook, the edit and cancel
            // commands and the exports all skip. A positive carried balance goes in the debt
            // column and a negative one in the credit column as its absolute value. Zero leaves
            // both columns at 0.
            TransactionRows.Add(new TransactionRowDto
            {
                Id = Guid.Empty,
                Date = StartDate.Value,
                TransactionNumber = "DEVİR",
                TransactionTypeStr = "Devir Bakiyesi",
                Description = $"{StartDate.Value:dd.MM.yyyy} Öncesi Devreden Bakiye",
                DebtAmount = currentBalanceBeforeDate > 0 ? currentBalanceBeforeDate : 0,
                CreditAmount = currentBalanceBeforeDate < 0 ? -currentBalanceBeforeDate : 0,
                RunningBalance = runningBalance,
                StatusStr = "Aktif",
                IsCancelled = false
            });
        }
        else if (Customer.OpeningBalance > 0 && Customer.OpeningBalanceType != OpeningBalanceType.None)
        {
            // Eğer tarih filtresi yoksa Müşteri ilk ekleme kaydı (Açılış Bakiyesi) olarak göster.
            bool isDebit = Customer.OpeningBalanceType == OpeningBalanceType.Debt;
            // Added only when there is no start date and the opening balance is positive. Like the
            // carried row it has a Guid.Empty id. Since it is added first, the final reversal
            // always puts it at the bottom.
            TransactionRows.Add(new TransactionRowDto
            {
                Id = Guid.Empty,
                Date = Customer.CreatedAt,
                TransactionNumber = "Açılış",
                TransactionTypeStr = "Açılış Bakiyesi",
                Description = "Hesap Açılış Bakiyesi",
                DebtAmount = isDebit ? Customer.OpeningBalance : 0,
                CreditAmount = isDebit ? 0 : Customer.OpeningBalance,
                RunningBalance = runningBalance,
                StatusStr = "Aktif",
                IsCancelled = false
            });
        }

        // The filters chain on a query over the loaded, in-memory transactions. IncludeCancelled
        // widens only this list, not the carried balance computed above.
        var transactions = Customer.Transactions.AsQueryable();

        if (!IncludeCancelled)
        {
            transactions = transactions.Where(t => t.Status == TransactionStatus.Active);
        }

        if (startOffset.HasValue)
        {
            // The start bound is inclusive here while the before-query above is exclusive, so each
            // active transaction falls on exactly one side.
            transactions = transactions.Where(t => t.TransactionDate >= startOffset.Value);
        }

        if (endOffset.HasValue)
        {
            transactions = transactions.Where(t => t.TransactionDate <= endOffset.Value);
        }

        // Devir ve iade işlemleri listelenmez
        var sortedTransactions = transactions
            .Where(t => t.TransactionType != TransactionType.OpeningDebt && t.TransactionType != TransactionType.OpeningCredit)
            .OrderBy(t => t.TransactionDate)
            .ThenBy(t => t.CreatedAt)
            .ToList();

        // Example with no dates: opening debt 100, then Borc 50 and Tahsilat 30. The running
        // balances are 100, 150 and 120, and after the reversal the 120 row is on top.
        foreach (var t in sortedTransactions)
        {
            decimal debt = 0;
            decimal credit = 0;

            // A cancelled row, which appears only with IncludeCancelled, leaves the running
            // balance unchanged and repeats the previous row's total.
            if (t.Status == TransactionStatus.Active)
            {
                if (t.TransactionType == TransactionType.Borc || t.TransactionType == TransactionType.BorcDuzeltme)
                {
                    debt = t.Amount;
                    runningBalance += t.Amount;
                }
                else // Tahsilat, AlacakDuzeltme
                {
                    credit = t.Amount;
                    runningBalance -= t.Amount;
                }
            }

            // For cancelled rows the debt or credit column is still filled from the amount by
            // type, so the row shows what was cancelled while its status reads İptal.
            TransactionRows.Add(new TransactionRowDto
            {
                Id = t.Id,
                Date = t.TransactionDate,
                TransactionNumber = t.TransactionNumber,
                TransactionTypeStr = t.TransactionType switch
                {
                    TransactionType.Borc => "Borç",
                    TransactionType.Tahsilat => "Tahsilat",
                    TransactionType.BorcDuzeltme => "Borç Düzeltme",
                    TransactionType.AlacakDuzeltme => "Alacak Düzeltme",
                    _ => t.TransactionType.ToString()
                },
                Description = t.Description,
                DebtAmount = debt > 0 ? debt : (t.Status == TransactionStatus.Cancelled && (t.TransactionType == TransactionType.Borc || t.TransactionType == TransactionType.BorcDuzeltme) ? t.Amount : 0),
                CreditAmount = credit > 0 ? credit : (t.Status == TransactionStatus.Cancelled && (t.TransactionType == TransactionType.Tahsilat || t.TransactionType == TransactionType.AlacakDuzeltme) ? t.Amount : 0),
                RunningBalance = runningBalance,
                StatusStr = t.Status == TransactionStatus.Active ? "Aktif" : "İptal",
                IsCancelled = t.Status == TransactionStatus.Cancelled
            });
        }

        // Hareket gridi en son islem ustte olacak sekilde (tarih yeni olan ustte) gosterilsin
        var oldestFirst = TransactionRows.ToList();
        // Rows are copied out and re-added in reverse rather than sorted, which keeps the
        // synthetic row last.
        TransactionRows.Clear();
        foreach (var row in oldestFirst.AsEnumerable().Reverse())
        {
            TransactionRows.Add(row);
        }
    }


    /// <inheritdoc/>
    partial void OnStartDateChanged(DateTime? value) => RefreshTransactionList();

    /// <inheritdoc/>
    partial void OnEndDateChanged(DateTime? value) => RefreshTransactionList();

    /// <inheritdoc/>
    partial void OnIncludeCancelledChanged(bool value) => RefreshTransactionList();

    /// <summary>
    /// Seçili satır değiştiğinde butonların (makbuz, borç belgesi) aktifliğini günceller.
    /// </summary>
    partial void OnSelectedRowChanged(TransactionRowDto? value)
    {
        // No selection, a synthetic row or a cancelled row disables both buttons.
        if (value == null || value.Id == Guid.Empty || value.IsCancelled)
        {
            IsReceiptButtonEnabled = false;
            IsDebtButtonEnabled = false;
            return;
        }

        // The row is matched back to the loaded entity by id, because the DTO carries only display
        // text for the type.
        var transaction = Customer?.Transactions.FirstOrDefault(t => t.Id == value.Id);
        if (transaction == null)
        {
            IsReceiptButtonEnabled = false;
            IsDebtButtonEnabled = false;
            return;
        }

        // Only a plain Tahsilat enables the receipt button, and only a plain Borc enables the debt
        // document button. Correction types leave both off, matching the checks in
        // PrintReceiptAsync and PrintDebtDocumentAsync.
        IsReceiptButtonEnabled = transaction.TransactionType == TransactionType.Tahsilat;
        IsDebtButtonEnabled = transaction.TransactionType == TransactionType.Borc;
    }

    /// <inheritdoc/>
    partial void OnSelectedInstallmentPlanChanged(InstallmentPlanSummary? value)
    {
        // The load is started without awaiting because the generated hook returns void. A null
        // selection only empties the installment rows.
        _ = LoadSelectedPlanInstallmentsAsync(value);
    }

    /// <inheritdoc/>
    partial void OnCustomerRiskChanged(CustomerRiskRow? value)
    {
        OnPropertyChanged(nameof(HasRiskBadge));
    }

    private async Task LoadInstallmentPlansAsync(Guid customerId)
    {
        // The selection is cleared before fetching. The setter raises its hook only on a real
        // change, so the details list is also cleared explicitly for the case where nothing was
        // selected.
        InstallmentPlans.Clear();
        SelectedPlanInstallments.Clear();
        SelectedInstallmentPlan = null;

        var plans = await _installmentService.GetPlansAsync(customerId);
        foreach (var plan in plans)
        {
            InstallmentPlans.Add(plan);
        }
    }

    private async Task LoadSelectedPlanInstallmentsAsync(InstallmentPlanSummary? plan)
    {
        SelectedPlanInstallments.Clear();
        if (plan == null)
        {
            return;
        }

        // GetPlanDetailAsync returns a nullable value type, hence the null check followed by
        // .Value. A missing plan leaves the list empty.
        var detail = await _installmentService.GetPlanDetailAsync(plan.Id);
        if (detail == null)
        {
            return;
        }

        foreach (var row in detail.Value.Installments)
        {
            SelectedPlanInstallments.Add(row);
        }
    }

    /// <summary>
    /// Müşteri için yeni bir taksit planı oluşturma ekranına gider.
    /// </summary>
    [RelayCommand]
    private void CreateInstallmentPlan()
    {
        if (Customer == null)
        {
            return;
        }

        if (!_upgradePromptService.EnsurePro(
                "Taksit Sistemi",
                "Bir borcu taksitlere bölün, vade takvimini takip edin."))
        {
            return;
        }

        // The form view model is resolved from App.Services and must receive Prepare with the
        // customer before navigation shows it.
        var vm = App.Services.GetRequiredService<CreateInstallmentPlanViewModel>();
        vm.Prepare(Customer);
        _navigationService.NavigateTo(vm);
    }

    /// <summary>
    /// Seçili taksitin ödemesini kaydeder.
    /// </summary>
    [RelayCommand]
    private async Task PayInstallmentAsync()
    {
        // The Pro check runs before the selection checks, so an unlicensed user gets the upgrade
        // prompt even with no plan selected.
        if (!_upgradePromptService.EnsurePro(
                "Taksit Sistemi",
                "Bir borcu taksitlere bölün, vade takvimini takip edin."))
        {
            return;
        }

        if (SelectedInstallmentPlan == null)
        {
            _notificationService.ShowWarning("Lütfen önce bir taksit planı seçin.");
            return;
        }

        if (SelectedInstallmentPlan.Status != InstallmentPlanStatus.Active)
        {
            _notificationService.ShowWarning("Yalnızca aktif taksit planlarına ödeme yapılabilir.");
            return;
        }

        // The prompt is prefilled with the remaining amount in the current culture, so accepting
        // it unchanged pays the plan off. The message shows the same value with currency
        // formatting.
        var input = _dialogService.ShowInputPrompt(
            "Taksit Ödemesi Al",
            $"Kalan bakiye: {SelectedInstallmentPlan.RemainingAmount:C2}\nÖdeme tutarını girin:",
            SelectedInstallmentPlan.RemainingAmount.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture));

        // A null, empty or blank answer ends the command without a message.
        if (string.IsNullOrWhiteSpace(input))
        {
            return;
        }

        // Both "12,50" and "12.50" are accepted.
        if (!Services.AmountInput.TryParse(input, out var amount))
        {
            _notificationService.ShowWarning("Geçerli bir tutar girin.");
            return;
        }

        // Parsed amounts of zero or below are refused before any service call.
        if (amount <= 0)
        {
            _notificationService.ShowWarning("Tutar sıfırdan büyük olmalıdır.");
            return;
        }

        IsBusy = true;
        try
        {
            // Nakit ödeme yöntemi tercih edilir, yoksa ilk aktif yöntem kullanılır
            var paymentMethods = await _paymentMethodService.GetActiveAsync();
            // The seeded cash method is chosen when it is among the active ones; otherwise the
            // first active method in the order returned is used. If there are none, the command
            // warns and returns, and the finally block still clears IsBusy.
            var paymentMethod = paymentMethods.FirstOrDefault(p => p.Id == PaymentMethodSeedIds.Cash) ?? paymentMethods.FirstOrDefault();

            if (paymentMethod == null)
            {
                _notificationService.ShowWarning("Tanımlı bir ödeme yöntemi bulunamadı.");
                return;
            }

            var payInput = new PayInstallmentInput(
                SelectedInstallmentPlan.Id,
                amount,
                null,
                paymentMethod.Id,
                "Taksit Ödemesi");

            // Success is reported only after PayAsync completes. An exception jumps to the catch
            // block, so the refresh below is skipped.
            await _installmentService.PayAsync(payInput);
            _notificationService.ShowSuccess("Taksit ödemesi kaydedildi.");

            // Bakiye ve listeleri yenile
            if (Customer != null)
            {
                // Only the balance and the plan list are reloaded. Reloading plans also clears the
                // selected plan and its installment rows.
                CurrentBalance = await _customerService.CalculateBalanceAsync(Customer.Id);
                await LoadInstallmentPlansAsync(Customer.Id);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Taksit ödemesi kaydedilirken hata oluştu.");
            _notificationService.ShowError($"Ödeme kaydedilemedi: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Seçili taksit planını iptal eder.
    /// </summary>
    [RelayCommand]
    private async Task CancelInstallmentPlanAsync()
    {
        if (!_upgradePromptService.EnsurePro(
                "Taksit Sistemi",
                "Bir borcu taksitlere bölün, vade takvimini takip edin."))
        {
            return;
        }

        if (SelectedInstallmentPlan == null)
        {
            _notificationService.ShowWarning("Lütfen önce bir taksit planı seçin.");
            return;
        }

        // Nothing is changed unless the user confirms.
        if (!_dialogService.ShowConfirmation("Taksit Planını İptal Et",
            "Seçili taksit planını iptal etmek istediğinize emin misiniz? Bu işlem, ilişkili borç kaydını silmez."))
        {
            return;
        }

        IsBusy = true;
        try
        {
            // On success only the plan list is reloaded, which also drops the current selection.
            await _installmentService.CancelPlanAsync(SelectedInstallmentPlan.Id);
            _notificationService.ShowSuccess("Taksit planı iptal edildi.");

            if (Customer != null)
            {
                await LoadInstallmentPlansAsync(Customer.Id);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Taksit planı iptal edilirken hata oluştu.");
            _notificationService.ShowError($"Plan iptal edilemedi: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Seçili hesap hareketinin düzenlenmesini sağlar.
    /// </summary>
    [RelayCommand]
    private async Task EditTransactionAsync(Guid transactionId)
    {
        // Synthetic grid rows carry Guid.Empty, so asking to edit one does nothing.
        if (transactionId == Guid.Empty)
        {
            return;
        }

        // The transaction is fetched from the service rather than from Customer.Transactions, and
        // only active transactions go on to the prompts.
        var transaction = await _transactionService.GetByIdAsync(transactionId);
        if (transaction == null || transaction.Status != TransactionStatus.Active)
        {
            return;
        }

        var amountInput = _dialogService.ShowInputPrompt(
            "Hareketi Düzenle",
            $"{transaction.TransactionNumber} için yeni tutarı girin:",
            transaction.Amount.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture));

        // Only null cancels at this step; any other text, blank included, is handed to TryParse.
        if (amountInput == null)
        {
            return;
        }

        if (!Services.AmountInput.TryParse(amountInput, out var newAmount))
        {
            _notificationService.ShowWarning("Geçerli bir tutar girin.");
            return;
        }

        // The description prompt starts with the current text. As with the amount, only null
        // cancels, so an empty answer is sent as an empty description.
        var descInput = _dialogService.ShowInputPrompt(
            "Hareketi Düzenle",
            "Açıklamayı düzenleyin:",
            transaction.Description);

        if (descInput == null)
        {
            return;
        }

        try
        {
            // Amount and description go to the service in one call. The whole screen is then
            // reloaded through LoadCustomer without awaiting it.
            await _transactionService.UpdateTransactionAsync(transactionId, newAmount, descInput);
            _notificationService.ShowSuccess("Hareket ve müşteri bakiyesi güncellendi.");

            if (Customer != null)
            {
                LoadCustomer(Customer.Id);
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"Hareket düzenlenemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Seçili hesap hareketinin iptalini sağlar.
    /// </summary>
    [RelayCommand]
    private async Task CancelTransactionAsync(Guid transactionId)
    {
        if (transactionId == Guid.Empty)
        {
            return;
        }

        // The row is looked up in the current grid, so a transaction hidden by the filters, or
        // already shown as cancelled, is ignored.
        var targetRow = TransactionRows.FirstOrDefault(r => r.Id == transactionId);
        if (targetRow == null || targetRow.IsCancelled)
        {
            return;
        }

        var reason = _dialogService.ShowInputPrompt(
            "İşlemi İptal Et",
            $"'{targetRow.TransactionNumber}' numaralı finansal hareketi iptal etmek istediğinize emin misiniz?\nLütfen iptal gerekçesini girin:",
            "");

        // A null answer returns quietly, while an empty or whitespace reason shows a warning,
        // since a reason is required.
        if (string.IsNullOrWhiteSpace(reason))
        {
            if (reason != null)
            {
                _notificationService.ShowWarning("İşlem iptali için gerekçe belirtilmesi zorunludur.");
            }
            return;
        }

        IsBusy = true;
        try
        {
            // The current user's Id is passed to the service together with the reason.
            var user = await GetCurrentUserAsync();
            await _transactionService.CancelTransactionAsync(transactionId, reason, user.Id);
            _notificationService.ShowSuccess("Finansal hareket başarıyla iptal edildi.");

            // Müşterinin verilerini ve hareketleri yeniden yükle.
            if (Customer != null)
            {
                LoadCustomer(Customer.Id);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "İşlem iptal edilirken hata oluştu.");
            _notificationService.ShowError($"İşlem iptal edilemedi: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task<AppUser> GetCurrentUserAsync()
    {
        // Resolved from App.Services on every call rather than injected.
        var auth = App.Services.GetRequiredService<IAuthenticationService>();
        return await auth.GetCurrentUserAsync();
    }

    [RelayCommand]
    private void AddDebt()
    {
        if (Customer == null)
        {
            return;
        }

        // AddDebt and AddPayment share CreateTransactionViewModel. They differ only in the
        // TransactionType passed to Prepare before navigating.
        var vm = App.Services.GetRequiredService<CreateTransactionViewModel>();
        vm.Prepare(Customer, TransactionType.Borc);
        _navigationService.NavigateTo(vm);
    }

    [RelayCommand]
    private void AddPayment()
    {
        if (Customer == null)
        {
            return;
        }

        var vm = App.Services.GetRequiredService<CreateTransactionViewModel>();
        vm.Prepare(Customer, TransactionType.Tahsilat);
        _navigationService.NavigateTo(vm);
    }

    /// <summary>The start date filter as the list takes it; a statement exported with it opens with the carried balance.</summary>
    private DateTimeOffset? StatementStart => StartDate.HasValue ? new DateTimeOffset(StartDate.Value, DateTimeOffset.Now.Offset) : null;

    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        if (Customer == null)
            return;

        // The customer code and today's date in the suggested name let the user tell statements
        // apart.
        var fileName = $"Hesap_Ekstresi_{Customer.CustomerCode}_{DateTime.Now:yyyyMMdd}.pdf";
        var targetPath = _filePickerService.SaveFileDialog("PDF Belgeleri (*.pdf)|*.pdf", fileName);

        // A null or empty path from the picker ends the command before IsBusy is set.
        if (string.IsNullOrEmpty(targetPath))
            return;

        IsBusy = true;
        try
        {
            // Grid rows are newest first and include synthetic rows, so only real ids are mapped
            // back to entities and re-sorted oldest first. The statement thus holds exactly the
            // rows the filters show, cancelled ones included when IncludeCancelled is on. First
            // throws if an id is missing, and the catch block reports that.
            var transactions = TransactionRows
                .Where(r => r.Id != Guid.Empty)
                .Select(r => Customer.Transactions.First(t => t.Id == r.Id))
                .OrderBy(t => t.TransactionDate)
                .ThenBy(t => t.CreatedAt)
                .ToList();

            // The PDF is written first and then opened through the print service. A failure in
            // either step ends in the same error message.
            await _pdfService.GenerateCustomerStatementPdfAsync(Customer, transactions, targetPath, StatementStart);
            _notificationService.ShowSuccess("Hesap ekstresi PDF olarak kaydedildi.");
            await _printService.OpenPdfAsync(targetPath);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "PDF oluşturulurken hata.");
            _notificationService.ShowError($"PDF oluşturulamadı: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ExportExcelAsync()
    {
        if (Customer == null)
            return;

        var fileName = $"Musteri_Ekstresi_{Customer.CustomerCode}_{DateTime.Now:yyyy-MM-dd}.xlsx";
        var targetPath = _filePickerService.SaveFileDialog("Excel Çalışma Kitabı (*.xlsx)|*.xlsx", fileName);

        if (string.IsNullOrEmpty(targetPath))
            return;

        IsBusy = true;
        try
        {
            // Built the same way as for the PDF export, so both files hold the same transactions
            // in the same order.
            var transactions = TransactionRows
                .Where(r => r.Id != Guid.Empty)
                .Select(r => Customer.Transactions.First(t => t.Id == r.Id))
                .OrderBy(t => t.TransactionDate)
                .ThenBy(t => t.CreatedAt)
                .ToList();

            await _excelService.ExportCustomerStatementExcelAsync(Customer, transactions, targetPath, StatementStart);
            _notificationService.ShowSuccess("Hesap ekstresi Excel olarak başarıyla kaydedildi.");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel oluşturulurken hata.");
            _notificationService.ShowError($"Excel oluşturulamadı: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task PrintStatementAsync()
    {
        if (Customer == null)
            return;

        // A folder under the local application data directory, created on first use.
        var tempDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarmeVan", "Temp");
        if (!System.IO.Directory.Exists(tempDir))
            System.IO.Directory.CreateDirectory(tempDir);

        // A new GUID in each name gives every print its own file, so repeated prints of the same
        // customer never share a path.
        var tempFile = System.IO.Path.Combine(tempDir, $"Ekstre_{Customer.CustomerCode}_{Guid.NewGuid():N}.pdf");

        IsBusy = true;
        try
        {
            var transactions = TransactionRows
                .Where(r => r.Id != Guid.Empty)
                .Select(r => Customer.Transactions.First(t => t.Id == r.Id))
                .OrderBy(t => t.TransactionDate)
                .ThenBy(t => t.CreatedAt)
                .ToList();

            await _pdfService.GenerateCustomerStatementPdfAsync(Customer, transactions, tempFile, StatementStart);

            // Success is shown only when PrintPdfAsync returns true; a false result shows nothing.
            var success = await _printService.PrintPdfAsync(tempFile);
            if (success)
            {
                _notificationService.ShowSuccess("Ekstre yazdırma başlatıldı.");
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"Yazdırma başlatılamadı: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task PrintReceiptAsync()
    {
        if (SelectedRow == null || Customer == null)
        {
            return;
        }

        // The Tahsilat rule from OnSelectedRowChanged is checked again against the loaded entity
        // before anything is generated.
        var transaction = Customer.Transactions.FirstOrDefault(t => t.Id == SelectedRow.Id);
        if (transaction == null || transaction.TransactionType != TransactionType.Tahsilat)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Uses the system temp folder with the transaction number as the name, so printing the
            // same receipt again writes to the same path.
            var tempFile = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                $"Tahsilat_Makbuzu_{transaction.TransactionNumber}.pdf");

            // The loaded customer is attached to the transaction before generation, so the PDF
            // service can reach it through transaction.Customer.
            transaction.Customer = Customer;
            await _pdfService.GenerateReceiptPdfAsync(transaction, tempFile);
            await _printService.PrintPdfAsync(tempFile);
            _notificationService.ShowSuccess("Tahsilat makbuzu yazdırma başlatıldı.");
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"Makbuz yazdırılamadı: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task PrintDebtDocumentAsync()
    {
        if (SelectedRow == null || Customer == null)
        {
            return;
        }

        // Only Borc passes. The document comes from the same GenerateReceiptPdfAsync as the
        // receipt, under a different file name.
        var transaction = Customer.Transactions.FirstOrDefault(t => t.Id == SelectedRow.Id);
        if (transaction == null || transaction.TransactionType != TransactionType.Borc)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var tempFile = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                $"Borc_Belgesi_{transaction.TransactionNumber}.pdf");

            transaction.Customer = Customer;
            await _pdfService.GenerateReceiptPdfAsync(transaction, tempFile);
            await _printService.PrintPdfAsync(tempFile);
            _notificationService.ShowSuccess("Borç işlem belgesi yazdırma başlatıldı.");
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"Belge yazdırılamadı: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Geri butonuna basıldığında müşteri listesine döner.
    /// </summary>
    [RelayCommand]
    private void GoBack()
    {
        // Navigates by view model type rather than with a prepared instance, so no customer state
        // is passed back.
        _navigationService.NavigateTo<CustomersViewModel>();
    }
}
