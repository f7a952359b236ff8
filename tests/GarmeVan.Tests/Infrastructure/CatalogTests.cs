/*
 * Drives the tag, expense and product services against a fresh test database and checks what each
 * returns after writes. Tag cases cover trimming, duplicates that differ only in case, replacing a
 * customer's tag set, and deletion. Expense cases cover filters, monthly summaries, edits and
 * deletes, with dates built through IstanbulTime. Product cases cover SKU numbering, barcode
 * lookup, search, stock movements and deactivation.
 */
using GarmeVan.Application.Common;
using GarmeVan.Application.Services;
using GarmeVan.Application.Validation;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Tests.Infrastructure;

/// <summary>Tags, expenses and products (jobs 14, 16, 17; Pro jobs, called on the service directly).</summary>
public class CatalogTests
{
    [Fact]
    public async Task Tags_Catalogue_AssignAndFilter()
    {
        using var db = await TestDb.CreateAsync();
        var ayse = await LedgerTests.AddCustomerAsync(db, "Ayşe");
        var mehmet = await LedgerTests.AddCustomerAsync(db, "Mehmet");
        // Surrounding spaces are trimmed, as the names listed later show; the next call shows a
        // null colour is accepted.
        var vip = await db.Get<ICustomerTagService>().CreateAsync("  Sadık Müşteri ", "#FF8800");
        var late = await db.Get<ICustomerTagService>().CreateAsync("Geç Öder", null!);
        // Differs from the existing tag only in letter case, including the Turkish dotted capital
        // İ, and is still refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.Get<ICustomerTagService>().CreateAsync("SADIK MÜŞTERİ", null!));

        await db.Get<ICustomerTagService>().AssignAsync(ayse.Id, [vip, late]);
        await db.Get<ICustomerTagService>().AssignAsync(mehmet.Id, [late]);
        // Assigning again replaces Ayşe's set instead of adding to it, so each tag ends up with
        // exactly one customer.
        await db.Get<ICustomerTagService>().AssignAsync(ayse.Id, [vip]);

        var tags = await db.Get<ICustomerTagService>().GetTagsAsync();
        // The expected order is alphabetical by name, not the order in which the tags were
        // created.
        Assert.Equal([("Geç Öder", 1), ("Sadık Müşteri", 1)], tags.Select(t => (t.Name, t.CustomerCount)));
        Assert.Equal("Sadık Müşteri", Assert.Single(await db.Get<ICustomerTagService>().GetTagsOfCustomerAsync(ayse.Id)).Name);
        var byCustomer = await db.Get<ICustomerTagService>().GetTagsByCustomerAsync([ayse.Id, mehmet.Id]);
        // After Ayşe's reassignment, only Mehmet's entry in the customer-keyed map still holds the
        // late tag.
        Assert.Equal([mehmet.Id], byCustomer.Where(kv => kv.Value.Any(b => b.Id == late)).Select(kv => kv.Key));

        await db.Get<ICustomerTagService>().DeleteAsync(late);
        Assert.Equal(["Sadık Müşteri"], (await db.Get<ICustomerTagService>().GetTagsAsync()).Select(t => t.Name));
        // Deleting a tag also removes it from every customer that had it.
        Assert.Empty(await db.Get<ICustomerTagService>().GetTagsOfCustomerAsync(mehmet.Id));
    }

    [Fact]
    public async Task Expenses_ListFilterSummary_EditAndDelete()
    {
        using var db = await TestDb.CreateAsync();
        var today = IstanbulTime.Today();
        var lastMonth = today.AddMonths(-1);
        var rent = await db.Get<IExpenseService>().CreateAsync(new Expense
            { Category = ExpenseCategory.Rent, Amount = 5000m, ExpenseDate = IstanbulTime.MidnightOf(today), Description = "Dükkan kirası" });
        await db.Get<IExpenseService>().CreateAsync(new Expense
            { Category = ExpenseCategory.Utilities, Amount = 300m, ExpenseDate = IstanbulTime.MidnightOf(today) });
        await db.Get<IExpenseService>().CreateAsync(new Expense
            { Category = ExpenseCategory.Utilities, Amount = 200m, ExpenseDate = IstanbulTime.MidnightOf(lastMonth) });
        // Zero is not an allowed expense amount.
        await Assert.ThrowsAsync<RecordValidationException>(() => db.Get<IExpenseService>().CreateAsync(new Expense
            { Category = ExpenseCategory.Other, Amount = 0m, ExpenseDate = IstanbulTime.MidnightOf(today) }));

        var utilities = await db.Get<IExpenseService>().GetAsync(category: ExpenseCategory.Utilities);
        // Both utilities, with this month's 300 listed before last month's 200.
        Assert.Equal([300m, 200m], utilities.Select(e => e.Amount));
        // today.AddDays(1 - today.Day) gives the first of the month; on the 17th it adds -16. With
        // no end date, the rent and the 300 utility fall in range.
        var thisMonth = await db.Get<IExpenseService>().GetAsync(IstanbulTime.MidnightOf(today.AddDays(1 - today.Day)), null);
        Assert.Equal(2, thisMonth.Count);

        var summary = await db.Get<IExpenseService>().GetSummaryAsync();
        // 5000 + 300 + 200 in total, of which 5300 is dated this month.
        Assert.Equal((5500m, 5300m), (summary.TotalAmount, summary.CurrentMonthAmount));
        Assert.Equal(500m, summary.CategorySummary[ExpenseCategory.Utilities]);

        var edit = await db.Get<IExpenseService>().GetByIdAsync(rent.Id);
        edit.Amount = 5500m;
        await db.Get<IExpenseService>().UpdateAsync(edit);
        Assert.Equal(5500m, (await db.Get<IExpenseService>().GetByIdAsync(rent.Id)).Amount);

        await db.Get<IExpenseService>().DeleteAsync(rent.Id);
        Assert.Null(await db.Get<IExpenseService>().GetByIdAsync(rent.Id));
        // Only the two utilities remain after the rent is deleted: 300 + 200.
        Assert.Equal(500m, (await db.Get<IExpenseService>().GetSummaryAsync()).TotalAmount);
    }

    [Fact]
    public async Task Products_AddSearchBarcodeEdit_StockInAndOut_Deactivate()
    {
        using var db = await TestDb.CreateAsync();
        var tea = await db.Get<IProductService>().CreateAsync(new Product
            { Name = "Çay 1 kg", Unit = "Adet", SalePrice = 250m, Barcode = "8690000000011" });
        // The first SKU ends in -P000001, and the next generated SKU differs only in its last
        // digit.
        Assert.EndsWith("-P000001", tea.Sku);
        Assert.Equal(tea.Sku[..^1] + "2", await db.Get<IProductService>().GenerateNextSkuAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.Get<IProductService>().CreateAsync(new Product
            { Name = "Başka", Unit = "Adet", SalePrice = 1m, Barcode = "8690000000011" }));

        // Spaces around the barcode are ignored by the lookup.
        Assert.Equal(tea.Id, (await db.Get<IProductService>().GetByBarcodeAsync(" 8690000000011 "))!.Product.Id);
        // An upper-case search still finds "Çay 1 kg".
        Assert.Equal(tea.Id, Assert.Single(await db.Get<IProductService>().GetAllAsync("ÇAY")).Product.Id);

        tea.SalePrice = 275m;
        await db.Get<IProductService>().UpdateAsync(tea);

        await db.Get<IProductService>().AddMovementAsync(tea.Id, StockMovementType.In, 10, "Alış", null);
        await db.Get<IProductService>().AddMovementAsync(tea.Id, StockMovementType.Out, 4, "Satış", "F-1");
        var item = await db.Get<IProductService>().GetByIdAsync(tea.Id);
        // The stock of 6 is 10 in minus 4 out, and the updated price of 275 is read back.
        Assert.Equal((275m, 6), (item!.Product.SalePrice, item.CurrentStock));
        Assert.Equal(2, (await db.Get<IProductService>().GetMovementsAsync(tea.Id)).Count);

        // The call returns false and the product stays: it is hidden from the default list but
        // listed with showInactive, stock unchanged.
        Assert.False(await db.Get<IProductService>().DeleteOrDeactivateAsync(tea.Id));
        Assert.Empty(await db.Get<IProductService>().GetAllAsync());
        Assert.Equal(6, Assert.Single(await db.Get<IProductService>().GetAllAsync(showInactive: true)).CurrentStock);
    }
}
