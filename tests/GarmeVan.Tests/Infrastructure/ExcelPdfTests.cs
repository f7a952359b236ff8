/*
 * Drives the Excel and PDF writers and reads their output back, checking the figures that land in
 * the files. Excel files are opened with ClosedXML. PDFs are turned into text by the external
 * pdftotext tool. Several tests feed the writers in-memory entries built here, without saving
 * them. Others build a ledger through LedgerTests and pass report query results to the writers.
 * The Sheet and PdfText helpers are internal so LedgerTests can reuse them on its own exports.
 */
using System.Diagnostics;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Constants;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Tests.Infrastructure;

public class ExcelPdfTests
{
    /// <summary>
    /// The footer's Turkish letters must come back unchanged from pdftotext, so the text search
    /// checks the font's coverage as well as the setting.
    /// </summary>
    private const string Footer = "Deneme alt yazısı — İğdır Şubesi";

    /// <summary>
    /// Never saved to the database; the statement writers receive it directly. Its 100 debt opening
    /// becomes the statement's carried balance.
    /// </summary>
    private static readonly Customer Customer = new()
    {
        Id = Guid.NewGuid(), CustomerCode = "K-0001", FullName = "Şükrü Çağlar",
        OpeningBalance = 100m, OpeningBalanceType = OpeningBalanceType.Debt, CreatedAt = DateTimeOffset.UtcNow.AddDays(-10),
    };

    /// <summary>
    /// Builds a fresh list on each call because each export is given its own entries. The third
    /// entry is cancelled, so the running balance must skip it: 100 + 1234.50 = 1334.50, then − 200
    /// = 1134.50, and it stays 1134.50 after N-3.
    /// </summary>
    private static List<AccountTransaction> Entries() =>
    [
        Entry("N-1", TransactionType.Borc, 1234.50m, TransactionStatus.Active, -3),
        Entry("N-2", TransactionType.Tahsilat, 200m, TransactionStatus.Active, -2),
        Entry("N-3", TransactionType.Borc, 999m, TransactionStatus.Cancelled, -1),
    ];

    /// <summary>
    /// The days offset moves the transaction date and the due date together, so N-1 is three days
    /// old and already past due.
    /// </summary>
    private static AccountTransaction Entry(string number, TransactionType type, decimal amount, TransactionStatus status, int days) => new()
    {
        Id = Guid.NewGuid(), CustomerId = Customer.Id, Customer = Customer, TransactionNumber = number, TransactionType = type,
        Amount = amount, Status = status, Description = "Kumaş alımı", TransactionDate = DateTimeOffset.UtcNow.AddDays(days),
        DueDate = DateOnly.FromDateTime(DateTime.Today.AddDays(days)), CreatedAt = DateTimeOffset.UtcNow,
    };

    [Fact]
    public async Task ImportTemplate_FilledAndImported_CreatesTheCustomers_AndReportsTheBadRow()
    {
        using var db = await TestDb.CreateAsync();
        var path = Path.Combine(db.Folder, "sablon.xlsx");
        await db.Get<IExcelService>().ExportCustomerImportTemplateAsync(path);

        // The workbook is disposed before the import reads the file, so the saved file is
        // complete.
        using (var book = new XLWorkbook(path))
        {
            var sheet = book.Worksheets.First();
            // Nine cells per row match the template's columns. The second row gives its credit
            // limit as a number and its opening balance as text, to check that both are parsed.
            // The third row has an opening type of neither 'Borç' nor 'Alacak', which makes it
            // fail.
            XLCellValue[][] rows =
            [
                ["", "Zeynep Çelik", "5321112233", "", "Kadıköy", "", "", "", ""],
                ["K-77", "Ömer Şahin", "", "", "", "Toptancı", 2000, "150", "Alacak"],
                ["", "Hatalı Satır", "", "", "", "", "", "", "Yanlış"],
            ];
            // Data starts at sheet row 2, below the template's header. The third data row
            // therefore lands on sheet row 4, the row number the import error reports.
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < 9; c++)
                    sheet.Cell(r + 2, c + 1).Value = rows[r][c];
            book.Save();
        }

        var result = await db.Get<ICustomerService>().ImportFromExcelAsync(path);

        // The bad row is counted and reported, and the other two rows are still imported.
        Assert.Equal((3, 2, 1), (result.TotalRows, result.SuccessCount, result.FailureCount));
        Assert.Equal(new ImportRowError(4, "Açılış Bakiyesi Türü 'Borç', 'Alacak' veya boş olmalıdır."), Assert.Single(result.Errors));
        await using var ctx = db.Context();
        var omer = await ctx.Customers.SingleAsync(c => c.CustomerCode == "K-77");
        // 'Alacak' maps to a credit opening, and the text "150" becomes the decimal 150.
        Assert.Equal(("Ömer Şahin", 2000m, 150m, OpeningBalanceType.Credit), (omer.FullName, omer.CreditLimit, omer.OpeningBalance, omer.OpeningBalanceType));
        // Importing a customer with an opening balance also writes that balance as a single ledger
        // entry.
        Assert.Equal(150m, (await ctx.AccountTransactions.SingleAsync(t => t.CustomerId == omer.Id)).Amount);
        Assert.True(await ctx.Customers.AnyAsync(c => c.FullName == "Zeynep Çelik" && c.Phone == "5321112233"));
    }

    [Fact]
    public async Task StatementExcel_HoldsTheEntriesAndTheBalance()
    {
        using var db = await TestDb.CreateAsync();
        var path = Path.Combine(db.Folder, "ekstre.xlsx");
        await db.Get<IExcelService>().ExportCustomerStatementExcelAsync(Customer, Entries(), path);

        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet(1);
        Assert.Contains(Customer.FullName, sheet.Cell("A2").GetString());
        // Rows 5 to 9 are the carried-balance row, the three entries and the totals row. The
        // header sits on row 4.
        var rows = Enumerable.Range(5, 5).Select(r => sheet.Row(r)).ToList();
        Assert.Equal(["DEVİR", "N-1", "N-2", "N-3", ""], rows.Select(r => r.Cell(2).GetString()));
        // Column 6 is the running balance. It starts at the 100 opening and is unchanged by the
        // cancelled N-3.
        Assert.Equal([100m, 1334.50m, 1134.50m, 1134.50m, 1134.50m], rows.Select(r => r.Cell(6).GetValue<decimal>()));
        // A cancelled entry shows 0 in column 4 and the status text in column 7 rather than its
        // 999.
        Assert.Equal((0m, "İptal Edildi"), (rows[3].Cell(4).GetValue<decimal>(), rows[3].Cell(7).GetString()));
        Assert.Equal("Toplamlar:", rows[4].Cell(3).GetString());
        // SplitRow 4 means the four rows down to the header are frozen while the setting is at its
        // default.
        Assert.Equal(4, sheet.SheetView.SplitRow);

        // Raporlama ayarı kapalıysa başlık satırları dondurulmaz.
        await db.Get<ISettingsService>().SetSettingAsync("ReportExcelFreezeHeader", "False");
        // Writing to the same path again replaces the first file, and the setting is read on each
        // export.
        await db.Get<IExcelService>().ExportCustomerStatementExcelAsync(Customer, Entries(), path);
        using var unfrozen = new XLWorkbook(path);
        Assert.Equal(0, unfrozen.Worksheet(1).SheetView.SplitRow);
    }

    [Fact]
    public async Task StatementAndReceiptPdf_HoldTheNameTheAmountsAndTheFooter_AndHonourTheContactSetting()
    {
        using var db = await TestDb.CreateAsync();
        var settings = db.Get<ISettingsService>();
        await settings.SaveBusinessProfileAsync(new BusinessProfile { BusinessName = "Öz Çarşı Tekstil", Phone = "0212 555 00 11", CurrencyCode = "TRY" });
        await settings.SetSettingAsync("ReportFooterText", Footer);
        var pdf = db.Get<IPdfService>();
        var entries = Entries();

        // Each document pairs a writer with the amount its text must show. The statement ends on
        // the 1134.50 balance and the receipt is for the 200 payment. Both use the Turkish number
        // format and the ₺ sign that follow from the TRY currency code.
        var documents = new Dictionary<string, (Func<string, Task> Write, string Amount)>
        {
            ["ekstre"] = (p => pdf.GenerateCustomerStatementPdfAsync(Customer, entries, p), "1.134,50 ₺"),
            ["makbuz"] = (p => pdf.GenerateReceiptPdfAsync(entries[1], p), "200,00 ₺"),
        };
        foreach (var (name, (write, amount)) in documents)
        {
            var path = Path.Combine(db.Folder, name + ".pdf");
            await write(path);
            var text = PdfText(path);
            // The business name and phone come from the saved profile, and the footer comes from
            // the setting. All three must appear on both documents, next to the customer's name.
            foreach (var expected in new[] { Customer.FullName, amount, Footer, "Öz Çarşı Tekstil", "0212 555 00 11" })
                Assert.True(text.Contains(expected), $"{name}: '{expected}' yok.\n{text}");
        }
        Assert.Contains("TAHSİLAT MAKBUZU", PdfText(Path.Combine(db.Folder, "makbuz.pdf")));

        await settings.SetSettingAsync("ReportShowContactInfo", "False");
        var receipt = Path.Combine(db.Folder, "makbuz2.pdf");
        // entries[0] is a debt, so this document is titled as a debt document rather than a
        // payment receipt.
        await pdf.GenerateReceiptPdfAsync(entries[0], receipt);
        Assert.DoesNotContain("0212 555 00 11", PdfText(receipt));
        Assert.Contains("BORÇ BELGESİ", PdfText(receipt));
    }

    /// <summary>An entry dated on screen (local midnight) keeps its local day and time when read back for the exports.</summary>
    [Fact]
    public async Task EntryDatedOnScreen_KeepsItsLocalDay_InTheStatementAndTheReceipt()
    {
        using var db = await TestDb.CreateAsync();
        var customer = await LedgerTests.AddCustomerAsync(db, "Yerel Gün");
        // Local midnight with today's local offset, as a date picked on screen arrives. The
        // exports must not shift it into the previous day by reading it as UTC.
        var entry = await LedgerTests.AddEntryAsync(db, customer.Id, TransactionType.Tahsilat, 75m,
            date: new DateTimeOffset(DateTime.Today, DateTimeOffset.Now.Offset));

        var path = Path.Combine(db.Folder, "ekstre.xlsx");
        var entries = await db.Get<IReportService>().GetCustomerStatementTransactionsAsync(customer.Id, null, null, false);
        await db.Get<IExcelService>().ExportCustomerStatementExcelAsync(customer, entries, path);
        // Cell A5 is the first row under the header. It holds the entry's date, because this
        // customer has no opening entry.
        using (var book = new XLWorkbook(path))
            Assert.Equal(DateTime.Today, book.Worksheet(1).Cell("A5").GetDateTime());
        var receipt = Path.Combine(db.Folder, "makbuz.pdf");
        await db.Get<IPdfService>().GenerateReceiptPdfAsync((await db.Get<ITransactionService>().GetByIdAsync(entry.Id))!, receipt);
        Assert.Contains($"{DateTime.Today:dd.MM.yyyy} 00:00", PdfText(receipt));
    }

    /// <summary>Report 0 with a start date opens with the balance carried from before it and closes at the customer's balance.</summary>
    [Fact]
    public async Task StatementWithAStartDate_OpensWithTheCarriedBalance()
    {
        // The balance before the start date is 100 opening + 1150.50 (forty days back) = 1250.50.
        // Adding the recent 750 gives 2000.50, the current balance.
        using var db = await TestDb.CreateAsync();
        var customer = await LedgerTests.AddCustomerAsync(db, "Devirli Müşteri", 100m, OpeningBalanceType.Debt);
        await LedgerTests.AddEntryAsync(db, customer.Id, TransactionType.Borc, 1150.50m, date: DateTimeOffset.Now.AddDays(-40));
        var recent = await LedgerTests.AddEntryAsync(db, customer.Id, TransactionType.Borc, 750m);

        // The end is the last tick of today, so entries made today are inside the range.
        DateTimeOffset start = DateTime.Today.AddDays(-30), end = DateTime.Today.AddDays(1).AddTicks(-1);
        var entries = await db.Get<IReportService>().GetCustomerStatementTransactionsAsync(customer.Id, start, end, false);
        var path = Path.Combine(db.Folder, "ekstre");
        // The start date is passed to the writer so it can open with a carried-balance row for
        // everything before it.
        await db.Get<IExcelService>().ExportCustomerStatementExcelAsync(customer, entries, path + ".xlsx", start);
        // Column 2 holds the transaction number, with DEVİR on the carried row and nothing on the
        // totals row. Column 6 holds the running balance.
        Assert.Equal([("DEVİR", 1250.50m), (recent.TransactionNumber, 2000.50m), ("", 2000.50m)], Sheet(path + ".xlsx", 2, 6));
        await db.Get<IPdfService>().GenerateCustomerStatementPdfAsync(customer, entries, path + ".pdf", start);
        Assert.Contains("Güncel Bakiye: 2.000,50 ₺", PdfText(path + ".pdf"));
    }

    /// <summary>Job 20: each kind of ReportsViewModel, asked as it asks (the transaction lists' writers: job 10's test).</summary>
    [Fact]
    public async Task Reports_EachKindSelectsItsEntries_AndTheCustomerListsAreWrittenToPdfAndExcel()
    {
        // Ayşe owes 100 opening + 500 − 200 = 400. The 50 debt is cancelled and counts for
        // nothing. Mehmet's 80 payment leaves him at −80, and Zeki stays at 0.
        using var db = await TestDb.CreateAsync();
        var today = DateOnly.FromDateTime(DateTime.Today);
        var ayse = await LedgerTests.AddCustomerAsync(db, "Ayşe Yılmaz", 100m, OpeningBalanceType.Debt);
        var mehmet = await LedgerTests.AddCustomerAsync(db, "Mehmet Kaya");
        await LedgerTests.AddCustomerAsync(db, "Zeki Dengede");
        var late = await LedgerTests.AddEntryAsync(db, ayse.Id, TransactionType.Borc, 500m, today.AddDays(-3));
        var cash = await LedgerTests.AddEntryAsync(db, ayse.Id, TransactionType.Tahsilat, 200m, paymentMethodId: PaymentMethodSeedIds.Cash);
        var wrong = await LedgerTests.AddEntryAsync(db, ayse.Id, TransactionType.Borc, 50m);
        await db.Get<ITransactionService>().CancelTransactionAsync(wrong.Id, "Hatalı", (await db.Get<IAuthenticationService>().GetCurrentUserAsync()).Id);
        var transfer = await LedgerTests.AddEntryAsync(db, mehmet.Id, TransactionType.Tahsilat, 80m, paymentMethodId: PaymentMethodSeedIds.BankTransfer);
        var opening = (await db.Get<ICustomerService>().GetByIdAsync(ayse.Id))!.Transactions.Single(t => t.TransactionType == TransactionType.OpeningDebt);

        var reports = db.Get<IReportService>();
        // `now` ends ranges at the moment of the query, and `end` at the last tick of today. Both
        // include every entry written above.
        DateTimeOffset start = DateTime.Today, end = DateTime.Today.AddDays(1).AddTicks(-1), now = DateTimeOffset.Now;
        async Task<Guid[]> Ids(Task<List<AccountTransaction>> report) => (await report).Select(t => t.Id).ToArray();
        // The cancelled 50 debt is left out of the statement because the last argument is false.
        Assert.Equal([opening.Id, late.Id, cash.Id], await Ids(reports.GetCustomerStatementTransactionsAsync(ayse.Id, start, end, false)));
        Assert.Equal([late.Id], await Ids(reports.GetOverdueReportAsync()));
        // The opening entry is typed as an opening debt rather than a plain debt, so it shows
        // under the status filter. It is not in the next query, which filters by the debt type.
        Assert.Equal([opening.Id, late.Id, cash.Id, transfer.Id], await Ids(reports.GetTransactionsReportAsync(null, null, TransactionStatus.Active, start, now)));
        Assert.Equal([late.Id, wrong.Id], await Ids(reports.GetTransactionsReportAsync(null, TransactionType.Borc, null, start, end)));
        Assert.Equal([cash.Id, transfer.Id], await Ids(reports.GetPaymentsReportAsync(null, null, start, now)));
        Assert.Equal([cash.Id], await Ids(reports.GetPaymentsReportAsync(null, PaymentMethodSeedIds.Cash, start, end)));
        // With no dates given, the status filter alone finds the single cancelled entry.
        Assert.Equal([wrong.Id], await Ids(reports.GetTransactionsReportAsync(null, null, TransactionStatus.Cancelled)));

        var receivables = await reports.GetReceivablesReportAsync();
        var balances = await db.Get<ICustomerService>().GetCustomersWithBalancesAsync(null, false);
        var overdue = await reports.GetOverdueReportAsync();
        var pdf = db.Get<IPdfService>();
        var excel = db.Get<IExcelService>();
        // Each row of the table names a report, its PDF and Excel writers, the Excel column
        // holding the amount, the expected rows under the header, and texts the PDF must contain.
        var documents = new (string Name, Func<string, Task> Pdf, Func<string, Task> Excel, int AmountColumn, (string, decimal)[] Rows, string[] PdfText)[]
        {
            ("alacaklar", p => pdf.GenerateReceivablesReportPdfAsync(receivables, p), p => excel.ExportReceivablesExcelAsync(receivables, p), 4,
                [("Ayşe Yılmaz", 400m), ("Toplam Alacak:", 400m)], ["Ayşe Yılmaz", "400,00 ₺"]),
            ("vadesi", p => pdf.GenerateOverdueReportPdfAsync(overdue, p), p => excel.ExportOverdueExcelAsync(overdue, "Vadesi Geçmiş Borç Listesi", p), 7,
                [("Ayşe Yılmaz", 500m), ("", 500m)], [late.TransactionNumber, "3 Gün Gecikti", "500,00 ₺"]),
            ("bakiyeler", p => pdf.GenerateCustomerBalancesReportPdfAsync(balances, "Müşteri Cari Bakiye Özet Raporu", p),
                p => excel.ExportBalancesExcelAsync(balances, "Müşteri Cari Bakiye Özet Raporu", p), 4,
                [("Ayşe Yılmaz", 400m), ("Mehmet Kaya", 80m), ("Zeki Dengede", 0m), ("", 320m)], ["Alacaklı", "Dengede", "320,00 ₺"]),
        };
        foreach (var (name, writePdf, writeExcel, amountColumn, rows, pdfText) in documents)
        {
            var path = Path.Combine(db.Folder, name);
            await writePdf(path + ".pdf");
            var text = PdfText(path + ".pdf");
            Assert.All(pdfText, expected => Assert.True(text.Contains(expected), $"{name}: '{expected}' yok.\n{text}"));
            await writeExcel(path + ".xlsx");
            Assert.Equal(rows, Sheet(path + ".xlsx", 2, amountColumn));
        }
    }

    /// <summary>The rows under a report's header (row 4), total row included: the name and the amount column.</summary>
    internal static List<(string, decimal)> Sheet(string path, int nameColumn, int amountColumn)
    {
        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet(1);
        return Enumerable.Range(5, sheet.LastRowUsed()!.RowNumber() - 4)
            .Select(r => (sheet.Cell(r, nameColumn).GetString(), sheet.Cell(r, amountColumn).GetValue<decimal>())).ToList();
    }

    internal static string PdfText(string path)
    {
        // Runs pdftotext from the PATH with layout kept and the text sent to standard output
        // ("-"). The tool must be installed for the PDF tests to run.
        using var process = Process.Start(new ProcessStartInfo("pdftotext", ["-layout", path, "-"]) { RedirectStandardOutput = true })!;
        // Standard output is read to its end before waiting for exit; waiting first could stall
        // once the pipe's buffer filled.
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A nonzero exit code fails the test here, rather than letting a search of empty text
        // report a missing string.
        Assert.Equal(0, process.ExitCode);
        return text;
    }
}
