/*
 * A key/value setting row; Value is kept as text, with ValueType and IsEncrypted stored beside it.
 */
using GarmeVan.Domain.Entities.Base;

namespace GarmeVan.Domain.Entities;

public class ApplicationSetting : BaseEntity
{
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
    public string ValueType { get; set; } = string.Empty;
    public bool IsEncrypted { get; set; }
}
