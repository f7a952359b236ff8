/*
 * Exercises the field rules for synced records. Validate returns null for a valid customer,
 * account entry or tag, or else a violation with the failing field's camelCase name and a message.
 * EnsureValid throws RecordValidationException with that same message. Each case starts from a
 * record that passes and breaks one field, so the reported field can only come from that change.
 */
using GarmeVan.Application.Validation;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Tests.Application;

public class SyncFieldRulesTests
{
    /// <summary>
    /// Baseline record that Validate accepts; the theory below changes exactly one property of it
    /// per case.
    /// </summary>
    private static Customer ValidCustomer() => new()
    {
        Id = Guid.NewGuid(),
        CustomerCode = "C-0001",
        FullName = "Ayşe Yılmaz",
        OpeningBalance = 150.25m,
        OpeningBalanceType = OpeningBalanceType.Debt,
        CreditLimit = 5000m,
    };

    private static AccountTransaction ValidEntry() => new()
    {
        Id = Guid.NewGuid(),
        CustomerId = Guid.NewGuid(),
        TransactionNumber = "TR-1",
        TransactionType = TransactionType.Borc,
        TransactionDate = DateTimeOffset.UtcNow,
        Amount = 10m,
        Status = TransactionStatus.Active,
    };

    [Fact]
    public void ValidRecordsPass()
    {
        Assert.Null(SyncFieldRules.Validate(ValidCustomer()));
        Assert.Null(SyncFieldRules.Validate(ValidEntry()));
    }

    [Theory]
    [InlineData("customerCode")]   // required text left blank
    [InlineData("fullName")]       // longer than its limit
    [InlineData("creditLimit")]    // more than two decimals
    [InlineData("openingBalance")] // above the money ceiling
    [InlineData("openingBalanceType")] // undefined enum value
    public void EachCustomerViolationNamesItsField(string field)
    {
        var c = ValidCustomer();
        switch (field)
        {
            case "customerCode": c.CustomerCode = "   "; break;
            // One character past FullNameMax, the shortest length that must fail.
            case "fullName": c.FullName = new string('a', SyncFieldRules.FullNameMax + 1); break;
            case "creditLimit": c.CreditLimit = 1.234m; break;
            case "openingBalance": c.OpeningBalance = SyncFieldRules.MaxMoney + 1; break;
            case "openingBalanceType": c.OpeningBalanceType = (OpeningBalanceType)9; break;
        }

        var v = SyncFieldRules.Validate(c);
        Assert.Equal(field, v?.Field);
        // EnsureValid must fail with the same message Validate produced, so both paths report a
        // violation alike.
        var ex = Assert.Throws<RecordValidationException>(() => SyncFieldRules.EnsureValid(c));
        Assert.Equal(v!.Message, ex.Message);
    }

    [Fact]
    public void EntryRulesCatchReferenceInstantAndCancelState()
    {
        var noCustomer = ValidEntry();
        noCustomer.CustomerId = Guid.Empty;
        Assert.Equal("customerId", SyncFieldRules.Validate(noCustomer)?.Field);

        var future = ValidEntry();
        // An entry dated ten days ahead fails, while ValidEntry's current-time date passes.
        future.TransactionDate = DateTimeOffset.UtcNow.AddDays(10);
        Assert.Equal("transactionDate", SyncFieldRules.Validate(future)?.Field);

        var cancelled = ValidEntry();
        // Setting Cancelled with nothing else changed is reported under cancelledAt, not under
        // status.
        cancelled.Status = TransactionStatus.Cancelled;
        Assert.Equal("cancelledAt", SyncFieldRules.Validate(cancelled)?.Field);
    }

    [Fact]
    public void OnlyChangedFieldsAreCheckedWhenAsked()
    {
        var c = ValidCustomer();
        c.FullName = "";
        // The predicate gets property names; when it admits only Phone, the blank FullName is
        // never checked and the result is null.
        Assert.Null(SyncFieldRules.Validate(c, p => p == nameof(Customer.Phone)));
        Assert.Equal("fullName", SyncFieldRules.Validate(c, p => p == nameof(Customer.FullName))?.Field);
    }

    [Fact]
    public void TagColourMustBeHex()
    {
        // An eight-digit hex value after a # passes, while a colour name does not.
        Assert.Null(SyncFieldRules.Validate(new CustomerTag { Name = "VIP", Color = "#FF6F0080" }));
        Assert.Equal("color", SyncFieldRules.Validate(new CustomerTag { Name = "VIP", Color = "red" })?.Field);
    }
}
