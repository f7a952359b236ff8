/*
 * Collects the string keys under which settings are stored and read, so each key is written in one
 * place. Changing a constant's value leaves settings saved under the old string unreachable
 * through it. Most keys are flat names, while the newer groups use a dotted prefix such as
 * "Sync.", "License." or "LegacyImport.".
 */
namespace GarmeVan.Application.Common;

/// AppSettings anahtarlarının tek kaynağı.
public static class ApplicationSettingKeys
{
    public const string AutoBackupEnabled = "AutoBackupEnabled";
    public const string AutoBackupOnExit = "AutoBackupOnExit";
    public const string BackupRetentionCount = "BackupRetentionCount";
    public const string BackupFolder = "BackupFolder";
    public const string LastSyncedAt = "LastSyncedAt";

    public const string SyncRejectedIds = "SyncRejectedIds";

    public const string SyncSetupDismissed = "SyncSetupDismissed";
    public const string DueSoonDays = "DueSoonDays";
    public const string AutoLoginEnabled = "AutoLoginEnabled";
    public const string RememberLastPage = "RememberLastPage";
    public const string ShowInactiveCustomers = "ShowInactiveCustomers";
    public const string DefaultPaymentMethod = "DefaultPaymentMethod";
    public const string ThemeMode = "ThemeMode";
    public const string RememberWindowBounds = "RememberWindowBounds";
    public const string ShowSuccessNotifications = "ShowSuccessNotifications";
    public const string ConfirmBeforeExit = "ConfirmBeforeExit";
    public const string DefaultReportFolder = "DefaultReportFolder";
    public const string ReportShowLogo = "ReportShowLogo";
    public const string ReportShowContactInfo = "ReportShowContactInfo";
    public const string ReportFooterText = "ReportFooterText";
    public const string ReportAutoOpenFile = "ReportAutoOpenFile";
    public const string ReportAskReceiptAfterPayment = "ReportAskReceiptAfterPayment";
    public const string ReportAskDocumentAfterDebt = "ReportAskDocumentAfterDebt";
    public const string ReportExcelFreezeHeader = "ReportExcelFreezeHeader";
    public const string ReportExcelEnableFilters = "ReportExcelEnableFilters";

    public const string WebUsersLastSyncedAt = "WebUsersLastSyncedAt";

    public const string WebUserAutoLinkOptOut = "WebUserAutoLinkOptOut";

    /// <summary>
    /// The dotted "Sync." keys form a separate group from the older flat LastSyncedAt and
    /// SyncRejectedIds keys, so code reading one group does not see values in the other.
    /// </summary>
    public const string SyncProtocol = "Sync.Protocol";
    public const string SyncBoundTenantId = "Sync.BoundTenantId";
    public const string SyncInstallationCode = "Sync.InstallationCode";
    public const string SyncBaselineState = "Sync.BaselineState";
    public const string SyncRecoveryBaseline = "Sync.RecoveryBaseline";
    public const string SyncRecoveryPending = "Sync.RecoveryPending";
    public const string SyncDataEpoch = "Sync.DataEpoch";
    /// <summary>
    /// Import completion and source are kept under separate keys from the two legacy-database keys
    /// below, so one marker can be set without touching the others.
    /// </summary>
    public const string LegacyImportCompletedAt = "LegacyImport.CompletedAt";
    public const string LegacyImportSource = "LegacyImport.Source";

    public const string LegacyMariaDbImportCompletedAt = "LegacyImport.MariaDbCompletedAt";
    public const string LegacyMariaDbImportSkippedAt = "LegacyImport.MariaDbSkippedAt";

    /// <summary>
    /// Per-entity cursor keys share this prefix, so every stored cursor can be found by searching
    /// for it.
    /// </summary>
    public const string SyncV2CursorPrefix = "Sync.V2.Cursor.";

    /// <summary>
    /// Appends the entity name to the prefix, so "Customers" becomes "Sync.V2.Cursor.Customers". A
    /// null entity yields the bare prefix, because string concatenation treats null as empty.
    /// </summary>
    public static string SyncV2Cursor(string entity) => SyncV2CursorPrefix + entity;

    public const string SyncLastSuccessfulSyncAt = "Sync.LastSuccessfulSyncAt";
    /// <summary>
    /// The license values use their own "License." prefix, separate from the sync keys.
    /// </summary>
    public const string LicenseTenantId = "License.TenantId";
    public const string LicensePlan = "License.Plan";
    public const string LicenseExpiresAt = "License.ExpiresAt";
    public const string LicenseLastCheckedAt = "License.LastCheckedAt";
    public const string AppInstallationId = "AppInstallationId";
}
