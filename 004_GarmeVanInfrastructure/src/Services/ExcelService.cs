/*
 * Builds Excel workbooks with ClosedXML for five reports (customer statement, receivables,
 * transactions, overdue entries and balance summary) and for a blank customer import template.
 * Each report method reads the business name from settings and lays out the same frame: the name
 * in A1, a subtitle in A2, headers in row 4, data from row 5, and a totals row just below the
 * data. It then adds borders, applies the optional filter and frozen rows from settings, sizes the
 * columns and saves to outputPath. Statement rows and their running balance come from
 * StatementLinesAsync, which asks the report service for a carry-over balance when a start date is
 * given. The small static helpers are internal, so other classes in the assembly can reuse the
 * same labels and calculations.
 */
using ClosedXML.Excel;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Infrastructure.Services;

public class ExcelService : IExcelService
{
    /// <summary>
    /// Supplies the business profile for the A1 title and the two boolean report settings read by
    /// ApplySheetViewAsync.
    /// </summary>
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Used only by the customer statement, to fetch the carry-over balance when a start date is
    /// given.
    /// </summary>
    private readonly IReportService _reportService;

    public ExcelService(ISettingsService settingsService, IReportService reportService)
    {
        _settingsService = settingsService;
        _reportService = reportService;
    }

    /// <summary>
    /// Falls back to a fixed default name when the profile or its name is null; an empty name is
    /// not null, so it is kept. Every report method calls this first; the import template does not.
    /// </summary>
    private async Task<string> GetBusinessNameAsync()
    {
        var business = await _settingsService.GetBusinessProfileAsync();
        return business?.BusinessName ?? "Veresiye Pro";
    }

    /// <summary>
    /// The filter over the data rows and the frozen rows 1 to 4 (name, subtitle, blank line and
    /// headers) follow the report settings ReportExcelEnableFilters / ReportExcelFreezeHeader.
    /// </summary>
    private async Task ApplySheetViewAsync(IXLWorksheet worksheet, string filterRange)
    {
        // Callers pass a range from the header row 4 to the last data row, so the totals row below
        // stays outside the filter and is not sorted with the data.
        if (await _settingsService.GetSettingAsync<bool>("ReportExcelEnableFilters")) worksheet.Range(filterRange).SetAutoFilter();
        if (await _settingsService.GetSettingAsync<bool>("ReportExcelFreezeHeader")) worksheet.SheetView.FreezeRows(4);
    }

    /// <summary>
    /// Writes the statement in four steps: a header frame, one row per StatementLine, a totals row,
    /// then the view settings and save. The token is used only for the report-service call inside
    /// StatementLinesAsync.
    /// </summary>
    public async Task ExportCustomerStatementExcelAsync(Customer customer, List<AccountTransaction> transactions, string outputPath, DateTimeOffset? startDate = null, CancellationToken cancellationToken = default)
    {
        string businessName = await GetBusinessNameAsync();

        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Hesap Ekstresi");

        worksheet.Cell("A1").Value = businessName;
        worksheet.Cell("A1").Style.Font.Bold = true;
        worksheet.Cell("A1").Style.Font.FontSize = 14;

        // The date shown is the export date, not startDate or the last entry date.
        worksheet.Cell("A2").Value = $"Müşteri: {customer.FullName} ({customer.CustomerCode}) — Ekstre Tarihi: {DateTime.Now:dd.MM.yyyy}";
        worksheet.Cell("A2").Style.Font.Italic = true;

        // Indices 3 to 5 are the debit, credit and balance columns, so only those headers are
        // right-aligned to match the amounts below them.
        string[] headers = ["Tarih", "İşlem No", "Açıklama", "Borç", "Tahsilat", "Bakiye", "Durum"];
        for (int i = 0; i < headers.Length; i++)
        {
            var cell = worksheet.Cell(4, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0B2E6B");
            cell.Style.Alignment.Horizontal = (i == 3 || i == 4 || i == 5) ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
        }

        // Data starts at row 5; the SUM formulas and filter ranges below assume this starting row.
        int row = 5;
        // Holds the balance of the last line written, so the totals row shows the closing balance.
        // With no lines it stays 0.
        decimal runningBalance = 0;

        foreach (var line in await StatementLinesAsync(_reportService, customer, transactions, startDate, cancellationToken))
        {
            // Each line already carries its balance after the entry, so the value is copied here
            // rather than recomputed.
            runningBalance = line.Balance;

            worksheet.Cell(row, 1).Value = line.Date;
            worksheet.Cell(row, 2).Value = line.Number;
            worksheet.Cell(row, 3).Value = line.Description;
            worksheet.Cell(row, 4).Value = line.Debit;
            worksheet.Cell(row, 5).Value = line.Credit;
            worksheet.Cell(row, 6).Value = line.Balance;
            // Any status other than Active is shown with the cancelled label.
            worksheet.Cell(row, 7).Value = line.Status == TransactionStatus.Active ? "Aktif" : "İptal Edildi";

            worksheet.Cell(row, 1).Style.NumberFormat.Format = "dd.MM.yyyy";
            worksheet.Cell(row, 4).Style.NumberFormat.Format = "#,##0.00 \"₺\"";
            worksheet.Cell(row, 5).Style.NumberFormat.Format = "#,##0.00 \"₺\"";
            worksheet.Cell(row, 6).Style.NumberFormat.Format = "#,##0.00 \"₺\"";

            // A cancelled entry is struck through; its debit and credit are zero, so the SUM
            // totals ignore it.
            if (line.Status == TransactionStatus.Cancelled)
            {
                // The style is set on the whole sheet row, so every column of a cancelled entry is
                // struck through and grey.
                worksheet.Row(row).Style.Font.Strikethrough = true;
                worksheet.Row(row).Style.Font.FontColor = XLColor.Gray;
            }

            row++;
        }

        // With 3 lines, the data fills rows 5 to 7, lastRow is 7, the totals go on row 8, and the
        // formula becomes SUM(D5:D7).
        int lastRow = row - 1;
        worksheet.Cell(row, 3).Value = "Toplamlar:";
        worksheet.Cell(row, 3).Style.Font.Bold = true;
        // Debit and credit totals are live formulas, so Excel recalculates them if a cell is
        // edited after export.
        worksheet.Cell(row, 4).FormulaA1 = $"=SUM(D5:D{lastRow})";
        worksheet.Cell(row, 4).Style.Font.Bold = true;
        worksheet.Cell(row, 4).Style.NumberFormat.Format = "#,##0.00 \"₺\"";

        worksheet.Cell(row, 5).FormulaA1 = $"=SUM(E5:E{lastRow})";
        worksheet.Cell(row, 5).Style.Font.Bold = true;
        worksheet.Cell(row, 5).Style.NumberFormat.Format = "#,##0.00 \"₺\"";

        // The balance total is the closing running balance written as a value, not a sum. Summing
        // column F would add every intermediate balance.
        worksheet.Cell(row, 6).Value = runningBalance;
        worksheet.Cell(row, 6).Style.Font.Bold = true;
        worksheet.Cell(row, 6).Style.NumberFormat.Format = "#,##0.00 \"₺\"";

        // The bordered range runs from the header row through the totals row, which is one row
        // further down than the filter range.
        worksheet.Range($"A4:G{row}").Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        worksheet.Range($"A4:G{row}").Style.Border.OutsideBorder = XLBorderStyleValues.Medium;

        await ApplySheetViewAsync(worksheet, $"A4:G{lastRow}");
        // Runs after all values and formats are set, so column widths fit the final contents.
        worksheet.Columns().AdjustToContents();

        // The workbook is disposed by the using declaration only after it has been saved.
        workbook.SaveAs(outputPath);
    }

    /// <summary>One statement row: the opening carry-over or an entry, with the balance after it.</summary>
    internal sealed record StatementLine(DateTime Date, string Number, string Description, decimal Debit, decimal Credit,
        decimal Balance, TransactionStatus Status);

    /// <summary>The rows of a customer statement and their running balance; PdfService prints the same rows.</summary>
    internal static async Task<List<StatementLine>> StatementLinesAsync(IReportService reportService, Customer customer,
        List<AccountTransaction> transactions, DateTimeOffset? startDate, CancellationToken cancellationToken)
    {
        // Lines are produced in print order: at most one carry-over row first, then one row per
        // kept transaction.
        var lines = new List<StatementLine>();
        decimal runningBalance = 0;

        // A statement with a start date opens with the balance carried from before it, so it closes at
        // the customer's balance at its end date.
        if (startDate is { } start)
        {
            // A positive result means the customer owes, matching BalanceKind. For example, -300
            // gives a row with debit 0, credit 300 and balance -300.
            runningBalance = await reportService.GetCustomerDevirBakiyesiAsync(customer.Id, start, cancellationToken);
            lines.Add(new StatementLine(start.Date, "DEVİR", $"{start:dd.MM.yyyy} Öncesi Devreden Bakiye",
                Math.Max(runningBalance, 0), Math.Max(-runningBalance, 0), runningBalance, TransactionStatus.Active));
        }
        // Else only a positive opening balance with a type of Debt or Credit gets a row and seeds the
        // running balance; a zero amount or type None starts at 0. Debt adds to the balance, any
        // other type subtracts, so a 1200 credit opening gives -1200.
        else if (customer.OpeningBalance > 0 && customer.OpeningBalanceType != OpeningBalanceType.None)
        {
            bool isDebt = customer.OpeningBalanceType == OpeningBalanceType.Debt;
            runningBalance = isDebt ? customer.OpeningBalance : -customer.OpeningBalance;
            // The opening row is dated on the customer's creation date, so it sorts before the
            // entries in time.
            lines.Add(new StatementLine(customer.CreatedAt.Date, "DEVİR", "Açılış Devir Bakiyesi",
                isDebt ? customer.OpeningBalance : 0, isDebt ? 0 : customer.OpeningBalance, runningBalance, TransactionStatus.Active));
        }
        // Opening-balance entries are dropped here; the opening amount is the row above, taken from
        // the customer. Rows are ordered by transaction date, and entries on the same date keep their
        // creation order, so the running balance follows the sequence in which entries were
        // recorded.
        var orderedTxns = transactions
            .Where(t => t.TransactionType != TransactionType.OpeningCredit && t.TransactionType != TransactionType.OpeningDebt)
            .OrderBy(t => t.TransactionDate)
            .ThenBy(t => t.CreatedAt)
            .ToList();

        // Every transaction left after the filter produces exactly one line, whatever its status.
        foreach (var txn in orderedTxns)
        {
            decimal debit = 0;
            decimal credit = 0;

            // Cancelled transactions still get a row, but with zero debit and credit and an
            // unchanged balance.
            if (txn.Status == TransactionStatus.Active)
            {
                // Only Borc and BorcDuzeltme raise the balance. Every other active type, including
                // AlacakDuzeltme, is treated as a collection and lowers it. A new transaction type
                // must be placed on the correct side here.
                if (txn.TransactionType == TransactionType.Borc || txn.TransactionType == TransactionType.BorcDuzeltme)
                {
                    // Example: a balance of 500 plus a 200 Borc entry gives 700; a later 150
                    // collection brings it to 550.
                    debit = txn.Amount;
                    runningBalance += txn.Amount;
                }
                else
                {
                    credit = txn.Amount;
                    runningBalance -= txn.Amount;
                }
            }

            // A cancelled entry repeats the previous balance, so its line shows the balance
            // unchanged.
            lines.Add(new StatementLine(txn.TransactionDate.Date, txn.TransactionNumber, txn.Description, debit, credit,
                runningBalance, txn.Status));
        }

        return lines;
    }

    /// <summary>
    /// Turkish label of an entry type (shared with PdfService). Types not mapped here fall back to
    /// their enum name, so new types still appear, only without a Turkish label.
    /// </summary>
    internal static string TypeName(TransactionType type) => type switch
    {
        TransactionType.Borc => "Borç",
        TransactionType.Tahsilat => "Tahsilat",
        TransactionType.BorcDuzeltme => "Borç Düzeltme",
        TransactionType.AlacakDuzeltme => "Alacak Düzeltme",
        _ => type.ToString()
    };

    /// <summary>
    /// Whole days from the due date up to today; a future due date gives a negative number, and no
    /// due date gives 0. Due 10 days ago gives 10 ("10 Gün Gecikti").
    /// </summary>
    internal static int DaysOverdue(AccountTransaction txn) =>
        txn.DueDate.HasValue ? (DateTime.Today - txn.DueDate.Value.ToDateTime(TimeOnly.MinValue)).Days : 0;

    /// <summary>Positive means the customer owes and negative means the shop owes.</summary>
    internal static string BalanceKind(decimal balance) => balance > 0 ? "Borçlu" : (balance < 0 ? "Alacaklı" : "Dengede");

    /// <summary>
    /// Writes customers in the order given and with their signed balances as given. No sorting or
    /// filtering by sign is done here, so the caller decides who appears.
    /// </summary>
    public async Task ExportReceivablesExcelAsync(List<CustomerDebtDto> customers, string outputPath, CancellationToken cancellationToken = default)
    {
        string businessName = await GetBusinessNameAsync();

        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Borçlu Cariler");

        worksheet.Cell("A1").Value = businessName;
        worksheet.Cell("A1").Style.Font.Bold = true;
        worksheet.Cell("A1").Style.Font.FontSize = 14;

        // Unlike the statement, this subtitle includes the time of export.
        worksheet.Cell("A2").Value = $"Alacak Borçlu Müşteriler Listesi — Tarih: {DateTime.Now:dd.MM.yyyy HH:mm}";
        worksheet.Cell("A2").Style.Font.Italic = true;

        string[] headers = ["Müşteri Kodu", "Cari Adı", "Telefon No", "Borç Bakiyesi"];
        for (int i = 0; i < headers.Length; i++)
        {
            var cell = worksheet.Cell(4, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0B2E6B");
            // Only the balance column (index 3) is right-aligned.
            cell.Style.Alignment.Horizontal = i == 3 ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
        }

        int row = 5;
        foreach (var customer in customers)
        {
            worksheet.Cell(row, 1).Value = customer.Code;
            worksheet.Cell(row, 2).Value = customer.Name;
            // A null phone shows as "-" so the cell is never empty.
            worksheet.Cell(row, 3).Value = customer.Phone ?? "-";
            worksheet.Cell(row, 4).Value = customer.Balance;
            worksheet.Cell(row, 4).Style.NumberFormat.Format = "#,##0.00 \"₺\"";
            row++;
        }

        int lastRow = row - 1;
        worksheet.Cell(row, 2).Value = "Toplam Alacak:";
        worksheet.Cell(row, 2).Style.Font.Bold = true;
        // Sums the signed balances in column D, so any negative balance in the list lowers the
        // total.
        worksheet.Cell(row, 4).FormulaA1 = $"=SUM(D5:D{lastRow})";
        worksheet.Cell(row, 4).Style.Font.Bold = true;
        worksheet.Cell(row, 4).Style.NumberFormat.Format = "#,##0.00 \"₺\"";

        worksheet.Range($"A4:D{row}").Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        worksheet.Range($"A4:D{row}").Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        await ApplySheetViewAsync(worksheet, $"A4:D{lastRow}");
        worksheet.Columns().AdjustToContents();

        workbook.SaveAs(outputPath);
    }

    /// <summary>
    /// Rows follow the list order. Cancelled entries are written struck through but keep their
    /// amount in the cell.
    /// </summary>
    public async Task ExportTransactionsExcelAsync(List<AccountTransaction> transactions, string title, string dateRangeText, string outputPath, CancellationToken cancellationToken = default)
    {
        string businessName = await GetBusinessNameAsync();

        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Hareket Raporu");

        worksheet.Cell("A1").Value = businessName;
        worksheet.Cell("A1").Style.Font.Bold = true;
        worksheet.Cell("A1").Style.Font.FontSize = 14;

        // title and dateRangeText are inserted into the subtitle exactly as given, separated by
        // dashes.
        worksheet.Cell("A2").Value = $"{title} — Dönem: {dateRangeText} — Raporlama: {DateTime.Now:dd.MM.yyyy HH:mm}";
        worksheet.Cell("A2").Style.Font.Italic = true;

        string[] headers = ["Tarih", "İşlem No", "Müşteri Kodu", "Müşteri Cari", "İşlem Türü", "Açıklama", "Tutar", "Ödeme Yöntemi", "Durum"];
        for (int i = 0; i < headers.Length; i++)
        {
            var cell = worksheet.Cell(4, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0B2E6B");
            cell.Style.Alignment.Horizontal = i == 6 ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
        }

        int row = 5;
        foreach (var txn in transactions)
        {
            // A transaction without a loaded customer gets a placeholder that is used only to fill
            // the code and name cells of its row.
            var customer = txn.Customer ?? new Customer { FullName = "Bilinmeyen Müşteri", CustomerCode = "-" };
            worksheet.Cell(row, 1).Value = txn.TransactionDate.Date;
            worksheet.Cell(row, 2).Value = txn.TransactionNumber;
            worksheet.Cell(row, 3).Value = customer.CustomerCode;
            worksheet.Cell(row, 4).Value = customer.FullName;
            // Unmapped types fall back to their enum name through TypeName.
            worksheet.Cell(row, 5).Value = TypeName(txn.TransactionType);
            worksheet.Cell(row, 6).Value = txn.Description;
            // The amount is written unsigned whatever the type, so the total below adds debts and
            // collections together, including those of cancelled rows.
            worksheet.Cell(row, 7).Value = txn.Amount;
            worksheet.Cell(row, 8).Value = txn.PaymentMethod != null ? txn.PaymentMethod.Name : "-";
            // This report uses the shorter cancelled label, not the one used on the statement.
            worksheet.Cell(row, 9).Value = txn.Status == TransactionStatus.Active ? "Aktif" : "İptal";

            worksheet.Cell(row, 1).Style.NumberFormat.Format = "dd.MM.yyyy";
            worksheet.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00 \"₺\"";
            
            if (txn.Status == TransactionStatus.Cancelled)
            {
                worksheet.Row(row).Style.Font.Strikethrough = true;
                worksheet.Row(row).Style.Font.FontColor = XLColor.Gray;
            }

            row++;
        }

        int lastRow = row - 1;
        worksheet.Cell(row, 6).Value = "Toplam:";
        worksheet.Cell(row, 6).Style.Font.Bold = true;
        worksheet.Cell(row, 7).FormulaA1 = $"=SUM(G5:G{lastRow})";
        worksheet.Cell(row, 7).Style.Font.Bold = true;
        worksheet.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00 \"₺\"";

        worksheet.Range($"A4:I{row}").Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        worksheet.Range($"A4:I{row}").Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        await ApplySheetViewAsync(worksheet, $"A4:I{lastRow}");
        worksheet.Columns().AdjustToContents();

        workbook.SaveAs(outputPath);
    }

    /// <summary>
    /// Lists the entries as given. The method does not check due dates or status, so the caller's
    /// selection decides what counts as overdue.
    /// </summary>
    public async Task ExportOverdueExcelAsync(List<AccountTransaction> transactions, string title, string outputPath, CancellationToken cancellationToken = default)
    {
        string businessName = await GetBusinessNameAsync();

        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Vadesi Geçenler");

        worksheet.Cell("A1").Value = businessName;
        worksheet.Cell("A1").Style.Font.Bold = true;
        worksheet.Cell("A1").Style.Font.FontSize = 14;

        worksheet.Cell("A2").Value = $"{title} — Tarih: {DateTime.Now:dd.MM.yyyy HH:mm}";
        worksheet.Cell("A2").Style.Font.Italic = true;

        string[] headers = ["Müşteri Kodu", "Cari Adı", "İşlem No", "Borç Tarihi", "Vade Tarihi", "Gecikme Süresi", "Borç Tutarı"];
        for (int i = 0; i < headers.Length; i++)
        {
            var cell = worksheet.Cell(4, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0B2E6B");
            cell.Style.Alignment.Horizontal = i == 6 ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
        }

        int row = 5;
        foreach (var txn in transactions)
        {
            var customer = txn.Customer ?? new Customer { FullName = "Bilinmeyen Müşteri", CustomerCode = "-" };
            worksheet.Cell(row, 1).Value = customer.CustomerCode;
            worksheet.Cell(row, 2).Value = customer.FullName;
            worksheet.Cell(row, 3).Value = txn.TransactionNumber;
            worksheet.Cell(row, 4).Value = txn.TransactionDate.Date;
            // The due date is converted at midnight, so only the date part appears under the date
            // format set below.
            worksheet.Cell(row, 5).Value = txn.DueDate?.ToDateTime(TimeOnly.MinValue).Date;
            // Example: a due date 10 days before today gives "10 Gün Gecikti"; a future due date
            // would show a negative count.
            worksheet.Cell(row, 6).Value = $"{DaysOverdue(txn)} Gün Gecikti";
            worksheet.Cell(row, 7).Value = txn.Amount;

            worksheet.Cell(row, 4).Style.NumberFormat.Format = "dd.MM.yyyy";
            worksheet.Cell(row, 5).Style.NumberFormat.Format = "dd.MM.yyyy";
            worksheet.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00 \"₺\"";
            row++;
        }

        int lastRow = row - 1;
        worksheet.Cell(row, 6).Value = "Toplam Geciken:";
        worksheet.Cell(row, 6).Style.Font.Bold = true;
        // Sums every listed amount as an overdue total.
        worksheet.Cell(row, 7).FormulaA1 = $"=SUM(G5:G{lastRow})";
        worksheet.Cell(row, 7).Style.Font.Bold = true;
        worksheet.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00 \"₺\"";

        worksheet.Range($"A4:G{row}").Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        worksheet.Range($"A4:G{row}").Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        await ApplySheetViewAsync(worksheet, $"A4:G{lastRow}");
        worksheet.Columns().AdjustToContents();

        workbook.SaveAs(outputPath);
    }

    /// <summary>
    /// Shows each customer's balance as a magnitude plus a direction label, with the sign carried
    /// by the label and the font colour.
    /// </summary>
    public async Task ExportBalancesExcelAsync(List<CustomerDebtDto> balances, string title, string outputPath, CancellationToken cancellationToken = default)
    {
        string businessName = await GetBusinessNameAsync();

        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Cari Hesap Özetleri");

        worksheet.Cell("A1").Value = businessName;
        worksheet.Cell("A1").Style.Font.Bold = true;
        worksheet.Cell("A1").Style.Font.FontSize = 14;

        worksheet.Cell("A2").Value = $"{title} — Tarih: {DateTime.Now:dd.MM.yyyy HH:mm}";
        worksheet.Cell("A2").Style.Font.Italic = true;

        string[] headers = ["Müşteri Kodu", "Ad Soyad / Firma", "Telefon No", "Net Bakiye", "Bakiye Tipi"];
        for (int i = 0; i < headers.Length; i++)
        {
            var cell = worksheet.Cell(4, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0B2E6B");
            cell.Style.Alignment.Horizontal = i == 3 ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
        }

        int row = 5;
        foreach (var bal in balances)
        {
            worksheet.Cell(row, 1).Value = bal.Code;
            worksheet.Cell(row, 2).Value = bal.Name;
            worksheet.Cell(row, 3).Value = bal.Phone ?? "-";
            // Example: a balance of -250 is written as 250, labelled "Alacaklı" and coloured
            // green.
            worksheet.Cell(row, 4).Value = Math.Abs(bal.Balance);
            worksheet.Cell(row, 5).Value = BalanceKind(bal.Balance);

            worksheet.Cell(row, 4).Style.NumberFormat.Format = "#,##0.00 \"₺\"";
            // A zero balance gets no colour and is labelled "Dengede".
            if (bal.Balance > 0)
            {
                worksheet.Cell(row, 4).Style.Font.FontColor = XLColor.Red;
            }
            else if (bal.Balance < 0)
            {
                worksheet.Cell(row, 4).Style.Font.FontColor = XLColor.Green;
            }

            row++;
        }

        int lastRow = row - 1;
        // The total is not a SUM over column D, which holds absolute values. Balances of 300 and
        // -100 would give 400 there, not the net value written here.
        worksheet.Cell(row, 3).Value = "Toplam Net Alacak:";
        worksheet.Cell(row, 3).Style.Font.Bold = true;
        // The total nets the signed balances, so 300 owed plus 100 owed back gives a net 200.
        worksheet.Cell(row, 4).Value = balances.Sum(b => b.Balance);
        worksheet.Cell(row, 4).Style.Font.Bold = true;
        worksheet.Cell(row, 4).Style.NumberFormat.Format = "#,##0.00 \"₺\"";

        worksheet.Range($"A4:E{row}").Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        worksheet.Range($"A4:E{row}").Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        await ApplySheetViewAsync(worksheet, $"A4:E{lastRow}");
        worksheet.Columns().AdjustToContents();

        workbook.SaveAs(outputPath);
    }

    /// <summary>
    /// Writes a fixed two-sheet-free layout: headers in row 1 and one sample row. It reads no
    /// settings and awaits nothing, so the work runs synchronously and a completed task is
    /// returned.
    /// </summary>
    public Task ExportCustomerImportTemplateAsync(string outputPath, CancellationToken cancellationToken = default)
    {
        using var workbook = new XLWorkbook();

        // --- Template Sheet ---
        var templateSheet = workbook.Worksheets.Add("Müşteri İçe Aktarma Şablonu");

        // The header text marks which fields are optional or required and lists the accepted
        // opening-balance type words.
        string[] headers =
        [
            "Müşteri Kodu (Opsiyonel)", "Ad Soyad (Zorunlu)", "Telefon", "İkincil Telefon",
            "Adres", "Not", "Kredi Limiti", "Açılış Bakiyesi", "Açılış Bakiyesi Türü (Boş / Borç / Alacak)"
        ];

        for (int i = 0; i < headers.Length; i++)
        {
            var cell = templateSheet.Cell(1, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0B2E6B");
        }

        // Sample row
        templateSheet.Cell(2, 1).Value = "";
        // The sample row shows the expected kind of value for each column; its note cell asks the
        // user to replace it.
        templateSheet.Cell(2, 2).Value = "Ahmet Yılmaz";
        templateSheet.Cell(2, 3).Value = "5551234567";
        templateSheet.Cell(2, 4).Value = "";
        templateSheet.Cell(2, 5).Value = "Örnek Mahallesi No:1";
        templateSheet.Cell(2, 6).Value = "Örnek satır — silip kendi verinizi girin";
        // Limit and opening balance are written as numbers, not text, so they keep numeric cell
        // types.
        templateSheet.Cell(2, 7).Value = 5000;
        templateSheet.Cell(2, 8).Value = 1200;
        // "Borç" is one of the type words listed in the last header.
        templateSheet.Cell(2, 9).Value = "Borç";

        templateSheet.Range(1, 1, 1, headers.Length).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        // Only row 1 is frozen here because the headers sit in row 1, unlike the reports, which
        // use row 4.
        templateSheet.SheetView.FreezeRows(1);
        templateSheet.Columns().AdjustToContents();

        workbook.SaveAs(outputPath);
        // Returned after SaveAs finishes, so the file is written by the time the caller sees
        // completion.
        return Task.CompletedTask;
    }
}
