/*
 * Gathers the reject codes as string constants, each equal to its member name, so every comparison
 * against a reject code uses the same spelling.
 */
namespace GarmeVan.Sync.Dtos.V2;

/// <summary>
/// Senkron red kodlarının metin değerleri.
/// </summary>
public static class SyncRejectCodes
{
    public const string Conflict = "Conflict";

    public const string Validation = "Validation";

    public const string ForeignKeyMissing = "ForeignKeyMissing";
    public const string DuplicateNumber = "DuplicateNumber";
    public const string Forbidden = "Forbidden";
    public const string Unknown = "Unknown";

    public const string ParentMissing = "ParentMissing";
    public const string LocalUniqueConflict = "LocalUniqueConflict";
    public const string PaymentMethodMissing = "PaymentMethodMissing";
}
