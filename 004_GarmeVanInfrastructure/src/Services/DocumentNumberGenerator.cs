/*
 * Produces the next customer code, SKU and transaction number for this installation, each built
 * from a prefix, a kind marker and a six-digit sequence. GetPrefixAsync uses a configured D-code,
 * or else a prefix derived from a stored installation GUID, which it creates and tracks when
 * absent; that setting is only written when the caller saves the context. Each Next method gathers
 * matching codes from the database and from entities tracked in the same context, and NextSequence
 * returns one past the highest six-digit tail, so unsaved rows in one unit of work get distinct
 * numbers.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Common;
using GarmeVan.Domain.Entities;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services;

/// <summary>
/// Yerel veritabanından sıradaki müşteri kodunu, stok kodunu ve belge
/// numarasını üretir.
/// </summary>
public class DocumentNumberGenerator
{
    /// <summary>
    /// Accepts D followed by one to five digits with no leading zero, e.g. D7 or D12345; anything
    /// else falls back to the GUID-based prefix.
    /// </summary>
    private static readonly Regex InstallationCodePattern =
        new(@"^D[1-9][0-9]{0,4}$", RegexOptions.CultureInvariant);

    private const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private readonly GarmeVanDbContext _context;

    public DocumentNumberGenerator(GarmeVanDbContext context)
    {
        _context = context;
    }

    /// <summary>L{4 karakter base32} ya da yapılandırılmış D{1..99999} öneki.</summary>
    public async Task<string> GetPrefixAsync(CancellationToken cancellationToken = default)
    {
        var configured = await ReadSettingAsync("Sync.InstallationCode", cancellationToken);
        if (configured is not null && InstallationCodePattern.IsMatch(configured))
        {
            return configured;
        }

        if (!Guid.TryParse(
                await ReadSettingAsync("AppInstallationId", cancellationToken),
                out var installationId))
        {
            installationId = Guid.NewGuid();
            // The lookup ignores query filters, so a row hidden by them is overwritten in place
            // instead of a second row with the same key being added. Nothing is saved here;
            // ReadSettingAsync checks the change tracker first, so later calls in this context
            // reuse the same GUID before it is persisted.
            var existing = await _context.ApplicationSettings.IgnoreQueryFilters().FirstOrDefaultAsync(
                x => x.Key == "AppInstallationId",
                cancellationToken);
            if (existing is null)
            {
                _context.ApplicationSettings.Add(new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Key = "AppInstallationId",
                    Value = installationId.ToString()
                });
            }
            else
            {
                existing.Value = installationId.ToString();
            }
        }

        return LocalPrefix(installationId);
    }

    public static string LocalPrefix(Guid installationId)
    {
        // The first five bytes give 40 bits, which fill eight five-bit characters from the right;
        // only the first four, the top 20 bits, are kept. For example, leading bytes FF FF FF FF
        // FF make every index 31 and the prefix LZZZZ.
        var bytes = installationId.ToByteArray(bigEndian: true);
        ulong fiveBytes = 0;
        for (var i = 0; i < 5; i++)
        {
            fiveBytes = (fiveBytes << 8) | bytes[i];
        }

        Span<char> suffix = stackalloc char[8];
        for (var i = 7; i >= 0; i--)
        {
            suffix[i] = Crockford[(int)(fiveBytes & 31)];
            fiveBytes >>= 5;
        }
        return "L" + new string(suffix[..4]);
    }

    public async Task<string> NextCustomerCodeAsync(CancellationToken cancellationToken = default)
    {
        var prefix = await GetPrefixAsync(cancellationToken);
        var head = prefix + "-M";
        var database = await _context.Customers
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(c => c.CustomerCode.StartsWith(head))
            .Select(c => c.CustomerCode)
            .ToListAsync(cancellationToken);
        // Tracked entries in every state are included, so unsaved customers count; e.g. with
        // LZZZZ-M000041 stored and LZZZZ-M000042 pending, the result is LZZZZ-M000043.
        var pending = _context.ChangeTracker.Entries<Customer>()
            .Select(e => e.Entity.CustomerCode);
        return $"{head}{NextSequence(head, database.Concat(pending)):D6}";
    }

    /// <summary>
    /// Migration/import için toplu varyant: TEK bir DB sorgusuyla mevcut en
    /// yüksek sırayı okuyup, her çağrıda bir sonrakini üreten bir fabrika
    /// döker.
    /// </summary>
    public async Task<Func<string>> CustomerCodeSequenceAsync(CancellationToken cancellationToken = default)
    {
        var first = await NextCustomerCodeAsync(cancellationToken);
        // Splits the first code into its head and number. The closure captures next, so its first
        // call returns that same first code and each later call adds one without querying again;
        // codes created by other paths afterwards are not seen.
        var head = first[..^6];
        var next = int.Parse(first[^6..], System.Globalization.CultureInfo.InvariantCulture);
        return () => $"{head}{next++:D6}";
    }

    public async Task<string> NextSkuAsync(CancellationToken cancellationToken = default)
    {
        var prefix = await GetPrefixAsync(cancellationToken);
        var head = prefix + "-P";
        var database = await _context.Products
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(p => p.Sku.StartsWith(head))
            .Select(p => p.Sku)
            .ToListAsync(cancellationToken);
        var pending = _context.ChangeTracker.Entries<Product>().Select(e => e.Entity.Sku);
        return $"{head}{NextSequence(head, database.Concat(pending)):D6}";
    }

    public async Task<string> NextTransactionNumberAsync(
        DateTimeOffset? at = null,
        CancellationToken ct = default)
    {
        var prefix = await GetPrefixAsync(ct);
        // The day is taken in Istanbul time, so numbering restarts at 000001 for each local
        // calendar day under each prefix, giving the form prefix-yyyyMMdd-000001.
        var date = IstanbulTime.DayOf(at ?? DateTimeOffset.UtcNow);
        var head = $"{prefix}-{date:yyyyMMdd}-";
        var database = await _context.AccountTransactions
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(t => t.TransactionNumber.StartsWith(head))
            .Select(t => t.TransactionNumber)
            .ToListAsync(ct);
        var pending = _context.ChangeTracker.Entries<AccountTransaction>()
            .Select(e => e.Entity.TransactionNumber);
        return $"{head}{NextSequence(head, database.Concat(pending)):D6}";
    }

    public static bool IsGeneratedCustomerCode(string code) =>
        Regex.IsMatch(code, @"^[LD][0-9A-Z]{1,5}-M\d{6}$", RegexOptions.CultureInvariant) || IsLegacyAuto(code);

    public static bool IsGeneratedSku(string sku) =>
        Regex.IsMatch(sku, @"^[LD][0-9A-Z]{1,5}-P\d{6}$", RegexOptions.CultureInvariant) || IsLegacyAuto(sku);

    private static bool IsLegacyAuto(string value) =>
        Regex.IsMatch(value, @"^M\d{6}$", RegexOptions.CultureInvariant)
        || value.StartsWith("ZV-", StringComparison.Ordinal)
        || value.StartsWith("TX-", StringComparison.Ordinal)
        || value.StartsWith("URN-", StringComparison.Ordinal)
        || Regex.IsMatch(value, @"^MST-\d{4}$", RegexOptions.CultureInvariant);

    private static int NextSequence(string head, IEnumerable<string> values)
    {
        var max = 0;
        foreach (var value in values)
        {
            // Values are compared ordinally and nulls are skipped. Only tails of exactly six
            // digits count, and NumberStyles.None rejects signs and spaces, so tails such as
            // -00001 or 12345 are ignored.
            if (value is null || !value.StartsWith(head, StringComparison.Ordinal))
            {
                continue;
            }

            var tail = value.AsSpan(head.Length);
            if (tail.Length == 6 && int.TryParse(tail, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed) && parsed > max)
            {
                max = parsed;
            }
        }

        // With no matching value max stays 0, so the first number in a series is 1.
        return max + 1;
    }

    private async Task<string?> ReadSettingAsync(string key, CancellationToken cancellationToken)
    {
        // A tracked setting that is not marked deleted takes precedence over the stored row, so a
        // value added earlier in this context is read back before saving.
        var local = _context.ChangeTracker.Entries<ApplicationSetting>()
            .FirstOrDefault(e => e.Entity.Key == key && e.State != EntityState.Deleted);
        if (local is not null)
        {
            return local.Entity.Value;
        }

        return await _context.ApplicationSettings.AsNoTracking()
            .Where(x => x.Key == key)
            .Select(x => x.Value)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
