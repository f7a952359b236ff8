/*
 * Decides whether a path may be used as a backup file: it must end in one of the listed suffixes
 * and resolve to a location strictly inside one of the given folders. DefaultFolders supplies the
 * usual candidate folders for IsSafeBackupFilePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using GarmeVan.Application.Common;

namespace GarmeVan.Infrastructure.Services;

public static class BackupFilePolicy
{
    public static readonly string[] AllowedSuffixes =
    [
        ".sqlite.gz",
        ".sql.gz",
        ".sql",
        ".backup"
    ];

    public static bool HasBackupExtension(string filePath)
    {
        // The suffix test ignores case, so "DATA.SQL.GZ" matches.
        return AllowedSuffixes.Any(s => filePath.EndsWith(s, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsSafeBackupFilePath(string filePath, IEnumerable<string?> allowedFolders)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !HasBackupExtension(filePath))
            return false;

        string fullFilePath;
        try
        {
            // Resolving the full path collapses ".." segments before the containment test;
            // unusable paths are rejected instead of thrown.
            fullFilePath = Path.GetFullPath(filePath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        return allowedFolders
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .Any(folder =>
            {
                // Example: folder C:\b with file C:\b\x.sql gives "x.sql" and passes.
                // C:\b\..\c\x.sql resolves to C:\c\x.sql, gives "..\c\x.sql" and fails. A file on
                // another drive gives a rooted result and fails.
                var relative = Path.GetRelativePath(Path.GetFullPath(folder!), fullFilePath);
                return !Path.IsPathRooted(relative)
                    && relative != ".."
                    && !relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
                    && relative != ".";
            });
    }

    public static IReadOnlyList<string> DefaultFolders(string? currentBackupFolder)
    {
        // A null current folder becomes an empty string, which IsSafeBackupFilePath skips as
        // blank.
        return [
            currentBackupFolder ?? string.Empty,
            AppPaths.DefaultBackupFolder,
            AppPaths.LegacyBackupFolder
        ];
    }
}
