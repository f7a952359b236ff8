/*
 * Builds the app's on-disk locations from one root, which is the common application data folder
 * or, when the override environment variable is set, the full path it holds. Properties recompute
 * on every access, so changing the variable at runtime moves the paths that depend on it.
 */
namespace GarmeVan.Application.Common;

public static class AppPaths
{
    public const string RootOverrideVariable = "ZV_APP_DATA_ROOT";
    public const string DatabaseFileName = "veresiye.db";

    private static string? Override
    {
        get
        {
            var raw = Environment.GetEnvironmentVariable(RootOverrideVariable);
            // Treats an empty value as unset and resolves a relative value against the current
            // directory.
            return string.IsNullOrEmpty(raw) ? null : Path.GetFullPath(raw);
        }
    }

    public static bool IsOverridden => Override is not null;

    public static string[] LegacyConfigFolders =>
        IsOverridden
            ? [Config]
            : [Config, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarmeVan", "Config")];

    private static string ProgramData =>
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    public static string Root =>
        Override ?? Path.Combine(ProgramData, "GarmeVan");

    public static string Data => Path.Combine(Root, "Data");
    public static string DatabaseFile => Path.Combine(Data, DatabaseFileName);
    public static string Config => Path.Combine(Root, "Config");
    public static string Logs => Path.Combine(Root, "Logs");

    /// <summary>
    /// Without an override, this folder sits outside Root. With one, it equals LegacyBackupFolder,
    /// because Root is then the override itself.
    /// </summary>
    public static string DefaultBackupFolder => Override is null
        ? Path.Combine(ProgramData, "VeresiyePro", "Backups")
        : Path.Combine(Override, "Backups");

    public static string LegacyBackupFolder => Path.Combine(Root, "Backups");
}
