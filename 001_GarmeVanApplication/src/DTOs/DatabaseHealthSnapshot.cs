/*
 * Describes a database health check. It has an overall status plus nested parts for the service,
 * migrations, statistics and versions, each created non-null. Text fields start as display
 * defaults such as "Unknown", so a partly filled snapshot can still be shown.
 */
using System;

namespace GarmeVan.Application.DTOs;

/// <summary>
/// Healthy is the zero value, so default(HealthStatus) reads as healthy; this is why the classes
/// below set Unknown explicitly.
/// </summary>
public enum HealthStatus
{
    Healthy,
    Warning,
    Critical,
    Unknown
}

public class DatabaseServiceStatus
{
    public string ServiceName { get; set; } = "Yok (yerel dosya)";
    public string Status { get; set; } = "Unknown";
    public HealthStatus StatusLevel { get; set; } = HealthStatus.Unknown;
    public string ErrorMessage { get; set; } = string.Empty;
}

public class MigrationHealth
{
    public int PendingCount { get; set; }
    public string Status { get; set; } = "Unknown";
    public HealthStatus StatusLevel { get; set; } = HealthStatus.Unknown;
    public string LastSuccessfulMigration { get; set; } = "None";
}

public class DatabaseStatistics
{
    public int CustomerCount { get; set; }
    public int ActiveTransactionCount { get; set; }
    public string LastBackupDateString { get; set; } = "Hiç yedek alınmadı";
}

public class DatabaseVersionInfo
{
    public string ServerVersion { get; set; } = "Unknown";
    public string ClientToolsVersion { get; set; } = "Unknown";
}

public class DatabaseHealthSnapshot
{
    public HealthStatus OverallStatus { get; set; } = HealthStatus.Unknown;
    public string ConnectionStatus { get; set; } = "Unknown";
    public string Host { get; set; } = "Unknown";
    /// <summary>
    /// Port stays 0 until it is filled in, unlike the text fields, which default to "Unknown".
    /// </summary>
    public int Port { get; set; }
    public string DatabaseName { get; set; } = "Unknown";
    public string DatabaseVersion { get; set; } = "Unknown";
    public string DatabaseSize { get; set; } = "Unknown";

    public DatabaseServiceStatus ServiceStatus { get; set; } = new();
    public MigrationHealth MigrationStatus { get; set; } = new();
    public DatabaseStatistics Statistics { get; set; } = new();
    public DatabaseVersionInfo VersionInfo { get; set; } = new();

    /// <summary>
    /// Set once when the object is built, in local time, so a snapshot filled in later still shows
    /// when it was created.
    /// </summary>
    public DateTimeOffset CheckedAt { get; set; } = DateTimeOffset.Now;
}
