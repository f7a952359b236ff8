/*
 * Produces an ordered list of directories that may hold PostgreSQL tools and picks the first one
 * containing all required executables. Candidates is a lazy iterator, so FindBinDirectory stops
 * reading sources at the first match. The registry, the Program Files scan and PATH are only
 * consulted when every earlier candidate lacks a tool. Failures while reading the registry or
 * scanning folders are logged at debug level, and that source then contributes no entries.
 */
using Microsoft.Win32;
using Serilog;

namespace GarmeVan.Infrastructure.LegacyImport;

/// <summary>
/// PostgreSQL araçları (pg_restore, initdb, pg_ctl) nerede? Adaylar şu sırayla denenir: (1) açıkça verilen dizin,
/// (2) ZV_PG_BIN, (3) yapılandırmadaki dizin, (4) uygulamanın kurulum dizinleri, (5) kayıt defterindeki PostgreSQL
/// kurulumları, (6) Program Files\PostgreSQL altındaki sürümler, (7) PATH.
/// </summary>
public static class PostgresToolLocator
{
    /// <summary>
    /// All three must be present in the same directory; a folder that has only pg_restore.exe is
    /// rejected.
    /// </summary>
    public static readonly string[] RequiredTools = ["pg_restore.exe", "initdb.exe", "pg_ctl.exe"];

    public static IEnumerable<string> Candidates(LegacyPostgresConfig? config, string? explicitDir = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitDir))
        {
            yield return explicitDir;
        }

        string? env = Environment.GetEnvironmentVariable("ZV_PG_BIN");
        if (!string.IsNullOrEmpty(env))
        {
            yield return env;
        }

        if (config is not null)
        {
            // BinPath is yielded without validation; if it is unusable, the file test in
            // FindBinDirectory throws, the exception is caught there, and the next candidate is
            // tried.
            yield return config.BinPath;
        }

        yield return @"C:\Program Files\GarmeVan\PostgreSQL\bin";
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarmeVan", "PostgreSQL", "bin");

        // PostgreSQL sunucusu kuruluysa: kayıt defteri kurulum dizini, sonra Program Files\PostgreSQL\<sürüm>
        List<string> fromRegistry = [];
        // Registry results are collected into a list first because C# does not allow yield return
        // inside a try block that has a catch clause.
        try
        {
            // The registry is read only on Windows, through the 64-bit view; on other systems the
            // list stays empty.
            if (OperatingSystem.IsWindows())
            {
                using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? installs = hklm.OpenSubKey(@"SOFTWARE\PostgreSQL\Installations");
                foreach (string name in installs?.GetSubKeyNames() ?? [])
                {
                    using RegistryKey? key = installs!.OpenSubKey(name);
                    if (key?.GetValue("Base Directory") is string baseDir)
                    {
                        fromRegistry.Add(Path.Combine(baseDir, "bin"));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "PostgreSQL kurulumları kayıt defterinden okunamadı.");
        }

        foreach (string dir in fromRegistry)
        {
            yield return dir;
        }

        string pgProgramDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PostgreSQL");
        string[] versions = [];
        try
        {
            if (Directory.Exists(pgProgramDir))
            {
                // Folders are ordered by their name read as an integer, highest first, so 16, 15,
                // 9 come out in that order (a string sort would put 9 first); names that are not
                // numbers count as 0 and go last.
                versions = Directory.GetDirectories(pgProgramDir)
                    .OrderByDescending(d => int.TryParse(Path.GetFileName(d), out int v) ? v : 0)
                    .ToArray();
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Program Files\\PostgreSQL taranamadı.");
        }

        foreach (string version in versions)
        {
            yield return Path.Combine(version, "bin");
        }

        string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (string entry in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Empty PATH segments are already removed by the split, and each remaining entry is
            // trimmed of surrounding spaces.
            yield return entry.Trim();
        }
    }

    /// <summary>İlk pg_restore + initdb + pg_ctl takımını içeren dizin.</summary>
    public static string? FindBinDirectory(LegacyPostgresConfig? config, string? explicitDir = null)
    {
        foreach (string dir in Candidates(config, explicitDir))
        {
            try
            {
                // Any exception thrown while testing a directory (for example from a malformed
                // path) is swallowed and the loop moves on to the next candidate.
                if (RequiredTools.All(t => File.Exists(Path.Combine(dir, t))))
                {
                    return dir;
                }
            }
            catch (Exception)
            {
                // izin/yol hatası: sıradaki aday
            }
        }

        // Null means no candidate directory held all three tools.
        return null;
    }
}
