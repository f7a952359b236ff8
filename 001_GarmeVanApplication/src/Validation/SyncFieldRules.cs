/*
 * Checks synced domain entities against field rules registered per entity type, and reports the
 * first broken rule as a FieldViolation whose Turkish message is built from the field's label. A
 * static dictionary maps each entity type to an ordered array of rules. Each rule names the
 * properties it depends on and holds a check that receives the entity as object and casts it back
 * to its own type. Validate walks that array and can skip rules whose properties did not change;
 * EnsureValid turns the first violation into a RecordValidationException. The value helpers are
 * public too, with throwing Ensure wrappers, so a single value can be checked outside an entity.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using GarmeVan.Application.Common;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Application.Validation;

/// <summary>
/// The domain's own definition of a clean record: the field limits and accepted ranges of every synced entity.
/// <para>
/// The rules are registered once per synced entity type. <see cref="Covers"/> tells whether a type has rules, and
/// <see cref="Validate"/> runs them against an entity.
/// </para>
/// </summary>
public static class SyncFieldRules
{
    /// <summary>
    /// Upper bounds for integer fields checked through Range: MaxQuantity caps
    /// StockMovement.Quantity, whose floor is 1, and MaxLowStockThreshold caps
    /// Product.LowStockThreshold, whose floor is 0.
    /// </summary>
    public const int MaxQuantity = 1000000;
    public const int MaxLowStockThreshold = 1000000;
    /// <summary>
    /// Installment plan bounds: InstallmentCount must lie in 2..36 and IntervalMonths in 1..12,
    /// both ends included. MaxInstallmentCount also caps Installment.SequenceNo, so a sequence
    /// number can never exceed the largest allowed plan.
    /// </summary>
    public const int MinInstallmentCount = 2;
    public const int MaxInstallmentCount = 36;
    public const int MinIntervalMonths = 1;
    public const int MaxIntervalMonths = 12;

    /// <summary>
    /// Maximum lengths in UTF-16 characters, as counted by string.Length in Text. TagColorMax is
    /// the exception: only Color uses it, and nine fits the '#' plus eight hex digits.
    /// </summary>
    public const int CustomerCodeMax = 30;
    public const int FullNameMax = 200;
    public const int PhoneMax = 30;
    public const int AddressMax = 500;
    public const int CustomerNotesMax = 1000;
    public const int TagNameMax = 60;
    public const int TagColorMax = 9;

    public const int ProductNameMax = 200;
    public const int SkuMax = 40;
    public const int BarcodeMax = 64;
    public const int UnitMax = 20;
    public const int ProductDescriptionMax = 500;

    public const int TransactionNumberMax = 40;
    public const int TransactionDescriptionMax = 1000;
    public const int ReferenceNumberMax = 100;
    public const int CancellationReasonMax = 500;
    public const int StockDescriptionMax = 500;
    public const int PlanDescriptionMax = 500;
    public const int ExpenseDescriptionMax = 500;

    /// <summary>The largest money value any column accepts.</summary>
    public const decimal MaxMoney = 100_000_000m;

    /// <summary>The floor of every stamped instant.</summary>
    public static readonly DateTimeOffset MinInstant = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>The floor of every calendar day a column holds — the same 2000 the instant carries.</summary>
    public static readonly DateOnly MinDate = new(2000, 1, 1);

    /// <summary>31.12.2100, the latest calendar day a column accepts.</summary>
    public static readonly DateOnly MaxDate = new(2100, 12, 31);

    /// <summary>How far past the current UTC time a stamped instant may run.</summary>
    public static readonly TimeSpan MaxFutureSkew = TimeSpan.FromDays(2);

    /// <summary>
    /// Turkish culture used only to format numbers and days inside violation messages, so 1000000
    /// appears as "1.000.000" and 0.01 as "0,01". It plays no part in deciding whether a value
    /// passes.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Accepted: <c>#FF6F00</c>, <c>#FF6F0080</c>; the stored colour is nine characters in the longer form.</summary>
    private static readonly Regex ColorPattern = new("^#[0-9A-Fa-f]{6}([0-9A-Fa-f]{2})?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Properties lists every entity property whose change should re-run Check, and Check returns
    /// null when the rule holds. Check takes object so that rules for different entity types fit
    /// one dictionary value type.
    /// </summary>
    private sealed record Rule(string[] Properties, Func<object, FieldViolation?> Check);

    /// <summary>
    /// Adapts a typed check to the untyped Rule by casting the entity. The cast holds because
    /// Validate picks the rule array by the entity's runtime type, which is the same T the array is
    /// registered under. The array overload serves checks that read more than one property.
    /// </summary>
    private static Rule R<T>(string property, Func<T, FieldViolation?> check) =>
        new([property], e => check((T)e));

    private static Rule R<T>(string[] properties, Func<T, FieldViolation?> check) =>
        new(properties, e => check((T)e));

    /// <summary>
    /// Rules run in the order listed here, and Validate stops at the first failure, so for a record
    /// with several faults the earliest listed property is the one reported. The field argument of
    /// each helper is the camel-case key reported back, and the label is the Turkish name shown in
    /// the message.
    /// </summary>
    private static readonly Dictionary<Type, Rule[]> Rules = new()
    {
        [typeof(Customer)] =
        [
            R<Customer>(nameof(Customer.CustomerCode), c => Text("customerCode", "Müşteri kodu", c.CustomerCode, CustomerCodeMax, required: true, noBlank: true)),
            R<Customer>(nameof(Customer.FullName), c => Text("fullName", "Ad soyad", c.FullName, FullNameMax, required: true, noBlank: true)),
            R<Customer>(nameof(Customer.Phone), c => Text("phone", "Telefon", c.Phone, PhoneMax)),
            R<Customer>(nameof(Customer.SecondaryPhone), c => Text("secondaryPhone", "İkinci telefon", c.SecondaryPhone, PhoneMax)),
            R<Customer>(nameof(Customer.Address), c => Text("address", "Adres", c.Address, AddressMax)),
            R<Customer>(nameof(Customer.Notes), c => Text("notes", "Notlar", c.Notes, CustomerNotesMax)),
            R<Customer>(nameof(Customer.CreditLimit), c => Money("creditLimit", "Kredi limiti", c.CreditLimit, 0m, required: false)),
            R<Customer>(nameof(Customer.OpeningBalance), c => Money("openingBalance", "Açılış bakiyesi", c.OpeningBalance, 0m)),
            R<Customer>(nameof(Customer.OpeningBalanceType), c => Defined("openingBalanceType", "Açılış bakiyesi türü", c.OpeningBalanceType)),
        ],

        [typeof(CustomerTag)] =
        [
            R<CustomerTag>(nameof(CustomerTag.Name), t => Text("name", "Etiket adı", t.Name, TagNameMax, required: true, noBlank: true)),
            R<CustomerTag>(nameof(CustomerTag.Color), t => Color(t.Color)),
        ],

        [typeof(Product)] =
        [
            R<Product>(nameof(Product.Name), p => Text("name", "Ürün adı", p.Name, ProductNameMax, required: true, noBlank: true)),
            R<Product>(nameof(Product.Sku), p => Text("sku", "Stok kodu (SKU)", p.Sku, SkuMax, required: true, noBlank: true)),
            R<Product>(nameof(Product.Barcode), p => Text("barcode", "Barkod", string.IsNullOrEmpty(p.Barcode) ? null : p.Barcode, BarcodeMax, required: false, noBlank: true)),
            R<Product>(nameof(Product.Unit), p => Text("unit", "Birim", p.Unit, UnitMax, required: true, noBlank: true)),
            R<Product>(nameof(Product.SalePrice), p => Money("salePrice", "Satış fiyatı", p.SalePrice, 0m)),
            R<Product>(nameof(Product.CostPrice), p => Money("costPrice", "Maliyet fiyatı", p.CostPrice, 0m, required: false)),
            R<Product>(nameof(Product.LowStockThreshold), p => Range("lowStockThreshold", "Düşük stok eşiği", p.LowStockThreshold, 0, MaxLowStockThreshold)),
            R<Product>(nameof(Product.Description), p => Text("description", "Açıklama", p.Description, ProductDescriptionMax)),
        ],

        [typeof(AccountTransaction)] =
        [
            R<AccountTransaction>(nameof(AccountTransaction.CustomerId), t => Ref("customerId", "Müşteri", t.CustomerId)),
            R<AccountTransaction>(nameof(AccountTransaction.TransactionNumber), t => Text("transactionNumber", "İşlem numarası", t.TransactionNumber, TransactionNumberMax, required: true, noBlank: true)),
            R<AccountTransaction>(nameof(AccountTransaction.TransactionType), t => Defined("transactionType", "İşlem türü", t.TransactionType)),
            R<AccountTransaction>(nameof(AccountTransaction.TransactionDate), t => Instant("transactionDate", "İşlem tarihi", t.TransactionDate)),
            R<AccountTransaction>(nameof(AccountTransaction.DueDate), t => Day("dueDate", "Vade tarihi", t.DueDate, required: false)),
            R<AccountTransaction>(nameof(AccountTransaction.Amount), t => Money("amount", "Tutar", t.Amount, 0.01m)),
            R<AccountTransaction>(nameof(AccountTransaction.Description), t => Text("description", "Açıklama", t.Description, TransactionDescriptionMax, required: true)),
            R<AccountTransaction>(nameof(AccountTransaction.PaymentMethodId), t => Ref("paymentMethodId", "Ödeme yöntemi", t.PaymentMethodId, required: false)),
            R<AccountTransaction>(nameof(AccountTransaction.ReferenceNumber), t => Text("referenceNumber", "Belge/Referans No", t.ReferenceNumber, ReferenceNumberMax)),
            R<AccountTransaction>(nameof(AccountTransaction.Status), t => Defined("status", "Durum", t.Status)),
            R<AccountTransaction>([nameof(AccountTransaction.Status), nameof(AccountTransaction.CancelledAt)], CancelState),
            R<AccountTransaction>(nameof(AccountTransaction.CancellationReason), t => Text("cancellationReason", "İptal gerekçesi", t.CancellationReason, CancellationReasonMax)),
            R<AccountTransaction>(nameof(AccountTransaction.RelatedTransactionId), t =>
            {
                // Ref refuses Guid.Empty even when the reference is optional, while null passes
                // here. Only a present, non-empty id goes on to the self-reference test.
                var v = Ref("relatedTransactionId", "İlişkili işlem", t.RelatedTransactionId, required: false);
                // A transaction may not point at itself. When RelatedTransactionId is null, the
                // comparison with Id is false, so an unset link passes.
                return v ?? (t.RelatedTransactionId == t.Id
                    ? new FieldViolation("relatedTransactionId", "İlişkili işlem", "İlişkili işlem, işlemin kendisi olamaz.")
                    : null);
            }),
        ],

        [typeof(CustomerTagLink)] =
        [
            R<CustomerTagLink>(nameof(CustomerTagLink.CustomerId), l => Ref("customerId", "Müşteri", l.CustomerId)),
            R<CustomerTagLink>(nameof(CustomerTagLink.CustomerTagId), l => Ref("customerTagId", "Etiket", l.CustomerTagId)),
        ],

        [typeof(StockMovement)] =
        [
            R<StockMovement>(nameof(StockMovement.ProductId), m => Ref("productId", "Ürün", m.ProductId)),
            R<StockMovement>(nameof(StockMovement.MovementType), m => Defined("movementType", "Hareket türü", m.MovementType)),
            R<StockMovement>(nameof(StockMovement.Quantity), m => Range("quantity", "Miktar", m.Quantity, 1, MaxQuantity)),
            R<StockMovement>(nameof(StockMovement.MovementDate), m => Instant("movementDate", "Hareket tarihi", m.MovementDate)),
            R<StockMovement>(nameof(StockMovement.Description), m => Text("description", "Açıklama", m.Description, StockDescriptionMax)),
            R<StockMovement>(nameof(StockMovement.ReferenceNumber), m => Text("referenceNumber", "Belge/Referans No", m.ReferenceNumber, ReferenceNumberMax)),
        ],

        [typeof(InstallmentPlan)] =
        [
            R<InstallmentPlan>(nameof(InstallmentPlan.CustomerId), p => Ref("customerId", "Müşteri", p.CustomerId)),
            R<InstallmentPlan>(nameof(InstallmentPlan.DebtTransactionId), p => Ref("debtTransactionId", "Borç işlemi", p.DebtTransactionId)),
            R<InstallmentPlan>(nameof(InstallmentPlan.TotalAmount), p => Money("totalAmount", "Toplam tutar", p.TotalAmount, 0.01m)),
            R<InstallmentPlan>(nameof(InstallmentPlan.InstallmentCount), p => Range("installmentCount", "Taksit sayısı", p.InstallmentCount, MinInstallmentCount, MaxInstallmentCount)),
            R<InstallmentPlan>(nameof(InstallmentPlan.StartDate), p => Day("startDate", "Başlangıç tarihi", p.StartDate)),
            R<InstallmentPlan>(nameof(InstallmentPlan.IntervalMonths), p => Range("intervalMonths", "Taksit aralığı (ay)", p.IntervalMonths, MinIntervalMonths, MaxIntervalMonths)),
            R<InstallmentPlan>(nameof(InstallmentPlan.Status), p => Defined("status", "Durum", p.Status)),
            R<InstallmentPlan>(nameof(InstallmentPlan.Description), p => Text("description", "Açıklama", p.Description, PlanDescriptionMax)),
        ],

        [typeof(Installment)] =
        [
            R<Installment>(nameof(Installment.InstallmentPlanId), i => Ref("installmentPlanId", "Taksit planı", i.InstallmentPlanId)),
            R<Installment>(nameof(Installment.SequenceNo), i => Range("sequenceNo", "Taksit sırası", i.SequenceNo, 1, MaxInstallmentCount)),
            R<Installment>(nameof(Installment.DueDate), i => Day("dueDate", "Vade tarihi", i.DueDate)),
            R<Installment>(nameof(Installment.Amount), i => Money("amount", "Taksit tutarı", i.Amount, 0.01m)),
            R<Installment>([nameof(Installment.PaidAmount), nameof(Installment.Amount)], i =>
            {
                // PaidAmount goes through the same two-decimal and 0..MaxMoney checks first, and
                // only a well-formed amount is compared with Amount. So a paid amount of 12.345
                // reports the decimals message, not the overrun one.
                var v = Money("paidAmount", "Ödenen tutar", i.PaidAmount, 0m);
                // Because this rule lists Amount as well as PaidAmount, lowering Amount alone
                // still re-runs it under a change filter. With Amount 100 and PaidAmount 80,
                // editing Amount to 50 yields "Ödenen tutar taksit tutarını aşamaz."
                return v ?? (i.PaidAmount > i.Amount ? new FieldViolation("paidAmount", "Ödenen tutar", "Ödenen tutar taksit tutarını aşamaz.") : null);
            }),
            R<Installment>(nameof(Installment.Status), i => Defined("status", "Durum", i.Status)),
            R<Installment>(nameof(Installment.LastPaymentTransactionId), i => Ref("lastPaymentTransactionId", "Son ödeme işlemi", i.LastPaymentTransactionId, required: false)),
        ],

        [typeof(Expense)] =
        [
            R<Expense>(nameof(Expense.Category), e => Defined("category", "Kategori", e.Category)),
            R<Expense>(nameof(Expense.Amount), e => Money("amount", "Tutar", e.Amount, 0.01m)),
            R<Expense>(nameof(Expense.ExpenseDate), e => ExpenseDay(IstanbulTime.DayOf(e.ExpenseDate))),
            R<Expense>(nameof(Expense.Description), e => Text("description", "Açıklama", e.Description, ExpenseDescriptionMax)),
            R<Expense>(nameof(Expense.PaymentMethodId), e => Ref("paymentMethodId", "Ödeme yöntemi", e.PaymentMethodId, required: false)),
        ],
    };

    /// <summary>Whether rules are registered for this type.</summary>
    public static bool Covers(Type type) => Rules.ContainsKey(type);

    /// <summary>
    /// The first rule the entity breaks, or null. When <paramref name="isChanged"/> is given, only the rules of a
    /// property it reports as changed run.
    /// </summary>
    public static FieldViolation? Validate(object entity, Func<string, bool>? isChanged = null)
    {
        // The lookup uses the exact runtime type, so an entity whose type has no entry, including
        // one derived from a registered type, gets null without any check.
        if (!Rules.TryGetValue(entity.GetType(), out var rules))
        {
            return null;
        }

        foreach (var rule in rules)
        {
            // Under a change filter, a rule runs when any one of its properties is reported
            // changed. This is why the cancellation rule lists both Status and CancelledAt:
            // cancelling a transaction by changing only Status still demands a cancellation time.
            // Without a filter, every rule runs.
            if (isChanged is not null && !rule.Properties.Any(isChanged))
            {
                continue;
            }

            // Each check returns at most one problem for its properties. Returning here means
            // later rules are not evaluated, so callers see at most one violation per call.
            var v = rule.Check(entity);
            if (v is not null)
            {
                return v;
            }
        }

        return null;
    }

    /// <summary>Throws a <see cref="RecordValidationException"/> for the first rule the entity breaks.</summary>
    public static void EnsureValid(object entity, Func<string, bool>? isChanged = null)
    {
        // The filter is passed through unchanged, so EnsureValid checks exactly the rules Validate
        // would run and throws only for the first violation.
        var v = Validate(entity, isChanged);
        if (v is not null)
        {
            throw new RecordValidationException(v);
        }
    }

    /// <summary>Throws when <see cref="Money"/> reports a violation.</summary>
    public static void EnsureMoney(string field, string label, decimal? value, decimal min, bool required = true)
    {
        // Lets a caller check a lone amount with the same two-decimal and range rules the entity
        // rules use. For example, EnsureMoney("amount", "Tutar", 0m, 0.01m) throws because zero is
        // below the 0.01 floor.
        var v = Money(field, label, value, min, required);
        if (v is not null)
        {
            throw new RecordValidationException(v);
        }
    }

    /// <summary>Throws when <see cref="Text"/> reports a violation.</summary>
    public static void EnsureText(string field, string label, string? value, int max, bool required = false, bool noBlank = false)
    {
        var v = Text(field, label, value, max, required, noBlank);
        if (v is not null)
        {
            throw new RecordValidationException(v);
        }
    }

    /// <summary>A stamped instant, at the floor <see cref="Instant"/> already enforces.</summary>
    public static void EnsureInstant(string field, string label, DateTimeOffset? value, bool required = true)
    {
        var v = Instant(field, label, value, required);
        if (v is not null)
        {
            throw new RecordValidationException(v);
        }
    }

    /// <summary>A calendar day, at the floor <see cref="Day"/> already enforces.</summary>
    public static void EnsureDay(string field, string label, DateOnly? value, bool required = true)
    {
        var v = Day(field, label, value, required);
        if (v is not null)
        {
            throw new RecordValidationException(v);
        }
    }

    /// <summary>
    /// Throws when the integer lies outside min..max, both ends included. For instance, value 37
    /// with bounds 2 and 36 throws with the message ending "2 ile 36 arasında olmalı."
    /// </summary>
    public static void EnsureRange(string field, string label, int value, int min, int max)
    {
        var v = Range(field, label, value, min, max);
        if (v is not null)
        {
            throw new RecordValidationException(v);
        }
    }

    /// <summary>An integer between <paramref name="min"/> and <paramref name="max"/>, both included.</summary>
    public static FieldViolation? Range(string field, string label, int value, int min, int max) =>
        value >= min && value <= max
            ? null
            : new(field, label, $"{label} {min.ToString("N0", Tr)} ile {max.ToString("N0", Tr)} arasında olmalı.");

    /// <summary>Accepted: <c>#FF6F00</c>, <c>#FF6F0080</c>; the stored colour is nine characters in the longer form.</summary>
    public static FieldViolation? Color(string? value) =>
        string.IsNullOrEmpty(value) || value.Length <= TagColorMax && ColorPattern.IsMatch(value)
            ? null
            : new("color", "Renk", "Renk #RRGGBB ya da #RRGGBBAA biçiminde olmalı.");

    // CancelledAt is required on a cancelled transaction and must be empty on an active one.
    private static FieldViolation? CancelState(AccountTransaction t) =>
        t.Status == TransactionStatus.Cancelled && t.CancelledAt is null
            ? new("cancelledAt", "İptal zamanı", "İptal zamanı, iptal edilen işlemde zorunlu.")
            : t.Status == TransactionStatus.Active && t.CancelledAt is not null
                ? new("cancelledAt", "İptal zamanı", "İptal zamanı, aktif işlemde boş olmalı.")
                : Instant("cancelledAt", "İptal zamanı", t.CancelledAt, required: false);

    /// <summary>A stamped instant, between <see cref="MinInstant"/> and <see cref="MaxFutureSkew"/> past the current UTC time.</summary>
    public static FieldViolation? Instant(string field, string label, DateTimeOffset? value, bool required = true)
    {
        // A missing instant fails only when required. CancelState calls this with required false
        // after handling the status pairing, so a cancellation time that is present is still
        // range-checked.
        if (value is null)
        {
            return required ? new(field, label, $"{label} boş olamaz.") : null;
        }

        // The ceiling is recomputed from the clock on every call, so the accepted window moves
        // with time: an instant one day past the current UTC time passes, while one three days
        // past fails.
        var ceiling = DateTimeOffset.UtcNow.Add(MaxFutureSkew);
        // DateTimeOffset comparisons use the UTC instant, so the offset does not change the
        // outcome. The message shows the ceiling as a day from IstanbulTime.DayOf in dd.MM.yyyy
        // form, while the floor is written as fixed text.
        return value < MinInstant || value > ceiling
            ? new(field, label, $"{label} 01.01.2000 ile {IstanbulTime.DayOf(ceiling).ToString("dd.MM.yyyy", Tr)} arasında olmalı.")
            : null;
    }

    /// <summary>A calendar day, between <see cref="MinDate"/> and <see cref="MaxDate"/>.</summary>
    public static FieldViolation? Day(string field, string label, DateOnly? value, bool required = true)
    {
        if (value is null)
        {
            return required ? new(field, label, $"{label} boş olamaz.") : null;
        }

        // Unlike Instant, both bounds are fixed here, so a due or start day years ahead passes as
        // long as it is not after MaxDate.
        return value < MinDate || value > MaxDate
            ? new(field, label, $"{label} 01.01.2000 ile 31.12.2100 arasında olmalı.")
            : null;
    }

    /// <summary>
    /// An expense day, no earlier than <see cref="MinDate"/> and no later than two days past today in Istanbul.
    /// </summary>
    public static FieldViolation? ExpenseDay(DateOnly day)
    {
        // The latest accepted day moves with IstanbulTime.Today. The expense rule first turns the
        // expense's instant into a day with IstanbulTime.DayOf, so both sides are compared as
        // calendar days rather than instants.
        var latestDay = IstanbulTime.Today().AddDays(2);
        return day < MinDate || day > latestDay
            ? new("expenseDate", "Masraf tarihi", $"Masraf tarihi 01.01.2000 ile {latestDay.ToString("dd.MM.yyyy", Tr)} arasında olmalı.")
            : null;
    }

    /// <summary>A reference: <see cref="Guid.Empty"/> is refused, and a null one only where it is not required.</summary>
    public static FieldViolation? Ref(string field, string label, Guid? value, bool required = true) =>
        value is null
            ? required ? new(field, label, $"{label} seçilmeli.") : null
            : value == Guid.Empty ? new(field, label, $"{label} seçilmeli.") : null;

    /// <summary>A value of the enum's defined members.</summary>
    public static FieldViolation? Defined<TEnum>(string field, string label, TEnum value) where TEnum : struct, Enum =>
        Enum.IsDefined(value)
            ? null
            : new(field, label, $"{label} için geçersiz değer.");

    /// <summary>Tutar: at most two decimals, between <paramref name="min"/> and <see cref="MaxMoney"/>.</summary>
    public static FieldViolation? Money(string field, string label, decimal? value, decimal min, bool required = true)
    {
        // Optional money such as CreditLimit and CostPrice passes when null, but a value that is
        // present must still meet the decimal rule and the floor.
        if (value is null)
        {
            return required ? new(field, label, $"{label} boş olamaz.") : null;
        }

        // decimal.Round uses banker's rounding, but only equality matters here. 12.50 equals 12.5
        // and passes, while 12.345 rounds to 12.34, differs, and fails with the decimals message
        // before the range check runs.
        if (value.Value != decimal.Round(value.Value, 2))
        {
            return new(field, label, $"{label} en çok 2 ondalık basamak içerebilir.");
        }

        // The lower bound depends on the rule: 0 for prices and balances, 0.01 for amounts that
        // must be positive. The minimum is printed without decimals when it is zero and with two
        // otherwise, so a zero amount against a 0.01 floor reports "0,01 ile 100.000.000".
        return value.Value < min || value.Value > MaxMoney
            ? new(field, label, $"{label} {min.ToString(min == 0 ? "N0" : "N2", Tr)} ile {MaxMoney.ToString("N0", Tr)} arasında olmalı.")
            : null;
    }

    /// <summary>Fails when the text is missing or blank where that is not allowed, or longer than <paramref name="max"/> characters.</summary>
    public static FieldViolation? Text(string field, string label, string? value, int max, bool required = false, bool noBlank = false)
    {
        // A null string fails only when required. For optional fields such as Phone or Notes,
        // nothing else is checked.
        if (value is null)
        {
            return required ? new(field, label, $"{label} boş olamaz.") : null;
        }

        // The whitespace test runs only when noBlank is set. Without it, an empty or all-space
        // string passes, which is how a required field like a transaction description accepts "".
        // The barcode rule turns an empty string into null first, so an empty barcode passes but "
        // " fails.
        if (noBlank && string.IsNullOrWhiteSpace(value))
        {
            return new(field, label, $"{label} boş olamaz.");
        }

        // Length is checked last and on the raw value, so surrounding spaces count. With max 30, a
        // 31-character phone yields "Telefon en fazla 30 karakter olabilir (şu an 31)."
        return value.Length > max
            ? new(field, label, $"{label} en fazla {max} karakter olabilir (şu an {value.Length}).")
            : null;
    }
}
