/*
 * Manages customers over the EF Core context: lookups and searches, balance listings, creation
 * with an optional opening-balance transaction, tracked edits, soft deletion that cancels active
 * transactions, per-customer balance calculation, and bulk import from the first worksheet of an
 * Excel workbook. Balances are signed: an opening Debt and Borc/BorcDuzeltme amounts add, while an
 * opening Credit and Tahsilat/AlacakDuzeltme amounts subtract. Opening transactions are excluded
 * from the sum, so the opening balance is counted once, from the customer row. CreateAsync and
 * UpdateAsync save inside a database transaction and roll back on any exception. An import stages
 * every valid row and saves them all at once.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services;

/// <summary>
/// EF Core tabanlı Müşteri yönetim servisi.
/// </summary>
public class CustomerService : ICustomerService
{
    /// <summary>
    /// All methods share this context, so entities loaded as tracked by one call stay tracked for
    /// later calls on the same instance.
    /// </summary>
    private readonly GarmeVanDbContext _context;

    public CustomerService(GarmeVanDbContext context)
    {
        _context = context;
    }

    public async Task<Customer?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Nothing here is tracked, but identity resolution gives a payment method shared by
        // several transactions a single instance. Returns null when no customer matches.
        return await _context.Customers
            .AsNoTrackingWithIdentityResolution()
            .Include(c => c.Transactions).ThenInclude(t => t.PaymentMethod)
            .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);
    }

    public async Task<Customer?> GetByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        // Unlike the other reads, this query is tracked, so changes to the returned entity are
        // saved by the next SaveChanges on this context.
        return await _context.Customers
            .FirstOrDefaultAsync(c => c.CustomerCode == code, cancellationToken);
    }

    public async Task<List<Customer>> GetAllAsync(bool showInactive = false, CancellationToken cancellationToken = default)
    {
        var query = _context.Customers.AsNoTracking();
        if (!showInactive)
        {
            query = query.Where(c => c.IsActive);
        }
        // Without showInactive, only active customers are returned. Results are ordered by full
        // name.
        return await query.OrderBy(c => c.FullName).ToListAsync(cancellationToken);
    }

    public async Task<List<Customer>> SearchAsync(string? searchTerm, bool showInactive = false, CancellationToken cancellationToken = default)
    {
        var query = _context.Customers.AsNoTracking();

        if (!showInactive)
        {
            query = query.Where(c => c.IsActive);
        }

        // A null, empty or whitespace-only term applies no text filter, so the call behaves like
        // GetAllAsync.
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            var term = searchTerm;
            // Substring match on code, name, phone or notes; the null checks keep the optional
            // columns from failing the match.
            query = query.Where(c =>
                c.CustomerCode.Contains(term) ||
                c.FullName.Contains(term) ||
                (c.Phone != null && c.Phone.Contains(term)) ||
                (c.Notes != null && c.Notes.Contains(term)));
        }

        return await query.OrderBy(c => c.FullName).ToListAsync(cancellationToken);
    }

    public async Task<List<CustomerDebtDto>> GetCustomersWithBalancesAsync(string? searchTerm = null, bool showInactive = false, CancellationToken cancellationToken = default)
    {
        var query = _context.Customers.AsNoTracking();
        if (!showInactive)
        {
            query = query.Where(c => c.IsActive);
        }
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            var term = searchTerm;
            // Unlike SearchAsync, notes are not searched here.
            query = query.Where(c =>
                c.CustomerCode.Contains(term) ||
                c.FullName.Contains(term) ||
                (c.Phone != null && c.Phone.Contains(term)));
        }

        // The balance is computed inside the query projection. Example: opening Debt 100, an
        // active Borc of 50 and an active Tahsilat of 30 give 100 + 50 − 30 = 120. An opening
        // Credit of 100 with a Borc of 40 gives −60. Cancelled transactions and other transaction
        // types add nothing.
        return await query.Select(c => new CustomerDebtDto
        {
            Id = c.Id,
            Code = c.CustomerCode,
            Name = c.FullName,
            Phone = c.Phone,
            Balance = (c.OpeningBalanceType == OpeningBalanceType.Debt ? c.OpeningBalance : (c.OpeningBalanceType == OpeningBalanceType.Credit ? -c.OpeningBalance : 0M)) +
                      c.Transactions.Where(t => t.Status == TransactionStatus.Active && t.TransactionType != TransactionType.OpeningDebt && t.TransactionType != TransactionType.OpeningCredit)
                        .Sum(t =>
                            ((t.TransactionType == TransactionType.Borc || t.TransactionType == TransactionType.BorcDuzeltme) ? t.Amount :
                             ((t.TransactionType == TransactionType.Tahsilat || t.TransactionType == TransactionType.AlacakDuzeltme) ? -t.Amount : 0M)))
        }).OrderBy(c => c.Name).ToListAsync(cancellationToken);
    }

    public async Task<Customer> CreateAsync(Customer customer, CancellationToken cancellationToken = default)
    {
        // The validation predicate is false only for CustomerCode while the code is blank. A blank
        // code is filled in by the generator inside the transaction below.
        customer.IsActive = true;
        // Validation Rules
        GarmeVan.Application.Validation.SyncFieldRules.EnsureValid(customer,
            property => property != nameof(Customer.CustomerCode) || !string.IsNullOrWhiteSpace(customer.CustomerCode));

        // The customer insert and its opening transaction commit together, so a failure at either
        // step leaves neither in the database.
        await using var dbTransaction = await _context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            // A caller-supplied Id is kept; only an empty Guid is replaced.
            if (customer.Id == Guid.Empty)
            {
                customer.Id = Guid.NewGuid();
            }

            // Müşteri Kodu Otomatik Üretimi (Eğer boşsa)
            if (string.IsNullOrWhiteSpace(customer.CustomerCode))
            {
                customer.CustomerCode = await GenerateNextCustomerCodeAsync(cancellationToken);
            }

            customer.CreatedAt = DateTimeOffset.UtcNow;
            customer.IsActive = true;

            _context.Customers.Add(customer);
            // This first save inserts the customer before any transaction refers to its Id.
            await _context.SaveChangesAsync(cancellationToken);

            // Açılış bakiyesi varsa başlangıç hareketini otomatik oluştur
            if (customer.OpeningBalance > 0 && customer.OpeningBalanceType != OpeningBalanceType.None)
            {
                // Takes the Id of the first user row returned, with no ordering. If there are no
                // users the result is Guid.Empty and the throw below rolls back the customer
                // insert as well.
                var currentUserId = await _context.AppUsers
                    .AsNoTracking()
                    .Select(user => user.Id)
                    .FirstOrDefaultAsync(cancellationToken);
                if (currentUserId == Guid.Empty)
                {
                    throw new InvalidOperationException("Açılış bakiyesi için geçerli uygulama kullanıcısı bulunamadı.");
                }

                // Any opening type other than Debt maps to OpeningCredit here.
                var txType = customer.OpeningBalanceType == OpeningBalanceType.Debt
                    ? TransactionType.OpeningDebt
                    : TransactionType.OpeningCredit;

                var numberGenerator = new DocumentNumberGenerator(_context);

                // Amount stays positive; the sign comes from the transaction type. Date and
                // creation time reuse the customer's CreatedAt.
                var openingTx = new AccountTransaction
                {
                    Id = Guid.NewGuid(),
                    CustomerId = customer.Id,
                    TransactionNumber = await numberGenerator.NextTransactionNumberAsync(
                        null, cancellationToken),
                    TransactionType = txType,
                    TransactionDate = customer.CreatedAt,
                    Amount = customer.OpeningBalance,
                    Description = "Açılış Bakiyesi",
                    Status = TransactionStatus.Active,
                    CreatedByUserId = currentUserId,
                    CreatedAt = customer.CreatedAt
                };
                _context.AccountTransactions.Add(openingTx);
                await _context.SaveChangesAsync(cancellationToken);
            }

            await dbTransaction.CommitAsync(cancellationToken);
            return customer;
        }
        catch
        {
            // Rolls back, then rethrows the original exception with its stack intact.
            await dbTransaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    public async Task UpdateAsync(Customer edited, CancellationToken cancellationToken = default)
    {
        // Changed fields are validated before the database transaction opens, so an invalid edit
        // throws without starting one.
        var entry = await EditedRecord.TrackEditAsync(_context, edited, cancellationToken);
        EditedRecord.EnsureChangedFieldsValid(entry);
        var customer = entry.Entity;
        await using var dbTransaction = await _context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            customer.Modified = DateTimeOffset.UtcNow;

            // Runs before the save, so any entity changes it makes are written in the same commit
            // as the customer edit.
            await CascadeRules.DeriveOpeningAsync(_context, customer, false, true, cancellationToken);

            await _context.SaveChangesAsync(cancellationToken);
            await dbTransaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await dbTransaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    public async Task<bool> DeleteOrDeactivateAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Transactions are loaded as tracked, so the cancellations below are saved with the
        // customer.
        var customer = await _context.Customers
            .Include(c => c.Transactions)
            .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

        if (customer == null)
        {
            // Returns false only for an unknown id. A found customer is always soft-deleted, never
            // removed.
            return false;
        }

        // Hareket olsa bile geçmiş bilgilerin bütünlüğünü bozmamak için Soft Delete işlemi
        var now = DateTimeOffset.UtcNow;
        customer.IsActive = false;
        customer.RowStatus = RowStatus.Deleted;
        customer.DeletedAt = now;
        customer.Modified = now;

        // Only active transactions are cancelled. All of them share the customer's deletion
        // timestamp.
        foreach (var transaction in customer.Transactions.Where(t => t.Status == TransactionStatus.Active))
            CascadeRules.Cancel(transaction, "Müşteri silindi/pasifleştirildi.", now);

        // A single SaveChanges, which EF Core applies atomically, writes the customer and its
        // cancelled transactions together.
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }

    public async Task<decimal> CalculateBalanceAsync(Guid customerId, CancellationToken cancellationToken = default)
    {
        var customer = await _context.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == customerId, cancellationToken);
        // An unknown customer yields 0, the same result as a zero balance.
        if (customer == null) return 0;

        // OpeningBalanceType.None, or any other type, contributes 0.
        decimal openingBalance = 0;
        if (customer.OpeningBalanceType == OpeningBalanceType.Debt)
            openingBalance = customer.OpeningBalance; // Müşteri bize borçlu
        else if (customer.OpeningBalanceType == OpeningBalanceType.Credit)
            openingBalance = -customer.OpeningBalance; // Biz müşteriye borçluyuz

        // Hareketleri çek
        var transactions = await _context.AccountTransactions
            .AsNoTracking()
            .Where(t => t.CustomerId == customerId
                     && t.Status == TransactionStatus.Active
                     && t.TransactionType != TransactionType.OpeningDebt
                     && t.TransactionType != TransactionType.OpeningCredit)
            .ToListAsync(cancellationToken);

        // Same rule as the balance projection above, applied in memory. Example: Borc 200,
        // BorcDuzeltme 10 and Tahsilat 150 give 200 + 10 − 150 = 60.
        decimal movementsBalance = 0;
        foreach (var t in transactions)
        {
            // Types not listed contribute nothing.
            switch (t.TransactionType)
            {
                case TransactionType.Borc:
                case TransactionType.BorcDuzeltme:
                    movementsBalance += t.Amount; // Borç
                    break;
                case TransactionType.Tahsilat:
                case TransactionType.AlacakDuzeltme:
                    movementsBalance -= t.Amount; // Alacak
                    break;
            }
        }

        return openingBalance + movementsBalance;
    }

    public async Task<bool> HasTransactionsAsync(Guid customerId, CancellationToken cancellationToken = default)
    {
        // Counts only active transactions, opening ones included. A customer whose transactions
        // are all cancelled returns false.
        return await _context.AccountTransactions
            .AnyAsync(t => t.CustomerId == customerId && t.Status == TransactionStatus.Active, cancellationToken);
    }

    public Task<string> GenerateNextCustomerCodeAsync(CancellationToken cancellationToken = default)
        => new DocumentNumberGenerator(_context).NextCustomerCodeAsync(cancellationToken);

    public async Task<ImportCustomersResult> ImportFromExcelAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var fileInfo = new FileInfo(filePath);
        // A missing or zero-length file is rejected before the workbook is opened.
        if (!fileInfo.Exists || fileInfo.Length == 0)
        {
            throw new InvalidOperationException("Geçersiz veya boş dosya.");
        }

        XLWorkbook workbook;
        try
        {
            workbook = new XLWorkbook(filePath);
        }
        catch (Exception ex)
        {
            // Any load failure is surfaced as an invalid-format error, with the original exception
            // kept as its inner exception.
            throw new InvalidOperationException("Geçersiz dosya formatı.", ex);
        }

        using (workbook)
        {
            var worksheet = workbook.Worksheets.FirstOrDefault()
                            ?? throw new InvalidOperationException("Geçersiz dosya formatı.");

            // With no used rows lastRow is 1, so the row loop below does not run.
            var lastRow = worksheet.LastRowUsed()?.RowNumber() ?? 1;

            var existingCodes = await _context.Customers.Select(c => c.CustomerCode).ToListAsync(cancellationToken);
            // Case-insensitive, so "c001" in the file collides with an existing "C001".
            var codesInUse = new HashSet<string>(existingCodes, StringComparer.OrdinalIgnoreCase);

            var existingCustomerCount = await _context.Customers.IgnoreQueryFilters().CountAsync(cancellationToken);
            // Example: 40 existing customers start auto numbering at 41. It is passed by ref so
            // the parser can advance it across rows.
            var nextAutoCodeNumber = existingCustomerCount + 1;

            var numberGenerator = new DocumentNumberGenerator(_context);
            var nextCustomerCode = await numberGenerator.CustomerCodeSequenceAsync(cancellationToken);

            var totalRows = 0;
            var successCount = 0;
            var failureCount = 0;
            var errors = new List<ImportRowError>();
            Guid? currentUserId = null;

            // Row 1 is skipped as a header. Empty rows are not counted in totalRows.
            for (var rowNumber = 2; rowNumber <= lastRow; rowNumber++)
            {
                var row = worksheet.Row(rowNumber);
                if (row.IsEmpty()) continue;

                totalRows++;

                var columns = new string[9];
                // Reads the first nine cells as trimmed strings; cells 7 and 8 are also read
                // numerically below.
                for (var i = 0; i < 9; i++) columns[i] = row.Cell(i + 1).GetString().Trim();

                var creditLimitCell = row.Cell(7);
                // Only a cell typed as Number gives a value. Text in that cell yields null here,
                // while its string form is still in the columns array.
                decimal? creditLimit = creditLimitCell.DataType == XLDataType.Number ? creditLimitCell.GetValue<decimal>() : null;

                var openingBalanceCell = row.Cell(8);
                decimal? openingBalance = openingBalanceCell.DataType == XLDataType.Number ? openingBalanceCell.GetValue<decimal>() : null;

                var (customer, rowError) = CustomerImportParser.TryParseRow(columns, codesInUse, ref nextAutoCodeNumber, creditLimit, openingBalance, nextCustomerCode);

                if (rowError != null)
                {
                    failureCount++;
                    errors.Add(new ImportRowError(rowNumber, rowError));
                    continue;
                }

                // The accepted code is added to the set so a later row in the same file cannot
                // reuse it.
                codesInUse.Add(customer!.CustomerCode);
                _context.Customers.Add(customer);

                if (customer.OpeningBalance > 0 && customer.OpeningBalanceType != OpeningBalanceType.None)
                {
                    // The user Id is looked up once, on the first row with an opening balance.
                    // When no user exists the transaction gets a null creator, whereas CreateAsync
                    // throws in that case.
                    currentUserId ??= await _context.AppUsers
                        .AsNoTracking()
                        .Select(u => u.Id)
                        .FirstOrDefaultAsync(cancellationToken);

                    var txType = customer.OpeningBalanceType == OpeningBalanceType.Debt
                        ? TransactionType.OpeningDebt
                        : TransactionType.OpeningCredit;

                    _context.AccountTransactions.Add(new AccountTransaction
                    {
                        Id = Guid.NewGuid(),
                        CustomerId = customer.Id,
                        TransactionNumber = await numberGenerator.NextTransactionNumberAsync(
                            null, cancellationToken),
                        TransactionType = txType,
                        TransactionDate = DateTimeOffset.UtcNow,
                        Amount = customer.OpeningBalance,
                        Description = "Açılış Devir Bakiyesi (Toplu İçe Aktarma)",
                        Status = TransactionStatus.Active,
                        CreatedByUserId = currentUserId == Guid.Empty ? null : currentUserId,
                        CreatedAt = DateTimeOffset.UtcNow
                    });
                }

                successCount++;
            }

            // Failed rows are never added to the context. Valid rows and their opening
            // transactions are written in one save, so an exception here persists none of them.
            if (successCount > 0)
            {
                await _context.SaveChangesAsync(cancellationToken);
            }

            return new ImportCustomersResult(totalRows, successCount, failureCount, errors);
        }
    }
}
