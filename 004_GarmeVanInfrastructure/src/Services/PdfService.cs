/*
 * Builds PDF documents with PDFsharp: a customer account statement, a single-transaction receipt,
 * and several tabular reports. Each public method turns its input into string rows, usually adding
 * a totals row at the end. It then calls OpenAsync, which loads the settings, writes the business
 * header, title and subtitles, and returns a ReportDocument. The method draws one table and saves
 * the file. ReportDocument keeps a vertical cursor on the current page and starts a new page
 * whenever content would cross the bottom limit. Footer text and page numbers go onto every page
 * only in Save, once the total page count is known.
 */
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Serilog;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Infrastructure.Services;

/// <summary>
/// PDF belgeleri (PDFsharp): ekstre, makbuz/borç belgesi ve raporlar. İçerik ve bakiye kuralları
/// <see cref="ExcelService"/> ile ortaktır (ekstre satırları, işlem türü adı, gecikme, bakiye tipi);
/// üst bilgi ve alt yazı rapor ayarlarından okunur (ReportShowLogo, ReportShowContactInfo,
/// ReportFooterText, işletme bilgisi).
/// </summary>
public class PdfService : IPdfService
{
    /// <summary>
    /// Used by all number and date formatting here. With "#,##0.00" under tr-TR, 1234.5 becomes
    /// "1.234,50", with '.' as the group separator and ',' as the decimal separator.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private readonly ISettingsService _settingsService;
    private readonly IReportService _reportService;

    static PdfService()
    {
        // The static constructor runs before any PdfService member is used, so the resolver is set
        // before ReportDocument creates its first XFont. The ??= keeps a resolver that is already
        // registered for the process.
        GlobalFontSettings.FontResolver ??= new ReportFontResolver();
    }

    public PdfService(ISettingsService settingsService, IReportService reportService)
    {
        _settingsService = settingsService;
        _reportService = reportService;
    }

    private static string Money(decimal value) => value.ToString("#,##0.00", Tr) + " ₺";
    private static string Day(DateTimeOffset value) => value.ToString("dd.MM.yyyy", Tr);

    public async Task GenerateCustomerStatementPdfAsync(Customer customer, List<AccountTransaction> transactions, string outputPath, DateTimeOffset? startDate = null, CancellationToken cancellationToken = default)
    {
        // Excel ekstresiyle aynı satırlar: açılış ya da dönem devri satırı, açılış hareketleri hariç, iptaller sıfır.
        var lines = await ExcelService.StatementLinesAsync(_reportService, customer, transactions, startDate, cancellationToken);
        // The last line's running balance is the current balance. An empty statement falls back to
        // 0.
        var runningBalance = lines.Count > 0 ? lines[^1].Balance : 0;
        var rows = lines.Select(l => new[] { l.Date.ToString("dd.MM.yyyy", Tr), l.Number, l.Description, Money(l.Debit), Money(l.Credit),
            Money(l.Balance), l.Status == TransactionStatus.Active ? "Aktif" : "İptal Edildi" }).ToList();
        // This row is the table's last row, so Table draws it bold (lastIsTotal defaults to true).
        // Its balance cell is signed, while the summary line below shows the absolute value with a
        // kind label.
        rows.Add(["", "", "Toplamlar:", Money(lines.Sum(l => l.Debit)), Money(lines.Sum(l => l.Credit)), Money(runningBalance), ""]);

        using var doc = await OpenAsync("HESAP EKSTRESİ", false,
            [$"Müşteri: {customer.FullName} ({customer.CustomerCode}) — Ekstre Tarihi: {DateTime.Now:dd.MM.yyyy}"]);
        // Widths are relative weights, scaled to the page width inside Table. Indices 3, 4 and 5
        // (debit, collection, balance) are right-aligned.
        doc.Table(["Tarih", "İşlem No", "Açıklama", "Borç", "Tahsilat", "Bakiye", "Durum"], [1.3, 2.8, 2.2, 1.4, 1.4, 1.4, 1.0], [3, 4, 5], rows);
        doc.Line($"Güncel Bakiye: {Money(Math.Abs(runningBalance))} ({ExcelService.BalanceKind(runningBalance)})", true);
        doc.Save(outputPath);
    }

    public async Task GenerateReceiptPdfAsync(AccountTransaction transaction, string outputPath, CancellationToken cancellationToken = default)
    {
        // If the transaction has no loaded customer, a placeholder customer fills the customer row
        // instead of failing on null.
        var customer = transaction.Customer ?? new Customer { FullName = "Bilinmeyen Müşteri", CustomerCode = "-" };
        // Tahsilat için makbuz, borç için borç belgesi; diğer türler genel işlem belgesi.
        var title = transaction.TransactionType switch
        {
            TransactionType.Tahsilat => "TAHSİLAT MAKBUZU",
            TransactionType.Borc => "BORÇ BELGESİ",
            _ => "İŞLEM BELGESİ"
        };

        var rows = new List<string[]>
        {
            new[] { "Belge No", transaction.TransactionNumber },
            new[] { "Tarih", transaction.TransactionDate.ToString("dd.MM.yyyy HH:mm", Tr) },
            new[] { "Müşteri", $"{customer.FullName} ({customer.CustomerCode})" },
            new[] { "İşlem Türü", ExcelService.TypeName(transaction.TransactionType) },
            new[] { "Tutar", Money(transaction.Amount) },
            new[] { "Ödeme Yöntemi", transaction.PaymentMethod?.Name ?? "-" },
            new[] { "Vade Tarihi", transaction.DueDate?.ToString("dd.MM.yyyy", Tr) ?? "-" },
            new[] { "Referans No", string.IsNullOrWhiteSpace(transaction.ReferenceNumber) ? "-" : transaction.ReferenceNumber },
            new[] { "Açıklama", string.IsNullOrWhiteSpace(transaction.Description) ? "-" : transaction.Description },
            new[] { "Durum", transaction.Status == TransactionStatus.Active ? "Aktif" : "İptal Edildi" }
        };

        using var doc = await OpenAsync(title, false, []);
        // There is no totals row here, so lastIsTotal is false; otherwise the final "Durum" row
        // would be drawn bold.
        doc.Table(["Alan", "Bilgi"], [1, 3], [], rows, lastIsTotal: false);
        doc.Line("Teslim Eden: ____________________        Teslim Alan: ____________________", false);
        doc.Save(outputPath);
    }

    public async Task GenerateReceivablesReportPdfAsync(List<CustomerDebtDto> customers, string outputPath, CancellationToken cancellationToken = default)
    {
        var rows = customers.Select(c => new[] { c.Code, c.Name, c.Phone ?? "-", Money(c.Balance) }).ToList();
        // The total adds the balances exactly as given, with no absolute values or netting.
        rows.Add(["", "Toplam Alacak:", "", Money(customers.Sum(c => c.Balance))]);

        using var doc = await OpenAsync("Alacak Borçlu Müşteriler Listesi", false, [$"Tarih: {DateTime.Now:dd.MM.yyyy HH:mm}"]);
        doc.Table(["Müşteri Kodu", "Cari Adı", "Telefon No", "Borç Bakiyesi"], [1.5, 3, 1.6, 1.6], [3], rows);
        doc.Save(outputPath);
    }

    public async Task GenerateOverdueReportPdfAsync(List<AccountTransaction> transactions, string outputPath, CancellationToken cancellationToken = default)
    {
        var rows = transactions.Select(txn =>
        {
            var customer = txn.Customer ?? new Customer { FullName = "Bilinmeyen Müşteri", CustomerCode = "-" };
            return new[] { customer.CustomerCode, customer.FullName, txn.TransactionNumber, Day(txn.TransactionDate),
                txn.DueDate?.ToString("dd.MM.yyyy", Tr) ?? "", $"{ExcelService.DaysOverdue(txn)} Gün Gecikti", Money(txn.Amount) };
        }).ToList();
        rows.Add(["", "", "", "", "", "Toplam Geciken:", Money(transactions.Sum(t => t.Amount))]);

        // Seven columns go on a landscape page; the flag is passed through to
        // ReportDocument.NewPage for every page.
        using var doc = await OpenAsync("Vadesi Geçmiş Borç Listesi", true, [$"Tarih: {DateTime.Now:dd.MM.yyyy HH:mm}"]);
        doc.Table(["Müşteri Kodu", "Cari Adı", "İşlem No", "Borç Tarihi", "Vade Tarihi", "Gecikme Süresi", "Borç Tutarı"],
            [1.4, 2.6, 1.9, 1.1, 1.1, 1.4, 1.4], [6], rows);
        doc.Save(outputPath);
    }

    public async Task GenerateTransactionsReportPdfAsync(List<AccountTransaction> transactions, string title, string dateRangeText, string outputPath, CancellationToken cancellationToken = default)
    {
        var rows = transactions.Select(txn =>
        {
            var customer = txn.Customer ?? new Customer { FullName = "Bilinmeyen Müşteri", CustomerCode = "-" };
            return new[] { Day(txn.TransactionDate), txn.TransactionNumber, customer.CustomerCode, customer.FullName,
                ExcelService.TypeName(txn.TransactionType), txn.Description, Money(txn.Amount), txn.PaymentMethod?.Name ?? "-",
                txn.Status == TransactionStatus.Active ? "Aktif" : "İptal" };
        }).ToList();
        // Excel ile aynı: tüm satırların tutarları toplanır (netleştirilmez).
        rows.Add(["", "", "", "", "", "Toplam:", Money(transactions.Sum(t => t.Amount)), "", ""]);

        // The caller supplies both the title and the period text, so one method serves every
        // transaction listing.
        using var doc = await OpenAsync(title, true, [$"Dönem: {dateRangeText} — Raporlama: {DateTime.Now:dd.MM.yyyy HH:mm}"]);
        doc.Table(["Tarih", "İşlem No", "Müşteri Kodu", "Müşteri Cari", "İşlem Türü", "Açıklama", "Tutar", "Ödeme Yöntemi", "Durum"],
            [1.1, 2.2, 1.4, 2, 1.1, 2, 1.4, 1.5, 0.8], [6], rows);
        doc.Save(outputPath);
    }

    public async Task GenerateCustomerBalancesReportPdfAsync(List<CustomerDebtDto> balances, string title, string outputPath, CancellationToken cancellationToken = default)
    {
        // The amount column shows the absolute value and the sign moves to the "Bakiye Tipi"
        // column. The total row sums signed values. For example, balances 100 and -30 show as
        // 100,00 and 30,00, but the total shows 70,00.
        var rows = balances.Select(b => new[] { b.Code, b.Name, b.Phone ?? "-", Money(Math.Abs(b.Balance)),
            ExcelService.BalanceKind(b.Balance) }).ToList();
        // Excel ile aynı: işaretli bakiyeler netleştirilerek toplanır.
        rows.Add(["", "", "Toplam Net Alacak:", Money(balances.Sum(b => b.Balance)), ""]);

        using var doc = await OpenAsync(title, false, [$"Tarih: {DateTime.Now:dd.MM.yyyy HH:mm}"]);
        doc.Table(["Müşteri Kodu", "Ad Soyad / Firma", "Telefon No", "Net Bakiye", "Bakiye Tipi"], [1.4, 2.8, 1.5, 1.5, 1.1], [3], rows);
        doc.Save(outputPath);
    }

    /// <summary>Rapor ayarlarını ve işletme bilgisini okuyup başlığı yazılmış bir belge açar.</summary>
    private async Task<ReportDocument> OpenAsync(string title, bool landscape, string[] subtitles)
    {
        // Settings are read again each time a document is opened, so changes apply to the next PDF
        // without a restart. A missing footer setting becomes an empty footer.
        var profile = await _settingsService.GetBusinessProfileAsync();
        var showLogo = await _settingsService.GetSettingAsync<bool>("ReportShowLogo");
        var showContact = await _settingsService.GetSettingAsync<bool>("ReportShowContactInfo");
        var footer = await _settingsService.GetSettingAsync("ReportFooterText") ?? string.Empty;

        var contact = new List<string>();
        // Contact lines are added only when the setting is on and a profile exists. Each blank
        // field is skipped, and phone and email share one line separated by two spaces.
        if (showContact && profile != null)
        {
            if (!string.IsNullOrWhiteSpace(profile.OwnerName)) contact.Add(profile.OwnerName);
            var reach = string.Join("  ", new[] { profile.Phone, profile.Email }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (reach.Length > 0) contact.Add(reach);
            if (!string.IsNullOrWhiteSpace(profile.Address)) contact.Add(profile.Address);
            // The tax line appears if either value is present; a missing one prints as empty after
            // its label.
            if (!string.IsNullOrWhiteSpace(profile.TaxOffice) || !string.IsNullOrWhiteSpace(profile.TaxNumber))
                contact.Add($"Vergi Dairesi: {profile.TaxOffice}  Vergi No: {profile.TaxNumber}");
        }

        XImage? logo = null;
        // The logo is loaded only when enabled and the file exists. A read failure is logged and
        // the document continues without a logo.
        if (showLogo && !string.IsNullOrWhiteSpace(profile?.LogoPath) && File.Exists(profile.LogoPath))
        {
            try { logo = XImage.FromFile(profile.LogoPath); }
            catch (Exception ex) { Log.Warning(ex, "Rapor logosu okunamadı: {Path}", profile.LogoPath); }
        }

        var doc = new ReportDocument(landscape, footer);
        // Without a business name in the profile, a fixed product name is printed as the header
        // title.
        doc.Header(string.IsNullOrWhiteSpace(profile?.BusinessName) ? "Veresiye Pro" : profile.BusinessName, contact, logo);
        doc.Line(title, true, 14);
        foreach (var s in subtitles) doc.Line(s, false);
        return doc;
    }

    /// <summary>Sayfa düzeni, başlık, satır ve tek tablo yardımcısı; alt yazı ve sayfa no kaydederken yazılır.</summary>
    private sealed class ReportDocument : IDisposable
    {
        /// <summary>
        /// Measured in points: the 36-point margin is half an inch on each side, and every table
        /// row is 16 points tall.
        /// </summary>
        private const double Margin = 36, RowHeight = 16;
        private static readonly XFont Normal = new(ReportFontResolver.Family, 8, XFontStyleEx.Regular);
        private static readonly XFont Bold = new(ReportFontResolver.Family, 8, XFontStyleEx.Bold);
        private static readonly XBrush HeaderFill = new XSolidBrush(XColor.FromArgb(0x0B, 0x2E, 0x6B));

        private readonly PdfDocument _pdf = new();
        private readonly bool _landscape;
        private readonly string _footer;
        /// <summary>
        /// Both fields are assigned by NewPage, which the constructor calls before any other member
        /// can run.
        /// </summary>
        private PdfPage _page = null!;
        private XGraphics _g = null!;
        /// <summary>
        /// The vertical drawing position, in points from the top of the current page. Line and
        /// Table advance it after each item.
        /// </summary>
        private double _y;

        public ReportDocument(bool landscape, string footer)
        {
            _landscape = landscape;
            _footer = footer;
            NewPage();
        }

        private double Width => _page.Width.Point - 2 * Margin;
        /// <summary>
        /// An extra 20 points are kept free above the bottom margin for the footer band that Save
        /// draws later, so content never overlaps it.
        /// </summary>
        private double Bottom => _page.Height.Point - Margin - 20;

        /// <summary>
        /// The previous page's graphics are disposed before the next page is opened. Size and
        /// orientation are set before the graphics is created and before Width or Bottom are read
        /// for this page.
        /// </summary>
        private void NewPage()
        {
            _g?.Dispose();
            _page = _pdf.AddPage();
            _page.Size = PdfSharp.PageSize.A4;
            if (_landscape) _page.Orientation = PdfSharp.PageOrientation.Landscape;
            _g = XGraphics.FromPdfPage(_page);
            _y = Margin;
        }

        public void Header(string businessName, List<string> contact, XImage? logo)
        {
            // The logo is drawn at the top right, 50 points tall, with its width taken from the
            // pixel aspect ratio and capped at 150. A 400×200 px image gets 100 points; a 1000×100
            // px image is capped and drawn into a 150×50 box. Math.Max(1, …) keeps a zero pixel
            // height from dividing by zero.
            var top = _y;
            if (logo != null)
            {
                var h = 50.0;
                var w = Math.Min(h * logo.PixelWidth / Math.Max(1, logo.PixelHeight), 150);
                _g.DrawImage(logo, Margin + Width - w, top, w, h);
            }
            Line(businessName, true, 13);
            foreach (var c in contact) Line(c, false);
            // The cursor moves below whichever is lower, the text lines or the logo box (top +
            // 56), plus a 6-point gap.
            _y = Math.Max(_y, logo != null ? top + 56 : _y) + 6;
        }

        public void Line(string text, bool bold, double size = 9.5)
        {
            var font = new XFont(ReportFontResolver.Family, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            // Each line takes 1.6 times its font size; at 9.5 points that is 15.2. A line that
            // would cross Bottom goes to a new page instead.
            if (_y + size * 1.6 > Bottom) NewPage();
            _g.DrawString(Fit(text, font, Width), font, XBrushes.Black, new XRect(Margin, _y, Width, size * 1.5), XStringFormats.CenterLeft);
            _y += size * 1.6;
        }

        /// <summary>
        /// Göreli sütun genişlikleriyle tablo; başlık her sayfada yinelenir, toplam satırı (son satır) kalın yazılır.
        /// Sığmayan hücre metni "…" ile kısaltılır.
        /// </summary>
        public void Table(string[] headers, double[] widths, int[] rightAligned, List<string[]> rows, bool lastIsTotal = true)
        {
            // This factor turns the relative weights into points. On portrait A4 (595.28 wide,
            // 523.28 usable) the receipt's weights [1, 3] give columns of about 130.8 and 392.5
            // points.
            var scale = Width / widths.Sum();
            _y += 4;
            DrawRow(headers, true);
            for (int i = 0; i < rows.Count; i++)
            {
                // Before any row that would pass Bottom, a new page begins and the header row is
                // drawn again, so every page carries column titles.
                if (_y + RowHeight > Bottom)
                {
                    NewPage();
                    DrawRow(headers, true);
                }
                // Only the final row can be bold, and only when the caller marks it as a total.
                DrawRow(rows[i], false, lastIsTotal && i == rows.Count - 1);
            }
            _y += 8;

            void DrawRow(string[] cells, bool header, bool total = false)
            {
                double x = Margin;
                if (header) _g.DrawRectangle(HeaderFill, Margin, _y, Width, RowHeight);
                // Cells are counted from the row, and widths are indexed by the same position. A
                // row with more cells than widths would go past the end of the widths array.
                for (int c = 0; c < cells.Length; c++)
                {
                    var w = widths[c] * scale;
                    var font = header || total ? Bold : Normal;
                    // 3 points of padding on each side keep right-aligned and left-aligned
                    // neighbours apart.
                    var rect = new XRect(x + 3, _y, w - 6, RowHeight);
                    _g.DrawString(Fit(cells[c] ?? "", font, w - 6), font, header ? XBrushes.White : XBrushes.Black, rect,
                        rightAligned.Contains(c) ? XStringFormats.CenterRight : XStringFormats.CenterLeft);
                    x += w;
                }
                _g.DrawLine(XPens.LightGray, Margin, _y + RowHeight, Margin + Width, _y + RowHeight);
                _y += RowHeight;
            }
        }

        /// <summary>
        /// Line breaks become spaces so a cell stays on one line. Text that fits is returned
        /// unchanged. Otherwise characters are removed from the end until the text plus "…" fits,
        /// stopping at one character.
        /// </summary>
        private string Fit(string text, XFont font, double width)
        {
            text = text.Replace('\n', ' ').Replace('\r', ' ');
            if (_g.MeasureString(text, font).Width <= width) return text;
            while (text.Length > 1 && _g.MeasureString(text + "…", font).Width > width) text = text[..^1];
            return text + "…";
        }

        public void Save(string path)
        {
            // The current page's graphics is closed before each page is reopened in Append mode,
            // which draws over the existing content instead of replacing it.
            _g.Dispose();
            for (int i = 0; i < _pdf.PageCount; i++)
            {
                using var g = XGraphics.FromPdfPage(_pdf.Pages[i], XGraphicsPdfPageOptions.Append);
                // The footer band sits 12 points above the bottom margin, inside the space
                // reserved by Bottom. Footer text is drawn left-aligned and "Sayfa i / n"
                // right-aligned in the same rectangle.
                var y = _pdf.Pages[i].Height.Point - Margin;
                var w = _pdf.Pages[i].Width.Point - 2 * Margin;
                g.DrawString(_footer, Normal, XBrushes.Gray, new XRect(Margin, y - 12, w, 12), XStringFormats.CenterLeft);
                g.DrawString($"Sayfa {i + 1} / {_pdf.PageCount}", Normal, XBrushes.Gray, new XRect(Margin, y - 12, w, 12), XStringFormats.CenterRight);
            }
            _pdf.Save(path);
        }

        /// <summary>
        /// Callers hold the document with using, so the PdfDocument is released even if drawing or
        /// saving throws.
        /// </summary>
        public void Dispose() => _pdf.Dispose();
    }

    /// <summary>
    /// Türkçe harfleri içeren bir TrueType yazı tipi bulur: Windows'ta Arial, yoksa Segoe UI;
    /// Linux'ta DejaVu Sans. PDFsharp'ın Core sürümü yazı tiplerini kendisi aramaz.
    /// </summary>
    private sealed class ReportFontResolver : IFontResolver
    {
        /// <summary>
        /// This is only a label; ResolveTypeface ignores the requested family, so every font
        /// created here maps to the same file pair.
        /// </summary>
        public const string Family = "GarmeVanReport";

        private static readonly string WindowsFonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        private static readonly (string Regular, string Bold)[] Candidates =
        [
            (Path.Combine(WindowsFonts, "arial.ttf"), Path.Combine(WindowsFonts, "arialbd.ttf")),
            (Path.Combine(WindowsFonts, "segoeui.ttf"), Path.Combine(WindowsFonts, "segoeuib.ttf")),
            ("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf"),
        ];

        /// <summary>
        /// On first use, the candidates are checked in order. An entry counts only if both its
        /// regular and bold files exist. The IsPathRooted check drops the Windows entries when the
        /// fonts folder path is empty, because Path.Combine then yields a bare file name. If no
        /// pair is found, the exception is cached by Lazy and thrown again on later font requests.
        /// </summary>
        private static readonly Lazy<(string Regular, string Bold)> Files = new(() =>
            Candidates.FirstOrDefault(c => Path.IsPathRooted(c.Regular) && File.Exists(c.Regular) && File.Exists(c.Bold)) is { Regular: not null } found
                ? found
                : throw new InvalidOperationException("PDF için yazı tipi bulunamadı (Arial, Segoe UI veya DejaVu Sans gerekli)."));

        /// <summary>
        /// Only bold is distinguished; an italic request gets the same face as a non-italic one.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new(bold ? "B" : "R");

        /// <summary>
        /// The whole font file is read from disk on each call.
        /// </summary>
        public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName == "B" ? Files.Value.Bold : Files.Value.Regular);
    }
}
