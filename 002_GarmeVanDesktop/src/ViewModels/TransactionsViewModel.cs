/*
 * Backs a screen listing account transactions across all customers, with paging, filters, edits,
 * cancellations and report output. Changing any filter property sends the list back to the first
 * page and reloads it through LoadTransactionsAsync. That method asks the transaction service for
 * both the total count and one page, then rebuilds the paging flags from them. Export and print
 * commands use the same filters through GetFilteredTransactionsListOnlyAsync, which fetches one
 * large page instead of the current one. The commands share the IsBusy flag. A version counter
 * lets only the most recent load update the screen.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using Serilog;
using Microsoft.Extensions.DependencyInjection;

namespace GarmeVan.Desktop.ViewModels;

public partial class TransactionsViewModel : ViewModelBase
{
    /// <summary>
    /// Services injected by the container; the constructor stores each one unchanged.
    /// </summary>
    private readonly ITransactionService _transactionService;
    private readonly INavigationService _navigationService;
    private readonly IDialogService _dialogService;
    private readonly INotificationService _notificationService;
    private readonly IAuthenticationService _authService;
    private readonly IPdfService _pdfService;
    private readonly IExcelService _excelService;
    private readonly ISettingsService _settingsService;
    private readonly IFilePickerService _filePickerService;
    private readonly IPrintService _printService;

    [ObservableProperty] private string _searchTerm = string.Empty;
    [ObservableProperty] private int _selectedTypeIndex = 0; // 0: Tümü, 1: Borç, 2: Tahsilat, 3: Borç Düzeltme, 4: Alacak Düzeltme
    [ObservableProperty] private int _selectedStatusIndex = 0; // 0: Tümü, 1: Aktif, 2: İptal
    [ObservableProperty] private DateTime? _startDate;
    [ObservableProperty] private DateTime? _endDate;
    
    /// <summary>
    /// Zero-based page index sent to the service; the attribute also raises change notification for
    /// the one-based PageNumber.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageNumber))]
    private int _pageIndex = 0;

    [ObservableProperty] private int _pageSize = 50;
    [ObservableProperty] private int _totalCount = 0;
    [ObservableProperty] private int _totalPages = 0;
    [ObservableProperty] private bool _hasNextPage = false;
    [ObservableProperty] private bool _hasPreviousPage = false;

    /// <summary>
    /// Incremented by every load; a load whose captured number no longer matches knows a newer load
    /// has started since it began.
    /// </summary>
    private int _loadVersion;

    public int PageNumber => PageIndex + 1;

    public ObservableCollection<AccountTransaction> Transactions { get; } = new();

    public TransactionsViewModel(
        ITransactionService transactionService,
        INavigationService navigationService,
        IDialogService dialogService,
        INotificationService notificationService,
        IAuthenticationService authService,
        IPdfService pdfService,
        IExcelService excelService,
        ISettingsService settingsService,
        IFilePickerService filePickerService,
        IPrintService printService)
    {
        _transactionService = transactionService;
        _navigationService = navigationService;
        _dialogService = dialogService;
        _notificationService = notificationService;
        _authService = authService;
        _pdfService = pdfService;
        _excelService = excelService;
        _settingsService = settingsService;
        _filePickerService = filePickerService;
        _printService = printService;
        
        // Starts the first load with default filters and no dates; the constructor does not wait
        // for it, so the list fills in once the service calls return.
        LoadTransactionsAsync();
    }

    /// <summary>
    /// Every filter change resets paging and reloads, because the old page index may not exist
    /// under the new filter.
    /// </summary>
    partial void OnSearchTermChanged(string value) => ResetAndLoad();
    partial void OnSelectedTypeIndexChanged(int value) => ResetAndLoad();
    partial void OnSelectedStatusIndexChanged(int value) => ResetAndLoad();
    partial void OnStartDateChanged(DateTime? value) => ResetAndLoad();
    partial void OnEndDateChanged(DateTime? value) => ResetAndLoad();

    private void ResetAndLoad()
    {
        // Changing PageIndex raises no reload by itself, so the explicit load call below is
        // needed.
        PageIndex = 0;
        LoadTransactionsAsync();
    }

    [RelayCommand]
    public async Task LoadTransactionsAsync()
    {
        // Taking the new version before any await means a later call, such as a second filter
        // change while typing, always gets a higher number.
        var version = ++_loadVersion;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Maps the combo box positions to enum values; index 0, or any index not listed,
            // becomes null and leaves the type filter off.
            short? type = SelectedTypeIndex switch
            {
                1 => (short)TransactionType.Borc,
                2 => (short)TransactionType.Tahsilat,
                3 => (short)TransactionType.BorcDuzeltme,
                4 => (short)TransactionType.AlacakDuzeltme,
                _ => null
            };

            // Same scheme for status: 0 means no status filter.
            short? status = SelectedStatusIndex switch
            {
                1 => (short)TransactionStatus.Active,
                2 => (short)TransactionStatus.Cancelled,
                _ => null
            };

            // Tarihleri zaman dilimine uygun DateTimeOffset olarak ayarlıyoruz
            var startDateOffsetFixed = StartDate.HasValue ? new DateTimeOffset(StartDate.Value, DateTimeOffset.Now.Offset) : (DateTimeOffset?)null;
            // Stretches the end date to the last tick of that day so the whole day is included,
            // e.g. 5 March at any time becomes 5 March 23:59:59.9999999 with the current local
            // offset.
            var endDateOffsetFixed = EndDate.HasValue ? new DateTimeOffset(EndDate.Value.Date.AddDays(1).AddTicks(-1), DateTimeOffset.Now.Offset) : (DateTimeOffset?)null;

            // The null arguments leave the customer filter, and the other unnamed filter, off; the
            // count and page calls must get the same filters so TotalCount matches the listed
            // rows.
            var totalCount = await _transactionService.GetTransactionsCountAsync(
                null, // Global liste, belirli müşteri yok
                type,
                null,
                status,
                startDateOffsetFixed,
                endDateOffsetFixed,
                SearchTerm);

            var list = await _transactionService.GetPagedTransactionsAsync(
                PageIndex,
                PageSize,
                null,
                type,
                null,
                status,
                startDateOffsetFixed,
                endDateOffsetFixed,
                SearchTerm);

            // A newer load has begun while this one awaited, so its results are dropped to keep
            // stale data from overwriting the newer list.
            if (version != _loadVersion) return;
            TotalCount = totalCount;

            Transactions.Clear();
            foreach (var item in list)
            {
                Transactions.Add(item);
            }

            // Example: 120 rows at 50 per page gives ceiling of 2.4, so 3 pages, indexes 0 to 2.
            TotalPages = (int)Math.Ceiling((double)TotalCount / PageSize);
            // With no rows the division gives 0; forcing 1 keeps the pager at page 1 of 1 and
            // leaves HasNextPage false.
            if (TotalPages == 0) TotalPages = 1;

            HasPreviousPage = PageIndex > 0;
            HasNextPage = PageIndex < TotalPages - 1;
        }
        catch (Exception ex)
        {
            // Only the latest load shows the error, but every failure is still logged.
            if (version == _loadVersion) ErrorMessage = "Hareketler listelenirken hata oluştu.";
            Log.Error(ex, "Genel hareket listesi yüklenemedi.");
        }
        finally
        {
            // Only the latest load clears IsBusy, so an older load finishing early cannot hide the
            // busy state of one still running.
            if (version == _loadVersion) IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // The flags set by the last load guard the range, so the index never goes past the last
        // page or below zero.
        if (HasNextPage)
        {
            PageIndex++;
            await LoadTransactionsAsync();
        }
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (HasPreviousPage)
        {
            PageIndex--;
            await LoadTransactionsAsync();
        }
    }

    // İlgili Müşteri Ekranına Git
    [RelayCommand]
    private void NavigateToCustomerDetail(Guid customerId)
    {
        // Resolves a fresh detail view model from the global container, loads the customer into
        // it, then navigates to it.
        var vm = App.Services.GetRequiredService<CustomerDetailViewModel>();
        vm.LoadCustomer(customerId);
        _navigationService.NavigateTo(vm);
    }

    [RelayCommand]
    private async Task EditTransactionAsync(Guid transactionId)
    {
        var transaction = await _transactionService.GetByIdAsync(transactionId);
        // Only active transactions can be edited; cancelled or missing ones are silently ignored.
        if (transaction == null || transaction.Status != TransactionStatus.Active)
            return;

        // The prompt is prefilled with the current amount in the current culture; a null result
        // means the dialog was dismissed.
        var newAmountStr = _dialogService.ShowInputPrompt("Hareketi Düzenle", $"{transaction.TransactionNumber} için yeni tutarı girin:", transaction.Amount.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture));
        if (newAmountStr == null)
            return;

        // For example, "12,50" is read as 12.50 even when the current culture uses '.' as the
        // decimal separator.
        if (!Services.AmountInput.TryParse(newAmountStr, out decimal parsedAmount))
        {
            // Invalid input stops the edit before the description prompt opens.
            _notificationService.ShowWarning("Geçerli bir tutar girin.");
            return;
        }

        var newDescription = _dialogService.ShowInputPrompt("Hareketi Düzenle", "Açıklamayı düzenleyin:", transaction.Description);
        // Dismissing the description prompt abandons the whole edit, even after a valid amount was
        // entered.
        if (newDescription == null)
            return;

        try
        {
            // The list is reloaded only after the update succeeds; on failure the service message
            // is shown and the list stays as it was.
            await _transactionService.UpdateTransactionAsync(transactionId, parsedAmount, newDescription);
            _notificationService.ShowSuccess("Hareket ve müşteri bakiyesi güncellendi.");
            await LoadTransactionsAsync();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"Hareket düzenlenemedi: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task CancelTransactionAsync(Guid transactionId)
    {
        var transaction = await _transactionService.GetByIdAsync(transactionId);
        // A missing transaction or one already cancelled ends the command without any message.
        if (transaction == null || transaction.Status == TransactionStatus.Cancelled)
        {
            return;
        }

        string reason = _dialogService.ShowInputPrompt("İşlemi İptal Et", $"'{transaction.TransactionNumber}' numaralı finansal hareketi iptal etmek istediğinize emin misiniz?\nLütfen iptal gerekçesini girin:", "");
        
        // A null reason means the dialog was dismissed and ends quietly; empty or whitespace text
        // means the user confirmed without a reason, which gets a warning.
        if (string.IsNullOrWhiteSpace(reason))
        {
            if (reason != null) // Kullanıcı Tamam'a bastı ama boş bıraktı
            {
                _notificationService.ShowWarning("İşlem iptali için gerekçe belirtilmesi zorunludur.");
            }
            return;
        }

        IsBusy = true;
        try
        {
            var user = await _authService.GetCurrentUserAsync();
            // The cancelling user's id is recorded along with the reason.
            await _transactionService.CancelTransactionAsync(transactionId, reason, user.Id);
            _notificationService.ShowSuccess("Hareket başarıyla iptal edildi.");
            await LoadTransactionsAsync();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"Hata: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Genel Filtreli Hareket Raporlaması (PDF)
    [RelayCommand]
    private async Task ExportFilteredPdfAsync()
    {
        // The suggested name carries today's date; an empty path from the dialog means the user
        // gave up, and nothing is fetched.
        var fileName = $"Cari_Hareketler_{DateTime.Now:yyyyMMdd}.pdf";
        var savePath = _filePickerService.SaveFileDialog("PDF Belgeleri (*.pdf)|*.pdf", fileName);
        if (string.IsNullOrEmpty(savePath)) return;

        IsBusy = true;
        try
        {
            var list = await GetFilteredTransactionsListOnlyAsync();
            // The period text is built from the date filters only, for the report header.
            var dateTag = GetActiveFilterPeriodText();
            await _pdfService.GenerateTransactionsReportPdfAsync(list, "Filtreli Cari Hareket Raporu", dateTag, savePath);
            _notificationService.ShowSuccess("PDF Raporu başarıyla kaydedildi.");
            
            // Kaydedilen PDF'i otomatik olarak aç
            await _printService.OpenPdfAsync(savePath);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"PDF üretilemedi: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Genel Filtreli Hareket Raporlaması (Excel)
    [RelayCommand]
    private async Task ExportFilteredExcelAsync()
    {
        // Same flow as the PDF export, with a dashed date in the suggested name and no automatic
        // opening.
        var fileName = $"Cari_Hareketler_{DateTime.Now:yyyy-MM-dd}.xlsx";
        var savePath = _filePickerService.SaveFileDialog("Excel Çalışma Sayfası (*.xlsx)|*.xlsx", fileName);
        if (string.IsNullOrEmpty(savePath)) return;

        IsBusy = true;
        try
        {
            var list = await GetFilteredTransactionsListOnlyAsync();
            var dateTag = GetActiveFilterPeriodText();
            await _excelService.ExportTransactionsExcelAsync(list, "Filtreli Cari Hareket Raporu", dateTag, savePath);
            _notificationService.ShowSuccess("Excel Raporu başarıyla kaydedildi.");
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"Excel üretilemedi: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Genel Filtreli Hareket Yazdır
    [RelayCommand]
    private async Task PrintFilteredAsync()
    {
        IsBusy = true;
        try
        {
            // Önce geçici bir rapor PDF'i oluşturuyoruz
            var tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Cari_Hareketler_Filtreli_{Guid.NewGuid():N}.pdf");
            var list = await GetFilteredTransactionsListOnlyAsync();
            var dateTag = GetActiveFilterPeriodText();
            await _pdfService.GenerateTransactionsReportPdfAsync(list, "Filtreli Cari Hareket Raporu", dateTag, tempFile);

            await _printService.PrintPdfAsync(tempFile);
            _notificationService.ShowSuccess("Yazdırma işlemi başlatıldı.");
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"Yazdırılamadı: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Tek Hareket Makbuzu / Faturası Aç
    [RelayCommand]
    private async Task OpenTransactionDocumentAsync(Guid transactionId)
    {
        var tx = await _transactionService.GetByIdAsync(transactionId);
        if (tx == null) return;

        IsBusy = true;
        try
        {
            // The name comes from the transaction number, so opening the same transaction again
            // writes to the same temp path.
            var tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Islem_Belgesi_{tx.TransactionNumber}.pdf");
            await _pdfService.GenerateReceiptPdfAsync(tx, tempFile);

            await _printService.OpenPdfAsync(tempFile);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"Belge açılamadı: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Repeats the filter mapping of LoadTransactionsAsync; both must be changed together or
    /// exports will differ from the screen.
    /// </summary>
    private async Task<System.Collections.Generic.List<AccountTransaction>> GetFilteredTransactionsListOnlyAsync()
    {
        short? type = SelectedTypeIndex switch
        {
            1 => (short)TransactionType.Borc,
            2 => (short)TransactionType.Tahsilat,
            3 => (short)TransactionType.BorcDuzeltme,
            4 => (short)TransactionType.AlacakDuzeltme,
            _ => null
        };

        short? status = SelectedStatusIndex switch
        {
            1 => (short)TransactionStatus.Active,
            2 => (short)TransactionStatus.Cancelled,
            _ => null
        };

        var startDateOffset = StartDate.HasValue ? new DateTimeOffset(StartDate.Value, DateTimeOffset.Now.Offset) : (DateTimeOffset?)null;
        var endDateOffset = EndDate.HasValue ? new DateTimeOffset(EndDate.Value.Date.AddDays(1).AddTicks(-1), DateTimeOffset.Now.Offset) : (DateTimeOffset?)null;

        // Dışa aktarma için tüm filtrelenmiş kümeyi al
        return await _transactionService.GetPagedTransactionsAsync(
            0,
            100000, // Üst sınır 100k kayıt
            null,
            type,
            null,
            status,
            startDateOffset,
            endDateOffset,
            SearchTerm);
    }

    /// <summary>
    /// Example: only an end date of 5 March 2024 gives "05.03.2024 Öncesi"; with no dates the text
    /// covers all periods.
    /// </summary>
    private string GetActiveFilterPeriodText()
    {
        if (StartDate.HasValue && EndDate.HasValue)
            return $"{StartDate.Value:dd.MM.yyyy} - {EndDate.Value:dd.MM.yyyy}";
        if (StartDate.HasValue)
            return $"{StartDate.Value:dd.MM.yyyy} Sonrası";
        if (EndDate.HasValue)
            return $"{EndDate.Value:dd.MM.yyyy} Öncesi";
        return "Tüm Dönemler";
    }
}
