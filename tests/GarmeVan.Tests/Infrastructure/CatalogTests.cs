using GarmeVan.Application.Common;
using GarmeVan.Application.Services;
using GarmeVan.Application.Validation;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Services;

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
        var vip = await new CustomerTagService(db.Context()).CreateAsync("  Sadık Müşteri ", "#FF8800");
        var late = await new CustomerTagService(db.Context()).CreateAsync("Geç Öder", null);
        await Assert.ThrowsAsync<InvalidOperationException>(() => new CustomerTagService(db.Context()).CreateAsync("SADIK MÜŞTERİ", null));

        await new CustomerTagService(db.Context()).AssignAsync(ayse.Id, [vip, late]);
        await new CustomerTagService(db.Context()).AssignAsync(mehmet.Id, [late]);
        await new CustomerTagService(db.Context()).AssignAsync(ayse.Id, [vip]);

        var tags = await new CustomerTagService(db.Context()).GetTagsAsync();
        Assert.Equal([("Geç Öder", 1), ("Sadık Müşteri", 1)], tags.Select(t => (t.Name, t.CustomerCount)));
        Assert.Equal("Sadık Müşteri", Assert.Single(await new CustomerTagService(db.Context()).GetTagsOfCustomerAsync(ayse.Id)).Name);
        var byCustomer = await new CustomerTagService(db.Context()).GetTagsByCustomerAsync([ayse.Id, mehmet.Id]);
        Assert.Equal([mehmet.Id], byCustomer.Where(kv => kv.Value.Any(b => b.Id == late)).Select(kv => kv.Key));

        await new CustomerTagService(db.Context()).DeleteAsync(late);
        Assert.Equal(["Sadık Müşteri"], (await new CustomerTagService(db.Context()).GetTagsAsync()).Select(t => t.Name));
        Assert.Empty(await new CustomerTagService(db.Context()).GetTagsOfCustomerAsync(mehmet.Id));
    }

    [Fact]
    public async Task Expenses_ListFilterSummary_EditAndDelete()
    {
        using var db = await TestDb.CreateAsync();
        var today = IstanbulTime.Today();
        var lastMonth = today.AddMonths(-1);
        var rent = await new ExpenseService(db.Context()).CreateAsync(new Expense
            { Category = ExpenseCategory.Rent, Amount = 5000m, ExpenseDate = IstanbulTime.MidnightOf(today), Description = "Dükkan kirası" });
        await new ExpenseService(db.Context()).CreateAsync(new Expense
            { Category = ExpenseCategory.Utilities, Amount = 300m, ExpenseDate = IstanbulTime.MidnightOf(today) });
        await new ExpenseService(db.Context()).CreateAsync(new Expense
            { Category = ExpenseCategory.Utilities, Amount = 200m, ExpenseDate = IstanbulTime.MidnightOf(lastMonth) });
        await Assert.ThrowsAsync<RecordValidationException>(() => new ExpenseService(db.Context()).CreateAsync(new Expense
            { Category = ExpenseCategory.Other, Amount = 0m, ExpenseDate = IstanbulTime.MidnightOf(today) }));

        var utilities = await new ExpenseService(db.Context()).GetAsync(category: ExpenseCategory.Utilities);
        Assert.Equal([300m, 200m], utilities.Select(e => e.Amount));
        var thisMonth = await new ExpenseService(db.Context()).GetAsync(IstanbulTime.MidnightOf(today.AddDays(1 - today.Day)), null);
        Assert.Equal(2, thisMonth.Count);

        var summary = await new ExpenseService(db.Context()).GetSummaryAsync();
        Assert.Equal((5500m, 5300m), (summary.TotalAmount, summary.CurrentMonthAmount));
        Assert.Equal(500m, summary.CategorySummary[ExpenseCategory.Utilities]);

        var edit = await new ExpenseService(db.Context()).GetByIdAsync(rent.Id);
        edit.Amount = 5500m;
        await new ExpenseService(db.Context()).UpdateAsync(edit);
        Assert.Equal(5500m, (await new ExpenseService(db.Context()).GetByIdAsync(rent.Id)).Amount);

        await new ExpenseService(db.Context()).DeleteAsync(rent.Id);
        Assert.Null(await new ExpenseService(db.Context()).GetByIdAsync(rent.Id));
        Assert.Equal(500m, (await new ExpenseService(db.Context()).GetSummaryAsync()).TotalAmount);
    }

    [Fact]
    public async Task Products_AddSearchBarcodeEdit_StockInAndOut_Deactivate()
    {
        using var db = await TestDb.CreateAsync();
        var tea = await new ProductService(db.Context()).CreateAsync(new Product
            { Name = "Çay 1 kg", Unit = "Adet", SalePrice = 250m, Barcode = "8690000000011" });
        Assert.EndsWith("-P000001", tea.Sku);
        Assert.Equal(tea.Sku[..^1] + "2", await new ProductService(db.Context()).GenerateNextSkuAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ProductService(db.Context()).CreateAsync(new Product
            { Name = "Başka", Unit = "Adet", SalePrice = 1m, Barcode = "8690000000011" }));

        Assert.Equal(tea.Id, (await new ProductService(db.Context()).GetByBarcodeAsync(" 8690000000011 "))!.Product.Id);
        Assert.Equal(tea.Id, Assert.Single(await new ProductService(db.Context()).GetAllAsync("ÇAY")).Product.Id);

        tea.SalePrice = 275m;
        await new ProductService(db.Context()).UpdateAsync(tea);

        await new ProductService(db.Context()).AddMovementAsync(tea.Id, StockMovementType.In, 10, "Alış", null);
        await new ProductService(db.Context()).AddMovementAsync(tea.Id, StockMovementType.Out, 4, "Satış", "F-1");
        var item = await new ProductService(db.Context()).GetByIdAsync(tea.Id);
        Assert.Equal((275m, 6), (item!.Product.SalePrice, item.CurrentStock));
        Assert.Equal(2, (await new ProductService(db.Context()).GetMovementsAsync(tea.Id)).Count);

        Assert.False(await new ProductService(db.Context()).DeleteOrDeactivateAsync(tea.Id));
        Assert.Empty(await new ProductService(db.Context()).GetAllAsync());
        Assert.Equal(6, Assert.Single(await new ProductService(db.Context()).GetAllAsync(showInactive: true)).CurrentStock);
    }
}
