/*
 * Tests the customer and ledger services against a fresh test database for each test. Data is
 * added only through the services, the way the screens add it. The two internal helpers create
 * customers and entries through the services and are shared with the dashboard and export tests.
 * Balances read back are debts minus payments plus the signed opening balance. Cancelled entries
 * drop out of balances, lists and exports. Direct context queries check stored rows the services
 * hide.
 */
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Services;
using GarmeVan.Application.Validation;
using GarmeVan.Domain.Constants;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Tests.Infrastructure;

/// <summary>Customers, their entries, balances, overdue list and installment plans (jobs 4-9, 11, 13).</summary>
public class LedgerTests
{
    /// <summary>
    /// Goes through the customer service, so a nonzero opening balance also becomes an opening
    /// entry. A null code is stored as an empty string.
    /// </summary>
    internal static async Task<Customer> AddCustomerAsync(TestDb db, string name, decimal opening = 0m,
        OpeningBalanceType type = OpeningBalanceType.None, decimal? creditLimit = null, string? code = null)
    {
        // The local user exists from the first start on; opening entries name it as their author.
        await db.Get<IAuthenticationService>().GetCurrentUserAsync();
        return await db.Get<ICustomerService>().CreateAsync(new Customer
        {
            CustomerCode = code ?? string.Empty,
            FullName = name,
            OpeningBalance = opening,
            OpeningBalanceType = type,
            CreditLimit = creditLimit,
        });
    }

    /// <summary>
    /// The date defaults to now in UTC. The description depends only on whether the type is a debt.
    /// The service's returned entry carries the transaction number it assigned.
    /// </summary>
    internal static Task<AccountTransaction> AddEntryAsync(TestDb db, Guid customerId, TransactionType type, decimal amount,
        DateOnly? due = null, Guid? paymentMethodId = null, DateTimeOffset? date = null) =>
        db.Get<ITransactionService>().CreateTransactionAsync(new AccountTransaction
        {
            CustomerId = customerId,
            TransactionType = type,
            TransactionDate = date ?? DateTimeOffset.UtcNow,
            DueDate = due,
            Amount = amount,
            Description = type == TransactionType.Borc ? "Veresiye satış" : "Tahsilat",
            PaymentMethodId = paymentMethodId,
        });

    /// <summary>
    /// The local calendar day, so due dates compare with the day the services treat as today.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    [Fact]
    public async Task CustomerList_ShowsBalances_AndSearchIgnoresTurkishCase()
    {
        using var db = await TestDb.CreateAsync();
        var ayse = await AddCustomerAsync(db, "Ayşe Yılmaz");
        await AddCustomerAsync(db, "Mehmet Kaya");
        await AddEntryAsync(db, ayse.Id, TransactionType.Borc, 250m);

        var all = await db.Get<ICustomerService>().GetCustomersWithBalancesAsync();
        // The list comes back ordered by name, with 250 for the customer holding the debt and 0
        // for the other.
        Assert.Equal(["Ayşe Yılmaz", "Mehmet Kaya"], all.Select(c => c.Name));
        Assert.Equal([250m, 0m], all.Select(c => c.Balance));

        // The all-capitals term still finds "Ayşe", including the Turkish letter Ş, so the search
        // folds case the Turkish way.
        var found = await db.Get<ICustomerService>().GetCustomersWithBalancesAsync("AYŞE");
        Assert.Equal(ayse.Id, Assert.Single(found).Id);
    }

    [Fact]
    public async Task AddAndEditCustomer_NextCode_ReadBack_OpeningAddedLater()
    {
        using var db = await TestDb.CreateAsync();
        var customers = db.Get<ICustomerService>();
        var code = await customers.GenerateNextCustomerCodeAsync();
        var created = await AddCustomerAsync(db, "Ali Veli", code: code);
        Assert.Equal(code, created.CustomerCode);
        // Once the code is used, the next generated code differs, so codes are not handed out
        // twice.
        Assert.NotEqual(code, await customers.GenerateNextCustomerCodeAsync());

        var edited = await customers.GetByIdAsync(created.Id);
        edited!.FullName = "Ali Veli Demir";
        edited.Phone = "0555 000 1122";
        // Setting an opening balance on an edit, where there was none, must add the opening entry;
        // the read-back below checks this.
        edited.OpeningBalance = 100m;
        edited.OpeningBalanceType = OpeningBalanceType.Debt;
        await customers.UpdateAsync(edited);

        var read = await db.Get<ICustomerService>().GetByIdAsync(created.Id);
        Assert.Equal(("Ali Veli Demir", "0555 000 1122"), (read!.FullName, read.Phone));
        var opening = Assert.Single(read.Transactions);
        Assert.Equal((TransactionType.OpeningDebt, 100m), (opening.TransactionType, opening.Amount));
        Assert.Equal(100m, await customers.CalculateBalanceAsync(created.Id));
    }

    [Fact]
    public async Task DeleteCustomer_HidesIt_AndCancelsItsEntries()
    {
        using var db = await TestDb.CreateAsync();
        var customer = await AddCustomerAsync(db, "Silinecek Müşteri", 50m, OpeningBalanceType.Debt);
        await AddEntryAsync(db, customer.Id, TransactionType.Borc, 70m);

        // The customer has entries, and it is hidden rather than removed: its row stays in the
        // table, marked deleted and inactive.
        Assert.True(await db.Get<ICustomerService>().DeleteOrDeactivateAsync(customer.Id));

        Assert.Empty(await db.Get<ICustomerService>().GetAllAsync(showInactive: true));
        await using var ctx = db.Context();
        // IgnoreQueryFilters is needed because the context's filter hides deleted customers from
        // normal queries.
        var row = await ctx.Customers.IgnoreQueryFilters().SingleAsync(c => c.Id == customer.Id);
        Assert.Equal((RowStatus.Deleted, false), (row.RowStatus, row.IsActive));
        var entries = await ctx.AccountTransactions.Where(t => t.CustomerId == customer.Id).ToListAsync();
        // Both entries are cancelled: the 50 opening and the 70 debt.
        Assert.Equal(2, entries.Count);
        Assert.All(entries, t => Assert.Equal(TransactionStatus.Cancelled, t.Status));

        // The Transactions screen's pager and its pages agree once the customer is gone.
        var transactions = db.Get<ITransactionService>();
        // Paging and counting must apply the same filter to the deleted customer's entries;
        // otherwise the pager would count pages it cannot show.
        Assert.Equal((await transactions.GetPagedTransactionsAsync(0, 100)).Count, await transactions.GetTransactionsCountAsync());
    }

    [Fact]
    public async Task CustomerAccount_ShowsBalanceEntriesAndPlans()
    {
        using var db = await TestDb.CreateAsync();
        var customer = await AddCustomerAsync(db, "Hesap Sahibi");
        await AddEntryAsync(db, customer.Id, TransactionType.Borc, 300m);
        var planId = await db.Get<IInstallmentService>().CreatePlanAsync(
            new CreateInstallmentPlanInput(customer.Id, 600m, 3, Today, 1, "Buzdolabı", null!));

        var account = await db.Get<ICustomerService>().GetByIdAsync(customer.Id);
        // Two entries, the 300 debt and one written for the plan. The plan's 600 counts toward the
        // balance: 300 + 600 = 900.
        Assert.Equal(2, account!.Transactions.Count);
        Assert.Equal(900m, await db.Get<ICustomerService>().CalculateBalanceAsync(customer.Id));
        var plan = Assert.Single(await db.Get<IInstallmentService>().GetPlansAsync(customer.Id));
        Assert.Equal((planId, 600m, InstallmentPlanStatus.Active), (plan.Id, plan.TotalAmount, plan.Status));
    }

    [Fact]
    public async Task DebtAndPayment_WithAnActivePaymentMethod_SetTheBalance()
    {
        using var db = await TestDb.CreateAsync();
        var methods = await db.Get<IPaymentMethodService>().GetActiveAsync();
        // The four seeded payment methods come back active in this order, so methods[0] is cash.
        Assert.Equal(["Nakit", "Havale/EFT", "Kredi Kartı", "Diğer"], methods.Select(m => m.Name));

        var customer = await AddCustomerAsync(db, "Veresiyeci");
        var debt = await AddEntryAsync(db, customer.Id, TransactionType.Borc, 500m);
        var payment = await AddEntryAsync(db, customer.Id, TransactionType.Tahsilat, 200m, paymentMethodId: methods[0].Id);

        Assert.NotEqual(debt.TransactionNumber, payment.TransactionNumber);
        // A zero amount fails validation before anything is stored, so the balance below is still
        // 500 − 200 = 300.
        await Assert.ThrowsAsync<RecordValidationException>(() => AddEntryAsync(db, customer.Id, TransactionType.Borc, 0m));
        Assert.Equal(TransactionStatus.Active, payment.Status);
        Assert.Equal(300m, await db.Get<ICustomerService>().CalculateBalanceAsync(customer.Id));
    }

    /// <summary>The queries behind the receipt, the exports and reports 3, 4 and 8 load the payment method they print.</summary>
    [Fact]
    public async Task Payment_ReadBackForReceiptAndExports_CarriesItsPaymentMethod()
    {
        using var db = await TestDb.CreateAsync();
        var customer = await AddCustomerAsync(db, "Nakit Ödeyen");
        var payment = await AddEntryAsync(db, customer.Id, TransactionType.Tahsilat, 40m, paymentMethodId: PaymentMethodSeedIds.Cash);

        // Four read paths, one per consumer: the single-entry lookup, the paged list, the customer
        // account and the transactions report. Each must include the entry's payment method.
        AccountTransaction[] read =
        [
            (await db.Get<ITransactionService>().GetByIdAsync(payment.Id))!,
            (await db.Get<ITransactionService>().GetPagedTransactionsAsync(0, 10)).Single(),
            (await db.Get<ICustomerService>().GetByIdAsync(customer.Id))!.Transactions.Single(),
            (await db.Get<IReportService>().GetTransactionsReportAsync(null, null, null, null, null)).Single(),
        ];
        Assert.All(read, t => Assert.Equal("Nakit", t.PaymentMethod?.Name));
    }

    [Fact]
    public async Task EditAndCancelEntry_ChangeTheBalance_AndACancelledEntryNoLongerCounts()
    {
        using var db = await TestDb.CreateAsync();
        var customer = await AddCustomerAsync(db, "Düzeltme");
        var debt = await AddEntryAsync(db, customer.Id, TransactionType.Borc, 400m);
        await AddEntryAsync(db, customer.Id, TransactionType.Borc, 100m);
        var user = await db.Get<IAuthenticationService>().GetCurrentUserAsync();
        var transactions = db.Get<ITransactionService>();

        Assert.Equal(400m, (await transactions.GetByIdAsync(debt.Id))!.Amount);
        // The edit replaces the amount, so the balance is 350 + 100 = 450, not a sum that still
        // holds the 400.
        await transactions.UpdateTransactionAsync(debt.Id, 350m, "Fiyat düzeltildi");
        Assert.Equal(450m, await db.Get<ICustomerService>().CalculateBalanceAsync(customer.Id));

        await db.Get<ITransactionService>().CancelTransactionAsync(debt.Id, "Yanlış kayıt", user.Id);
        var cancelled = await db.Get<ITransactionService>().GetByIdAsync(debt.Id);
        Assert.Equal((TransactionStatus.Cancelled, "Yanlış kayıt"), (cancelled!.Status, cancelled.CancellationReason));
        // Only the 100 debt is left once the edited entry is cancelled. The customer list's
        // balance agrees with the direct calculation.
        Assert.Equal(100m, await db.Get<ICustomerService>().CalculateBalanceAsync(customer.Id));
        Assert.Equal(100m, (await db.Get<ICustomerService>().GetCustomersWithBalancesAsync()).Single().Balance);
        // A cancelled entry can be neither cancelled again nor edited; both attempts throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.Get<ITransactionService>().CancelTransactionAsync(debt.Id, "Tekrar", user.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.Get<ITransactionService>().UpdateTransactionAsync(debt.Id, 10m, "İptalde düzeltme"));
    }

    [Fact]
    public async Task BrowseEntries_FilterSearchAndPage_ThenExportTheFilteredSet()
    {
        using var db = await TestDb.CreateAsync();
        var ayse = await AddCustomerAsync(db, "Ayşe Yılmaz");
        var ali = await AddCustomerAsync(db, "Ali Kaya");
        var debts = new List<AccountTransaction>();
        foreach (var amount in new[] { 100m, 110m, 120m })
            debts.Add(await AddEntryAsync(db, ayse.Id, TransactionType.Borc, amount));
        await AddEntryAsync(db, ayse.Id, TransactionType.Tahsilat, 50m);
        await AddEntryAsync(db, ali.Id, TransactionType.Borc, 70m);
        // The 100 debt is cancelled, so only 110 and 120 match the active filter below.
        await db.Get<ITransactionService>().CancelTransactionAsync(debts[0].Id, "Hatalı", (await db.Get<IAuthenticationService>().GetCurrentUserAsync()).Id);

        // As TransactionsViewModel asks: debts, active, today (to its last tick), a search term; newest first.
        var transactions = db.Get<ITransactionService>();
        // The paged query and the count take the type and status as short values, so the enums are
        // cast.
        short debt = (short)TransactionType.Borc, active = (short)TransactionStatus.Active;
        DateTimeOffset from = DateTime.Today, to = DateTime.Today.AddDays(1).AddTicks(-1);
        // Ali's 70 fails the search term and the cancelled 100 fails the status filter, which
        // leaves two.
        Assert.Equal(2, await transactions.GetTransactionsCountAsync(null, debt, null, active, from, to, "Ayşe"));
        // Newest first with a page size of 1: page 0 holds the 120 debt and page 1 the 110.
        Assert.Equal([debts[2].Id], (await transactions.GetPagedTransactionsAsync(0, 1, null, debt, null, active, from, to, "Ayşe")).Select(t => t.Id));
        Assert.Equal([debts[1].Id], (await transactions.GetPagedTransactionsAsync(1, 1, null, debt, null, active, from, to, "Ayşe")).Select(t => t.Id));
        // With no filters the count is 5: the three debts including the cancelled one, the payment
        // and Ali's debt.
        Assert.Equal(5, await transactions.GetTransactionsCountAsync());
        // A range ending one tick before today's midnight covers only yesterday and finds nothing.
        Assert.Equal(0, await transactions.GetTransactionsCountAsync(startDate: from.AddDays(-1), endDate: from.AddTicks(-1)));

        // A large page size fetches the whole filtered set in one page for export.
        var all = await transactions.GetPagedTransactionsAsync(0, 100000, null, debt, null, active, from, to, "Ayşe");
        var excel = Path.Combine(db.Folder, "hareketler.xlsx");
        await db.Get<IExcelService>().ExportTransactionsExcelAsync(all, "Filtreli Cari Hareket Raporu", "bugün", excel);
        // Column 4 holds the customer's name and column 7 the amount. The totals row sums 120 +
        // 110 = 230.
        Assert.Equal([("Ayşe Yılmaz", 120m), ("Ayşe Yılmaz", 110m), ("", 230m)], ExcelPdfTests.Sheet(excel, 4, 7));
        var pdf = Path.Combine(db.Folder, "hareketler.pdf");
        await db.Get<IPdfService>().GenerateTransactionsReportPdfAsync(all, "Filtreli Cari Hareket Raporu", "bugün", pdf);
        var text = ExcelPdfTests.PdfText(pdf);
        Assert.All(new[] { debts[2].TransactionNumber, debts[1].TransactionNumber, "230,00 ₺" }, s => Assert.Contains(s, text));
        Assert.DoesNotContain(debts[0].TransactionNumber, text);
    }

    [Fact]
    public async Task Balance_CountsTheOpeningBalanceOnce_DebtAddsCreditSubtracts()
    {
        using var db = await TestDb.CreateAsync();
        var debtor = await AddCustomerAsync(db, "Borçlu Açılış", 100m, OpeningBalanceType.Debt);
        await AddEntryAsync(db, debtor.Id, TransactionType.Borc, 50m);
        await AddEntryAsync(db, debtor.Id, TransactionType.Tahsilat, 30m);
        var creditor = await AddCustomerAsync(db, "Alacaklı Açılış", 80m, OpeningBalanceType.Credit);

        var customers = db.Get<ICustomerService>();
        // Debtor: 100 opening + 50 − 30 = 120. Creditor: the 80 credit opening counts as −80.
        Assert.Equal(120m, await customers.CalculateBalanceAsync(debtor.Id));
        Assert.Equal(-80m, await customers.CalculateBalanceAsync(creditor.Id));
        // Name order puts the creditor ("Alacaklı…") before the debtor ("Borçlu…").
        Assert.Equal([-80m, 120m], (await customers.GetCustomersWithBalancesAsync()).Select(c => c.Balance));
        await using var ctx = db.Context();
        Assert.Equal(TransactionType.OpeningCredit, (await ctx.AccountTransactions.SingleAsync(t => t.CustomerId == creditor.Id)).TransactionType);

        // The opening entry is changed on the customer's form only; cancelling it takes the opening balance away.
        var opening = await ctx.AccountTransactions.SingleAsync(t => t.CustomerId == debtor.Id && t.TransactionType == TransactionType.OpeningDebt);
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.Get<ITransactionService>().UpdateTransactionAsync(opening.Id, 50m, "Düzeltme"));
        await db.Get<ITransactionService>().CancelTransactionAsync(opening.Id, "Yanlış açılış", (await db.Get<IAuthenticationService>().GetCurrentUserAsync()).Id);
        // Cancelling the 100 opening leaves 50 − 30 = 20.
        Assert.Equal(20m, await customers.CalculateBalanceAsync(debtor.Id));
    }

    [Fact]
    public async Task OverdueList_HoldsPastDueDebtsOfCustomersWhoStillOwe()
    {
        using var db = await TestDb.CreateAsync();
        var owes = await AddCustomerAsync(db, "Geciken");
        // Past due by three days, on a customer who still owes, so it is the one entry the list
        // must return.
        var overdue = await AddEntryAsync(db, owes.Id, TransactionType.Borc, 100m, Today.AddDays(-3));
        var paidUp = await AddCustomerAsync(db, "Ödeyen");
        // Paid off by the 100 payment below. The balance is 0, so its past-due debt does not
        // count.
        await AddEntryAsync(db, paidUp.Id, TransactionType.Borc, 100m, Today.AddDays(-3));
        await AddEntryAsync(db, paidUp.Id, TransactionType.Tahsilat, 100m);
        var dueToday = await AddCustomerAsync(db, "Bugün Vadeli");
        // Due today is not yet overdue.
        await AddEntryAsync(db, dueToday.Id, TransactionType.Borc, 100m, Today);
        var cancelled = await AddCustomerAsync(db, "İptalli");
        // This customer still owes the later 100. Their past-due debt is cancelled, however, so
        // nothing of theirs is listed.
        var gone = await AddEntryAsync(db, cancelled.Id, TransactionType.Borc, 100m, Today.AddDays(-3));
        await AddEntryAsync(db, cancelled.Id, TransactionType.Borc, 100m);
        await db.Get<ITransactionService>().CancelTransactionAsync(gone.Id, "Hatalı", (await db.Get<IAuthenticationService>().GetCurrentUserAsync()).Id);

        var list = await db.Get<ITransactionService>().GetOverdueTransactionsAsync();
        Assert.Equal(overdue.Id, Assert.Single(list).Id);
    }

    [Fact]
    public async Task DuplicateCustomerCode_IsRefused_IgnoringCase()
    {
        using var db = await TestDb.CreateAsync();
        await AddCustomerAsync(db, "İlk", code: "KOD-1");
        // The refusal comes from the database on save, as a DbUpdateException, so the uniqueness
        // ignores case at that level.
        await Assert.ThrowsAsync<DbUpdateException>(() => AddCustomerAsync(db, "İkinci", code: "kod-1"));
        // The refused customer leaves no row behind.
        Assert.Single(await db.Get<ICustomerService>().GetAllAsync());
    }

    [Fact]
    public async Task InstallmentPlan_Create_Pay_ViewSchedule_Cancel()
    {
        using var db = await TestDb.CreateAsync();
        var customer = await AddCustomerAsync(db, "Taksitli");
        var plans = db.Get<IInstallmentService>();
        var planId = await plans.CreatePlanAsync(new CreateInstallmentPlanInput(customer.Id, 100m, 3, Today, 1, "Çamaşır makinesi", "F-12"));

        var detail = (await db.Get<IInstallmentService>().GetPlanDetailAsync(planId))!.Value;
        // 100 split three ways gives 33.33 twice, and the last installment takes the rest, 33.34,
        // so the schedule sums exactly to the total.
        Assert.Equal([33.33m, 33.33m, 33.34m], detail.Installments.Select(i => i.Amount));
        Assert.Equal(detail.Plan.TotalAmount, detail.Installments.Sum(i => i.Amount));
        Assert.Equal([Today, Today.AddMonths(1), Today.AddMonths(2)], detail.Installments.Select(i => i.DueDate));
        Assert.Equal(100m, await db.Get<ICustomerService>().CalculateBalanceAsync(customer.Id));

        // A 50 payment fills the first installment (33.33) and puts 16.67 on the second. The third
        // stays pending, and the next due date moves to the second.
        await db.Get<IInstallmentService>().PayAsync(new PayInstallmentInput(planId, 50m, null, PaymentMethodSeedIds.Cash, "Taksit Ödemesi"));
        detail = (await db.Get<IInstallmentService>().GetPlanDetailAsync(planId))!.Value;
        Assert.Equal([InstallmentStatus.Paid, InstallmentStatus.PartiallyPaid, InstallmentStatus.Pending], detail.Installments.Select(i => i.Status));
        Assert.Equal((50m, 1, Today.AddMonths(1)), (detail.Plan.PaidAmount, detail.Plan.PaidInstallmentCount, detail.Plan.NextDueDate));
        Assert.Equal(50m, await db.Get<ICustomerService>().CalculateBalanceAsync(customer.Id));
        // Only 50 is still owed, so 50.01 overpays and is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.Get<IInstallmentService>().PayAsync(
            new PayInstallmentInput(planId, 50.01m, null, PaymentMethodSeedIds.Cash, "Fazla")));
        // A plan that has taken payments cannot be cancelled.
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.Get<IInstallmentService>().CancelPlanAsync(planId));

        await db.Get<IInstallmentService>().PayAsync(new PayInstallmentInput(planId, 50m, null, PaymentMethodSeedIds.Cash, "Kalan"));
        Assert.Equal(InstallmentPlanStatus.Completed, (await db.Get<IInstallmentService>().GetPlanDetailAsync(planId))!.Value.Plan.Status);

        // An unpaid plan can be cancelled, and each of its installments is cancelled with it.
        var second = await db.Get<IInstallmentService>().CreatePlanAsync(new CreateInstallmentPlanInput(customer.Id, 60m, 2, Today, 1, "Vazgeçilen", null!));
        await db.Get<IInstallmentService>().CancelPlanAsync(second);
        var cancelled = (await db.Get<IInstallmentService>().GetPlanDetailAsync(second))!.Value;
        Assert.Equal(InstallmentPlanStatus.Cancelled, cancelled.Plan.Status);
        Assert.All(cancelled.Installments, i => Assert.Equal(InstallmentStatus.Cancelled, i.Status));
    }
}
