/*
 * Holds optional, init-only settings for legacy import: directories, a temporary port and a
 * service-installed check.
 */
namespace GarmeVan.Infrastructure.LegacyImport;

public sealed class LegacyImportEnvironment
{
    public string? PgBinDir { get; init; }
    public string? WorkRoot { get; init; }
    public int? TemporaryPort { get; init; }
    public Func<string, bool>? IsServiceInstalled { get; init; }
}
