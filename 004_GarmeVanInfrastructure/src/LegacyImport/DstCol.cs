/*
 * Immutable record holding one destination column's schema facts alongside its Entity Framework
 * Core property.
 */
namespace GarmeVan.Infrastructure.LegacyImport;

using System;
using Microsoft.EntityFrameworkCore.Metadata;

/// <summary>
/// Hedef kolonun meta verisi.
/// </summary>
internal sealed record DstCol(
    string Name,
    Type ClrType,
    bool Nullable,
    bool HasDefault,
    long? MaxLength,
    int? Precision,
    int? Scale,
    bool Auto,
    IProperty Property)
{
    /// <summary>
    /// Exact type match, so only string counts.
    /// </summary>
    public bool IsText => ClrType == typeof(string);
}
