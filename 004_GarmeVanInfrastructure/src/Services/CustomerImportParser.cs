/*
 * Turns one import row of nine cells into a new active Customer or an error message, without any
 * IO. Checks run in a fixed order: name, then code, then a duplicate check against codesInUse,
 * then credit limit, opening balance, opening balance type, and finally SyncFieldRules.Validate.
 * The first failure returns with a null customer. A blank code is filled from autoCodeFactory or
 * the ref counter. The method only reads codesInUse, so catching repeats within one file depends
 * on the caller adding each accepted code.
 */
using System.Globalization;
using GarmeVan.Application.Validation;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;

namespace GarmeVan.Infrastructure.Services;

/// <summary>Excel içe aktarmanın saf, IO'suz satır dönüştürücüsü — birim testlenebilir.
/// Bir satırı doğrular + dönüştürür; hata mesajını tek geri dönüş olarak verir.</summary>
public static class CustomerImportParser
{
    /// <summary>
    /// Thousands separators, surrounding whitespace and exponents are not allowed, so under a
    /// culture with a comma decimal separator "12,5" parses as 12.5, but "1.250,00" fails both
    /// attempts in TryParseAmount.
    /// </summary>
    private const NumberStyles Styles = NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign;

    // Sayısal hücre değeri verilmişse metin yerine o kullanılır; yoksa metin ayrıştırılır.
    public static (Customer? Customer, string? Error) TryParseRow(
        IReadOnlyList<string?> cells,
        HashSet<string> codesInUse,
        ref int nextAutoCodeNumber,
        decimal? creditLimitNumericCell = null,
        decimal? openingBalanceNumericCell = null,
        Func<string>? autoCodeFactory = null)
    {
        // The row must have at least nine cells, or indexing throws before any validation.
        var code = cells[0];
        var name = cells[1];
        var phone = cells[2];
        var secondaryPhone = cells[3];
        var address = cells[4];
        var notes = cells[5];
        var creditLimitText = cells[6];
        var openingBalanceText = cells[7];
        var openingBalanceTypeText = cells[8];

        if (string.IsNullOrWhiteSpace(name))
            return (null, "Ad Soyad zorunludur.");
        if (name.Length > SyncFieldRules.FullNameMax)
            return (null, "Ad Soyad 200 karakterden uzun olamaz.");

        if (string.IsNullOrWhiteSpace(code))
        {
            // The counter advances even when the factory supplies the code; with counter 7 the
            // code is "MST-0007" and the counter becomes 8, and past 9999 the number simply grows
            // longer.
            code = autoCodeFactory is not null ? autoCodeFactory() : $"MST-{nextAutoCodeNumber:D4}";
            nextAutoCodeNumber++;
        }
        else if (code.Length > SyncFieldRules.CustomerCodeMax)
            return (null, "Müşteri Kodu 30 karakterden uzun olamaz.");

        // Generated codes are checked too, so a generated code that is already taken fails the row
        // after the counter has already moved on.
        if (codesInUse.Contains(code))
            return (null, $"Müşteri Kodu '{code}' zaten kullanılıyor (dosya içinde veya sistemde).");

        decimal? creditLimit = null;
        // A numeric cell wins even when text is present; zero is accepted, negatives are rejected,
        // and a row with both blank leaves the limit null.
        if (creditLimitNumericCell is { } limit)
        {
            if (limit < 0)
                return (null, "Kredi Limiti geçerli bir sayı olmalıdır.");
            creditLimit = limit;
        }
        else if (!string.IsNullOrWhiteSpace(creditLimitText))
        {
            if (!TryParseAmount(creditLimitText, out var parsedLimit) || parsedLimit < 0)
                return (null, "Kredi Limiti geçerli bir sayı olmalıdır.");
            creditLimit = parsedLimit;
        }

        // Unlike the credit limit, a blank opening balance becomes 0 rather than null.
        var openingBalance = 0m;
        if (openingBalanceNumericCell is { } balance)
        {
            if (balance < 0)
                return (null, "Açılış Bakiyesi geçerli bir sayı olmalıdır.");
            openingBalance = balance;
        }
        else if (!string.IsNullOrWhiteSpace(openingBalanceText))
        {
            if (!TryParseAmount(openingBalanceText, out openingBalance) || openingBalance < 0)
                return (null, "Açılış Bakiyesi geçerli bir sayı olmalıdır.");
        }

        // Boş tip = Belirsiz; bilinmeyen tip hata.
        OpeningBalanceType? openingBalanceType;
        // Text is lower-cased but not trimmed, so "BORÇ" becomes Debt, while " borç" or a
        // whitespace-only cell falls to default and fails; only null or empty text means None.
        switch ((openingBalanceTypeText ?? string.Empty).ToLowerInvariant())
        {
            case "":
                openingBalanceType = OpeningBalanceType.None;
                break;
            case "borç" or "borc" or "debt":
                openingBalanceType = OpeningBalanceType.Debt;
                break;
            case "alacak" or "credit":
                openingBalanceType = OpeningBalanceType.Credit;
                break;
            default:
                openingBalanceType = null;
                break;
        }
        if (openingBalanceType is not { } openingBalanceTypeEnum)
            return (null, "Açılış Bakiyesi Türü 'Borç', 'Alacak' veya boş olmalıdır.");

        // Blank optional texts are stored as null, others are kept untrimmed; CreatedAt is the
        // parse time in UTC.
        var customer = new Customer
        {
            Id = Guid.NewGuid(),
            CustomerCode = code,
            FullName = name,
            Phone = string.IsNullOrWhiteSpace(phone) ? null : phone,
            SecondaryPhone = string.IsNullOrWhiteSpace(secondaryPhone) ? null : secondaryPhone,
            Address = string.IsNullOrWhiteSpace(address) ? null : address,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes,
            CreditLimit = creditLimit,
            OpeningBalance = openingBalance,
            OpeningBalanceType = openingBalanceTypeEnum,
            IsActive = true,
            CreatedAt = DateTimeOffset.UtcNow
        };

        // The final rule check runs on the built entity and returns its message as the row error.
        var fieldViolation = SyncFieldRules.Validate(customer);
        if (fieldViolation is not null)
            return (null, fieldViolation.Message);

        return (customer, null);
    }

    // Önce geçerli kültürle, olmazsa virgül noktaya çevrilerek değişmez kültürle ayrıştırılır.
    private static bool TryParseAmount(string text, out decimal value)
        => decimal.TryParse(text, Styles, CultureInfo.CurrentCulture, out value)
           || decimal.TryParse(text.Replace(',', '.'), Styles, CultureInfo.InvariantCulture, out value);
}
