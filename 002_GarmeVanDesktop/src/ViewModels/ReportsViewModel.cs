/*
 * Drives a report screen where the user picks one of ten reports by its position in ReportTypes,
 * sets the filters that UpdateVisibility reveals for it, and then previews, prints or exports it.
 * Customers and payment methods are loaded when the view model is built, without waiting, so the
 * pickers may fill in after the view appears. Every output goes through GeneratePdfToPathAsync or
 * GenerateExcelToPathAsync. Both read the current filter properties and switch on
 * SelectedReportIndex to choose a report service query and a renderer. Preview and print first
 * write a PDF to a temporary folder and pass that path to the print service, while IsBusy and
 * ProgressText bracket each generation.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Desktop.ViewModels;

public partial class ReportsViewModel : ViewModelBase
{
    /// <summary>
    /// Injected once by the constructor and never reassigned; _customerService serves both the
    /// customer picker and the balance summary report.
    /// </summary>
    private readonly IReportService _reportService;
    private readonly IPdfService _pdfService;
    private readonly IExcelService _excelService;
    private readonly IPrintService _printService;
    private readonly ICustomerService _customerService;
    private readonly IFilePickerService _filePickerService;
    private readonly INotificationService _notificationService;
    private readonly ISettingsService _settingsService;
    private readonly IPaymentMethodService _paymentMethodService;

    /// <summary>
    /// Lists every TransactionStatus value for the status picker, enumerating them again on each
    /// read.
    /// </summary>
    public IEnumerable<TransactionStatus> TransactionStatuses => Enum.GetValues<TransactionStatus>();

    /// <summary>
    /// Position in this list is the SelectedReportIndex that UpdateVisibility and both generator
    /// switches match by number, so inserting or reordering an entry shifts which report each index
    /// produces; the text also becomes the default file name through CleanFileName.
    /// </summary>
    public List<string> ReportTypes { get; } = new()
    {
        "Müşteri Hesap Ekstresi",
        "Borçlu Müşteriler Listesi",
        "Vadesi Geçmiş Müşteriler",
        "Günlük Hareket Raporu",
        "Tarih Aralığı Hareket Raporu",
        "Günlük Tahsilat Raporu",
        "Aylık Tahsilat Raporu",
        "Ödeme Yöntemine Göre Tahsilat",
        "İptal Edilen İşlemler",
        "Müşteri Bakiye Özeti"
    };

    /// <summary>
    /// Starts at 0, the customer statement; each change re-runs UpdateVisibility through the
    /// generated change hook below.
    /// </summary>
    [ObservableProperty]
    private int _selectedReportIndex;

    /// <summary>
    /// These flags only show or hide inputs; the generators read the filter properties directly and
    /// never consult them.
    /// </summary>
    [ObservableProperty]
    private bool _isCustomerVisible;

    [ObservableProperty]
    private bool _isDateRangeVisible;

    [ObservableProperty]
    private bool _isPaymentMethodVisible;

    [ObservableProperty]
    private bool _isTransactionTypeVisible;

    [ObservableProperty]
    private bool _isStatusVisible;

    /// <summary>
    /// Status message shown while IsBusy is true; each generation path sets its own text before
    /// starting.
    /// </summary>
    [ObservableProperty]
    private string _progressText = string.Empty;

    /// <summary>
    /// Cleared and refilled by LoadCustomersAsync rather than replaced, so bindings to this
    /// instance stay valid.
    /// </summary>
    public ObservableCollection<Customer> Customers { get; } = new();

    [ObservableProperty]
    private Customer? _selectedCustomer;

    /// <summary>
    /// The default window covers the last 30 days through today; either date may be null, which
    /// becomes a null offset bound in the queries.
    /// </summary>
    [ObservableProperty]
    private DateTime? _startDate = DateTime.Today.AddDays(-30);

    [ObservableProperty]
    private DateTime? _endDate = DateTime.Today;

    /// <summary>
    /// Both loads are started and discarded so construction does not wait on the services; their
    /// own catch blocks log failures, leaving the list empty. UpdateVisibility runs here so the
    /// flags match index 0 before any selection change.
    /// </summary>
    public ReportsViewModel(
        IReportService reportService,
        IPdfService pdfService,
        IExcelService excelService,
        IPrintService printService,
        ICustomerService customerService,
        IFilePickerService filePickerService,
        INotificationService notificationService,
        ISettingsService settingsService,
        IPaymentMethodService paymentMethodService)
    {
        _reportService = reportService;
        _pdfService = pdfService;
        _excelService = excelService;
        _printService = printService;
        _customerService = customerService;
        _filePickerService = filePickerService;
        _notificationService = notificationService;
        _settingsService = settingsService;
        _paymentMethodService = paymentMethodService;

        _ = LoadCustomersAsync();
        _ = LoadPaymentMethodsAsync();
        UpdateVisibility();
    }

    /// <summary>
    /// Fetches the active payment methods and refills PaymentMethods in place.
    /// </summary>
    private async Task LoadPaymentMethodsAsync()
    {
        try
        {
            var methods = await _paymentMethodService.GetActiveAsync();
            PaymentMethods.Clear();
            foreach (var m in methods)
            {
                PaymentMethods.Add(m);
            }
            // Prefers the seeded cash method by Id; if it is absent the first method is chosen,
            // and an empty list leaves the selection null.
            SelectedPaymentMethod = PaymentMethods.FirstOrDefault(p => p.Id == Domain.Constants.PaymentMethodSeedIds.Cash) ?? PaymentMethods.FirstOrDefault();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Raporlama ekranı ödeme yöntemi listesi çekilemedi.");
        }
    }

    /// <summary>
    /// Defaults used by the date range and cancelled reports until the user changes them.
    /// </summary>
    [ObservableProperty]
    private TransactionType _selectedTransactionType = TransactionType.Tahsilat;

    [ObservableProperty]
    private TransactionStatus _selectedTransactionStatus = TransactionStatus.Active;

    public ObservableCollection<PaymentMethod> PaymentMethods { get; } = new();

    [ObservableProperty]
    private PaymentMethod? _selectedPaymentMethod;

    /// <summary>
    /// Selecting the first customer lets the customer statement run immediately; with no customers
    /// SelectedCustomer stays null and generation stops with the "customer required" error.
    /// </summary>
    private async Task LoadCustomersAsync()
    {
        try
        {
            var customers = await _customerService.GetAllAsync();
            Customers.Clear();
            foreach (var c in customers)
            {
                Customers.Add(c);
            }
            if (Customers.Count > 0)
            {
                SelectedCustomer = Customers[0];
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Raporlama ekranı müşteri listesi çekilemedi.");
        }
    }

    partial void OnSelectedReportIndexChanged(int value)
    {
        UpdateVisibility();
    }

    /// <summary>
    /// Maps report indexes to inputs, for example index 4 (date range transactions) shows the date
    /// range, transaction type and status pickers, while index 1 shows none.
    /// </summary>
    private void UpdateVisibility()
    {
        IsCustomerVisible = SelectedReportIndex == 0;
        IsDateRangeVisible = SelectedReportIndex == 0 || SelectedReportIndex == 4 || SelectedReportIndex == 5 || SelectedReportIndex == 6 || SelectedReportIndex == 7;
        IsPaymentMethodVisible = SelectedReportIndex == 7;
        IsTransactionTypeVisible = (SelectedReportIndex == 4 || SelectedReportIndex == 8);
        IsStatusVisible = SelectedReportIndex == 4;
    }

    /// <summary>
    /// A null path means generation failed and its error was already shown, so nothing is opened.
    /// </summary>
    [RelayCommand]
    private async Task PreviewReportAsync()
    {
        var tempPath = await GeneratePdfToTempAsync();
        if (tempPath != null)
        {
            await _printService.OpenPdfAsync(tempPath);
        }
    }

    /// <summary>
    /// Reports only whether printing could start, based on the boolean from the print service.
    /// </summary>
    [RelayCommand]
    private async Task PrintReportAsync()
    {
        var tempPath = await GeneratePdfToTempAsync();
        if (tempPath != null)
        {
            var success = await _printService.PrintPdfAsync(tempPath);
            if (success)
                _notificationService.ShowSuccess("Yazdırma işlemi başlatıldı.");
            else
                _notificationService.ShowError("Yazdırma işlemi başlatılamadı.");
        }
    }

    /// <summary>
    /// The default name joins the cleaned report name with today's date as yyyy-MM-dd; cancelling
    /// the dialog returns before IsBusy is set.
    /// </summary>
    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        var reportName = CleanFileName(ReportTypes[SelectedReportIndex]);
        var defaultFileName = $"{reportName}_{DateTime.Now:yyyy-MM-dd}.pdf";
        var path = _filePickerService.SaveFileDialog("PDF Belgeleri (*.pdf)|*.pdf", defaultFileName);
        
        if (string.IsNullOrEmpty(path))
            return;

        IsBusy = true;
        ProgressText = "PDF Belgesi Üretiliyor...";

        try
        {
            // Validation exceptions thrown by the generator, such as a start date after the end
            // date, land in the catch below and reach the user as the error message.
            await GeneratePdfToPathAsync(path);
            _notificationService.ShowSuccess("PDF başarıyla dışa aktarıldı.");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "PDF rapor üretilirken hata.");
            _notificationService.ShowError($"PDF Aktarılamadı: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Same flow as the PDF export with an .xlsx filter and the Excel generator.
    /// </summary>
    [RelayCommand]
    private async Task ExportExcelAsync()
    {
        var reportName = CleanFileName(ReportTypes[SelectedReportIndex]);
        var defaultFileName = $"{reportName}_{DateTime.Now:yyyy-MM-dd}.xlsx";
        var path = _filePickerService.SaveFileDialog("Excel Çalışma Sayfaları (*.xlsx)|*.xlsx", defaultFileName);
        
        if (string.IsNullOrEmpty(path))
            return;

        IsBusy = true;
        ProgressText = "Excel Belgesi Üretiliyor...";

        try
        {
            await GenerateExcelToPathAsync(path);
            _notificationService.ShowSuccess("Excel başarıyla dışa aktarıldı.");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel rapor üretilirken hata.");
            _notificationService.ShowError($"Excel Aktarılamadı: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Writes the current report to a uniquely named PDF under the user's local application data,
    /// creating the folder if needed; the GUID in "N" format is 32 hex digits, so repeated previews
    /// never overwrite each other.
    /// </summary>
    private async Task<string?> GeneratePdfToTempAsync()
    {
        var tempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarmeVan", "Temp");
        if (!Directory.Exists(tempDir))
            Directory.CreateDirectory(tempDir);

        var reportName = CleanFileName(ReportTypes[SelectedReportIndex]);
        var path = Path.Combine(tempDir, $"{reportName}_temp_{Guid.NewGuid():N}.pdf");

        IsBusy = true;
        ProgressText = "Belge önizleme için hazırlanıyor...";
        // Unlike the export commands, this method catches errors itself and returns null, so
        // preview and print only need a null check.
        try
        {
            await GeneratePdfToPathAsync(path);
            return path;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Önizleme PDF'i üretilemedi.");
            _notificationService.ShowError($"Önizleme başarısız: {ex.Message}");
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task GeneratePdfToPathAsync(string path)
    {
        // StartDate is kept as given, midnight when the picker supplies a date only, and tagged
        // with the machine's current UTC offset.
        var startOffset = StartDate.HasValue ? new DateTimeOffset(StartDate.Value, DateTimeOffset.Now.Offset) : (DateTimeOffset?)null;
        // EndDate is pushed to the last tick of its day, 23:59:59.9999999, so records from
        // anywhere on the end day fall inside the range.
        var endOffset = EndDate.HasValue ? new DateTimeOffset(EndDate.Value.Date.AddDays(1).AddTicks(-1), DateTimeOffset.Now.Offset) : (DateTimeOffset?)null;

        // Checked after the offsets are built but before any service call, so an inverted range
        // never queries data.
        if (StartDate.HasValue && EndDate.HasValue && StartDate.Value > EndDate.Value)
        {
            throw new ArgumentException("Başlangıç tarihi bitiş tarihinden büyük olamaz.");
        }

        switch (SelectedReportIndex)
        {
            case 0: // Customer Statement
                // The customer statement needs a customer; its start offset is also passed to the
                // renderer along with the transactions.
                if (SelectedCustomer == null) throw new InvalidOperationException("Müşteri seçilmesi zorunludur.");
                var txs = await _reportService.GetCustomerStatementTransactionsAsync(SelectedCustomer.Id, startOffset, endOffset, false);
                await _pdfService.GenerateCustomerStatementPdfAsync(SelectedCustomer, txs, path, startOffset);
                break;
            case 1: // Receivables
                var debtors = await _reportService.GetReceivablesReportAsync();
                await _pdfService.GenerateReceivablesReportPdfAsync(debtors, path);
                break;
            case 2: // Overdue
                var overdue = await _reportService.GetOverdueReportAsync();
                await _pdfService.GenerateOverdueReportPdfAsync(overdue, path);
                break;
            // Ignores the date pickers: active records from today's local midnight up to the
            // current moment.
            case 3: // Daily Transactions
                var daily = await _reportService.GetTransactionsReportAsync(null, null, TransactionStatus.Active, DateTime.Today, DateTimeOffset.Now);
                await _pdfService.GenerateTransactionsReportPdfAsync(daily, "Günlük Hareket Raporu", DateTime.Today.ToString("dd.MM.yyyy"), path);
                break;
            case 4: // Date Range Transactions
                // The chosen status filter is passed here, so the status picker shown for this
                // report narrows the result.
                var txList = await _reportService.GetTransactionsReportAsync(null, SelectedTransactionType, SelectedTransactionStatus, startOffset, endOffset);
                // The period label prints the raw dates, so a null date shows as an empty side of
                // the range.
                await _pdfService.GenerateTransactionsReportPdfAsync(txList, "Tarih Aralığı Cari Hareket Raporu", $"{StartDate:dd.MM.yyyy} - {EndDate:dd.MM.yyyy}", path);
                break;
            // Uses the same today-to-now window as the daily transactions report, but queries
            // payments instead.
            case 5: // Daily Collections
                var payments = await _reportService.GetPaymentsReportAsync(null, null, DateTime.Today, DateTimeOffset.Now);
                await _pdfService.GenerateTransactionsReportPdfAsync(payments, "Günlük Tahsilat Raporu", DateTime.Today.ToString("dd.MM.yyyy"), path);
                break;
            // Runs from midnight on the first of the current month, in the current offset, to now;
            // the label is the month name and year in the current culture.
            case 6: // Monthly Collections
                var firstDayOfMonth = new DateTimeOffset(DateTime.Today.Year, DateTime.Today.Month, 1, 0, 0, 0, DateTimeOffset.Now.Offset);
                var monthPayments = await _reportService.GetPaymentsReportAsync(null, null, firstDayOfMonth, DateTimeOffset.Now);
                await _pdfService.GenerateTransactionsReportPdfAsync(monthPayments, "Aylık Tahsilat Raporu", DateTime.Today.ToString("MMMM yyyy"), path);
                break;
            case 7: // Payments by Method
                // The selected method's Id narrows the query; with no selection a null Id is
                // passed and the heading falls back to "Diğer".
                var methodPayments = await _reportService.GetPaymentsReportAsync(null, SelectedPaymentMethod?.Id, startOffset, endOffset);
                var methodName = SelectedPaymentMethod?.Name ?? "Diğer";
                await _pdfService.GenerateTransactionsReportPdfAsync(methodPayments, $"Tahsilat Raporu ({methodName})", $"{StartDate:dd.MM.yyyy} - {EndDate:dd.MM.yyyy}", path);
                break;
            // Cancelled records over all dates, narrowed only by the chosen transaction type,
            // through the overload without date bounds.
            case 8: // Cancelled
                var cancelled = await _reportService.GetTransactionsReportAsync(null, SelectedTransactionType, TransactionStatus.Cancelled);
                await _pdfService.GenerateTransactionsReportPdfAsync(cancelled, "İptal Edilen Cari Hareketler Raporu", "Tüm Dönemler", path);
                break;
            // Balances come from the customer service rather than the report service.
            case 9: // Balance Summary
                var balances = await _customerService.GetCustomersWithBalancesAsync(null, false);
                await _pdfService.GenerateCustomerBalancesReportPdfAsync(balances, "Müşteri Cari Bakiye Özet Raporu", path);
                break;
        }
    }

    /// <summary>
    /// Mirrors GeneratePdfToPathAsync case by case with the same index mapping, offset rules and
    /// date check, writing through the Excel service instead.
    /// </summary>
    private async Task GenerateExcelToPathAsync(string path)
    {
        var startOffset = StartDate.HasValue ? new DateTimeOffset(StartDate.Value, DateTimeOffset.Now.Offset) : (DateTimeOffset?)null;
        var endOffset = EndDate.HasValue ? new DateTimeOffset(EndDate.Value.Date.AddDays(1).AddTicks(-1), DateTimeOffset.Now.Offset) : (DateTimeOffset?)null;

        if (StartDate.HasValue && EndDate.HasValue && StartDate.Value > EndDate.Value)
        {
            throw new ArgumentException("Başlangıç tarihi bitiş tarihinden büyük olamaz.");
        }

        // A null profile from settings is replaced by a new BusinessProfile with a fixed business
        // name.
        var profile = await _settingsService.GetBusinessProfileAsync() ?? new BusinessProfile { BusinessName = "Veresiye Pro" };

        switch (SelectedReportIndex)
        {
            case 0: // Customer Statement
                if (SelectedCustomer == null) throw new InvalidOperationException("Müşteri seçilmesi zorunludur.");
                var txs = await _reportService.GetCustomerStatementTransactionsAsync(SelectedCustomer.Id, startOffset, endOffset, false);
                await _excelService.ExportCustomerStatementExcelAsync(SelectedCustomer, txs, path, startOffset);
                break;
            case 1: // Receivables
                var debtors = await _reportService.GetReceivablesReportAsync();
                await _excelService.ExportReceivablesExcelAsync(debtors, path);
                break;
            case 2: // Overdue
                var overdue = await _reportService.GetOverdueReportAsync();
                // The overdue export receives its sheet title explicitly, unlike the PDF overdue
                // renderer.
                await _excelService.ExportOverdueExcelAsync(overdue, "Vadesi Geçmiş Borç Listesi", path);
                break;
            case 3: // Daily Transactions
                var daily = await _reportService.GetTransactionsReportAsync(null, null, TransactionStatus.Active, DateTime.Today, DateTimeOffset.Now);
                await _excelService.ExportTransactionsExcelAsync(daily, "Günlük Cari Hareket Raporu", DateTime.Today.ToString("dd.MM.yyyy"), path);
                break;
            case 4: // Date Range Transactions
                var txList = await _reportService.GetTransactionsReportAsync(null, SelectedTransactionType, SelectedTransactionStatus, startOffset, endOffset);
                await _excelService.ExportTransactionsExcelAsync(txList, "Tarih Aralığı Cari Hareket Raporu", $"{StartDate:dd.MM.yyyy} - {EndDate:dd.MM.yyyy}", path);
                break;
            case 5: // Daily Collections
                var payments = await _reportService.GetPaymentsReportAsync(null, null, DateTime.Today, DateTimeOffset.Now);
                await _excelService.ExportTransactionsExcelAsync(payments, "Günlük Tahsilat Raporu", DateTime.Today.ToString("dd.MM.yyyy"), path);
                break;
            case 6: // Monthly Collections
                var firstDayOfMonth = new DateTimeOffset(DateTime.Today.Year, DateTime.Today.Month, 1, 0, 0, 0, DateTimeOffset.Now.Offset);
                var monthPayments = await _reportService.GetPaymentsReportAsync(null, null, firstDayOfMonth, DateTimeOffset.Now);
                await _excelService.ExportTransactionsExcelAsync(monthPayments, "Aylık Tahsilat Raporu", DateTime.Today.ToString("MMMM yyyy"), path);
                break;
            case 7: // Payments by Method
                var methodPayments = await _reportService.GetPaymentsReportAsync(null, SelectedPaymentMethod?.Id, startOffset, endOffset);
                var methodName = SelectedPaymentMethod?.Name ?? "Diğer";
                await _excelService.ExportTransactionsExcelAsync(methodPayments, $"Tahsilat Raporu ({methodName})", $"{StartDate:dd.MM.yyyy} - {EndDate:dd.MM.yyyy}", path);
                break;
            case 8: // Cancelled
                var cancelled = await _reportService.GetTransactionsReportAsync(null, SelectedTransactionType, TransactionStatus.Cancelled);
                await _excelService.ExportTransactionsExcelAsync(cancelled, "İptal Edilen Cari Hareketler Raporu", "Tüm Dönemler", path);
                break;
            case 9: // Balance Summary
                var balances = await _customerService.GetCustomersWithBalancesAsync(null, false);
                await _excelService.ExportBalancesExcelAsync(balances, "Müşteri Cari Bakiye Özet Raporu", path);
                break;
        }
    }

    /// <summary>
    /// Makes a report name usable as a file name, for example "Müşteri Hesap Ekstresi" becomes
    /// "Müşteri_Hesap_Ekstresi".
    /// </summary>
    private string CleanFileName(string fileName)
    {
        // The invalid character set comes from the running platform; each match becomes an
        // underscore, while letters such as Turkish ones are kept.
        foreach (var invalidChar in Path.GetInvalidFileNameChars())
        {
            fileName = fileName.Replace(invalidChar, '_');
        }
        // Spaces are valid in file names, so they are replaced separately after the invalid
        // characters.
        return fileName.Replace(" ", "_");
    }
}
