using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Constants;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Services;

namespace GarmeVan.Tests.Infrastructure;

/// <summary>Customers, their entries, balances, overdue list and installment plans (jobs 4-9, 11, 13).</summary>
public class LedgerTests
{
    internal static async Task<Customer> AddCustomerAsync(TestDb db, string name, decimal opening = 0m,
        OpeningBalanceType type = OpeningBalanceType.None, decimal? creditLimit = null, string? code = null)
    {
        // The local user exists from the first start on; opening entries name it as their author.
        await new AuthenticationService(db.Context()).GetCurrentUserAsync();
        return await db.Get<ICustomerService>().CreateAsync(new Customer
        {
            CustomerCode = code ?? string.Empty,
            FullName = name,
            OpeningBalance = opening,
            OpeningBalanceType = type,
            CreditLimit = creditLimit,
        });
    }

    internal static Task<AccountTransaction> AddEntryAsync(TestDb db, Guid customerId, TransactionType type, decimal amount,
        DateOnly? due = null, Guid? paymentMethodId = null) =>
        db.Get<ITransactionService>().CreateTransactionAsync(new AccountTransaction
        {
            CustomerId = customerId,
            TransactionType = type,
            TransactionDate = DateTimeOffset.UtcNow,
            DueDate = due,
            Amount = amount,
            Description = type == TransactionType.Borc ? "Veresiye satış" : "Tahsilat",
            PaymentMethodId = paymentMethodId,
        });

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    [Fact]
    public async Task CustomerList_ShowsBalances_AndSearchIgnoresTurkishCase()
    {
        using var db = await TestDb.CreateAsync();
        var ayse = await AddCustomerAsync(db, "Ayşe Yılmaz");
        await AddCustomerAsync(db, "Mehmet Kaya");
        await AddEntryAsync(db, ayse.Id, TransactionType.Borc, 250m);

        var all = await db.Get<ICustomerService>().GetCustomersWithBalancesAsync();
        Assert.Equal(["Ayşe Yılmaz", "Mehmet Kaya"], all.Select(c => c.Name));
        Assert.Equal([250m, 0m], all.Select(c => c.Balance));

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
        Assert.NotEqual(code, await customers.GenerateNextCustomerCodeAsync());

        var edited = await customers.GetByIdAsync(created.Id);
        edited!.FullName = "Ali Veli Demir";
        edited.Phone = "0555 000 1122";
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

        Assert.True(await db.Get<ICustomerService>().DeleteOrDeactivateAsync(customer.Id));

        Assert.Empty(await db.Get<ICustomerService>().GetAllAsync(showInactive: true));
        await using var ctx = db.Context();
        var row = await ctx.Customers.IgnoreQueryFilters().SingleAsync(c => c.Id == customer.Id);
        Assert.Equal((RowStatus.Deleted, false), (row.RowStatus, row.IsActive));
        var entries = await ctx.AccountTransactions.Where(t => t.CustomerId == customer.Id).ToListAsync();
        Assert.Equal(2, entries.Count);
        Assert.All(entries, t => Assert.Equal(TransactionStatus.Cancelled, t.Status));
    }

    [Fact]
    public async Task CustomerAccount_ShowsBalanceEntriesAndPlans()
    {
        using var db = await TestDb.CreateAsync();
        var customer = await AddCustomerAsync(db, "Hesap Sahibi");
        await AddEntryAsync(db, customer.Id, TransactionType.Borc, 300m);
        var planId = await new InstallmentService(db.Context()).CreatePlanAsync(
            new CreateInstallmentPlanInput(customer.Id, 600m, 3, Today, 1, "Buzdolabı", null!));

        var account = await db.Get<ICustomerService>().GetByIdAsync(customer.Id);
        Assert.Equal(2, account!.Transactions.Count);
        Assert.Equal(900m, await db.Get<ICustomerService>().CalculateBalanceAsync(customer.Id));
        var plan = Assert.Single(await new InstallmentService(db.Context()).GetPlansAsync(customer.Id));
        Assert.Equal((planId, 600m, InstallmentPlanStatus.Active), (plan.Id, plan.TotalAmount, plan.Status));
    }

    [Fact]
    public async Task DebtAndPayment_WithAnActivePaymentMethod_SetTheBalance()
    {
        using var db = await TestDb.CreateAsync();
        var methods = await new PaymentMethodService(db.Context()).GetActiveAsync();
        Assert.Equal(["Nakit", "Havale/EFT", "Kredi Kartı", "Diğer"], methods.Select(m => m.Name));

        var customer = await AddCustomerAsync(db, "Veresiyeci");
        var debt = await AddEntryAsync(db, customer.Id, TransactionType.Borc, 500m);
        var payment = await AddEntryAsync(db, customer.Id, TransactionType.Tahsilat, 200m, paymentMethodId: methods[0].Id);

        Assert.NotEqual(debt.TransactionNumber, payment.TransactionNumber);
        Assert.Equal(TransactionStatus.Active, payment.Status);
        Assert.Equal(300m, await db.Get<ICustomerService>().CalculateBalanceAsync(customer.Id));
    }

    [Fact]
    public async Task EditAndCancelEntry_ChangeTheBalance_AndACancelledEntryNoLongerCounts()
    {
        using var db = await TestDb.CreateAsync();
        var customer = await AddCustomerAsync(db, "Düzeltme");
        var debt = await AddEntryAsync(db, customer.Id, TransactionType.Borc, 400m);
        await AddEntryAsync(db, customer.Id, TransactionType.Borc, 100m);
        var user = await new AuthenticationService(db.Context()).GetCurrentUserAsync();
        var transactions = db.Get<ITransactionService>();

        Assert.Equal(400m, (await transactions.GetByIdAsync(debt.Id))!.Amount);
        await transactions.UpdateTransactionAsync(debt.Id, 350m, "Fiyat düzeltildi");
        Assert.Equal(450m, await db.Get<ICustomerService>().CalculateBalanceAsync(customer.Id));

        await db.Get<ITransactionService>().CancelTransactionAsync(debt.Id, "Yanlış kayıt", user.Id);
        var cancelled = await db.Get<ITransactionService>().GetByIdAsync(debt.Id);
        Assert.Equal((TransactionStatus.Cancelled, "Yanlış kayıt"), (cancelled!.Status, cancelled.CancellationReason));
        Assert.Equal(100m, await db.Get<ICustomerService>().CalculateBalanceAsync(customer.Id));
        Assert.Equal(100m, (await db.Get<ICustomerService>().GetCustomersWithBalancesAsync()).Single().Balance);
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.Get<ITransactionService>().CancelTransactionAsync(debt.Id, "Tekrar", user.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.Get<ITransactionService>().UpdateTransactionAsync(debt.Id, 10m, "İptalde düzeltme"));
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
        Assert.Equal(120m, await customers.CalculateBalanceAsync(debtor.Id));
        Assert.Equal(-80m, await customers.CalculateBalanceAsync(creditor.Id));
        Assert.Equal([-80m, 120m], (await customers.GetCustomersWithBalancesAsync()).Select(c => c.Balance));
        await using var ctx = db.Context();
        Assert.Equal(TransactionType.OpeningCredit, (await ctx.AccountTransactions.SingleAsync(t => t.CustomerId == creditor.Id)).TransactionType);
    }

    [Fact]
    public async Task OverdueList_HoldsPastDueDebtsOfCustomersWhoStillOwe()
    {
        using var db = await TestDb.CreateAsync();
        var owes = await AddCustomerAsync(db, "Geciken");
        var overdue = await AddEntryAsync(db, owes.Id, TransactionType.Borc, 100m, Today.AddDays(-3));
        var paidUp = await AddCustomerAsync(db, "Ödeyen");
        await AddEntryAsync(db, paidUp.Id, TransactionType.Borc, 100m, Today.AddDays(-3));
        await AddEntryAsync(db, paidUp.Id, TransactionType.Tahsilat, 100m);
        var dueToday = await AddCustomerAsync(db, "Bugün Vadeli");
        await AddEntryAsync(db, dueToday.Id, TransactionType.Borc, 100m, Today);
        var cancelled = await AddCustomerAsync(db, "İptalli");
        var gone = await AddEntryAsync(db, cancelled.Id, TransactionType.Borc, 100m, Today.AddDays(-3));
        await AddEntryAsync(db, cancelled.Id, TransactionType.Borc, 100m);
        await db.Get<ITransactionService>().CancelTransactionAsync(gone.Id, "Hatalı", (await new AuthenticationService(db.Context()).GetCurrentUserAsync()).Id);

        var list = await db.Get<ITransactionService>().GetOverdueTransactionsAsync();
        Assert.Equal(overdue.Id, Assert.Single(list).Id);
    }

    [Fact]
    public async Task DuplicateCustomerCode_IsRefused_IgnoringCase()
    {
        using var db = await TestDb.CreateAsync();
        await AddCustomerAsync(db, "İlk", code: "KOD-1");
        await Assert.ThrowsAsync<DbUpdateException>(() => AddCustomerAsync(db, "İkinci", code: "kod-1"));
        Assert.Single(await db.Get<ICustomerService>().GetAllAsync());
    }

    [Fact]
    public async Task InstallmentPlan_Create_Pay_ViewSchedule_Cancel()
    {
        using var db = await TestDb.CreateAsync();
        var customer = await AddCustomerAsync(db, "Taksitli");
        var plans = new InstallmentService(db.Context());
        var planId = await plans.CreatePlanAsync(new CreateInstallmentPlanInput(customer.Id, 100m, 3, Today, 1, "Çamaşır makinesi", "F-12"));

        var detail = (await new InstallmentService(db.Context()).GetPlanDetailAsync(planId))!.Value;
        Assert.Equal([33.33m, 33.33m, 33.34m], detail.Installments.Select(i => i.Amount));
        Assert.Equal(detail.Plan.TotalAmount, detail.Installments.Sum(i => i.Amount));
        Assert.Equal([Today, Today.AddMonths(1), Today.AddMonths(2)], detail.Installments.Select(i => i.DueDate));
        Assert.Equal(100m, await db.Get<ICustomerService>().CalculateBalanceAsync(customer.Id));

        await new InstallmentService(db.Context()).PayAsync(new PayInstallmentInput(planId, 50m, null, PaymentMethodSeedIds.Cash, "Taksit Ödemesi"));
        detail = (await new InstallmentService(db.Context()).GetPlanDetailAsync(planId))!.Value;
        Assert.Equal([InstallmentStatus.Paid, InstallmentStatus.PartiallyPaid, InstallmentStatus.Pending], detail.Installments.Select(i => i.Status));
        Assert.Equal((50m, 1, Today.AddMonths(1)), (detail.Plan.PaidAmount, detail.Plan.PaidInstallmentCount, detail.Plan.NextDueDate));
        Assert.Equal(50m, await db.Get<ICustomerService>().CalculateBalanceAsync(customer.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new InstallmentService(db.Context()).PayAsync(
            new PayInstallmentInput(planId, 50.01m, null, PaymentMethodSeedIds.Cash, "Fazla")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new InstallmentService(db.Context()).CancelPlanAsync(planId));

        await new InstallmentService(db.Context()).PayAsync(new PayInstallmentInput(planId, 50m, null, PaymentMethodSeedIds.Cash, "Kalan"));
        Assert.Equal(InstallmentPlanStatus.Completed, (await new InstallmentService(db.Context()).GetPlanDetailAsync(planId))!.Value.Plan.Status);

        var second = await new InstallmentService(db.Context()).CreatePlanAsync(new CreateInstallmentPlanInput(customer.Id, 60m, 2, Today, 1, "Vazgeçilen", null!));
        await new InstallmentService(db.Context()).CancelPlanAsync(second);
        var cancelled = (await new InstallmentService(db.Context()).GetPlanDetailAsync(second))!.Value;
        Assert.Equal(InstallmentPlanStatus.Cancelled, cancelled.Plan.Status);
        Assert.All(cancelled.Installments, i => Assert.Equal(InstallmentStatus.Cancelled, i.Status));
    }
}
