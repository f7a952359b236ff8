namespace GarmeVan.Application.Validation;

/// <summary>
/// Eski sürümden gelen veride sınır aşımı bulunursa ne yapılacağı.
/// </summary>
public enum LegacyBoundAction
{
    /// <summary>En yakın sınıra yuvarla.</summary>
    ClampToMax,
    /// <summary>Olduğu gibi bırak, kullanıcıya raporla.</summary>
    LeaveForUser,
}
