using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Common;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Services;
namespace GarmeVan.Tests.Infrastructure;
public class H4DebugTests
{
    [Fact]
    public async Task Dbg()
    {
        using var db = await TestDb.CreateAsync();
        var today = IstanbulTime.Today();
        await new ExpenseService(db.Context()).CreateAsync(new Expense { Category = ExpenseCategory.Utilities, Amount = 300m, ExpenseDate = IstanbulTime.MidnightOf(today) });
        var all = await new ExpenseService(db.Context()).GetAsync();
        var q = db.Context().Expenses.IgnoreQueryFilters().Where(e => e.Category == ExpenseCategory.Utilities);
        Assert.Fail($"all={all.Count} raw={db.Context().Expenses.IgnoreQueryFilters().Count()} rs={string.Join(",", db.Context().Expenses.IgnoreQueryFilters().Select(e => e.RowStatus))} sql={q.ToQueryString()}");
    }
}
