/*
 * Declares the contract for a sync client: checking credentials and authenticating, pulling and
 * pushing each synced entity type, reading license status, sending WhatsApp and SMS notifications,
 * pulling notification logs, and uploading and listing cloud backups. Most entity types come in
 * pairs: a pull that takes an optional since timestamp and returns a list of DTOs, and a push that
 * takes a sequence of DTOs and returns a PushResult. Payment methods are pulled without a since
 * value and have no push. SyncAuthOutcome holds the three results a credential check can report.
 */
using GarmeVan.Sync.Dtos;

namespace GarmeVan.Sync.Api;

public interface ISyncApiClient
{
    /// <summary>
    /// Returns a three-way outcome, so a caller can tell rejected credentials apart from an
    /// unreachable server; AuthenticateAsync below reports only a bool.
    /// </summary>
    Task<SyncAuthOutcome> ValidateCredentialsAsync(CancellationToken cancellationToken = default);
    Task<bool> AuthenticateAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The installation id and the server clock are both nullable, so callers must handle the case
    /// where neither value is available.
    /// </summary>
    Guid? InstallationId { get; }
    DateTimeOffset? GetServerNowUtc();

    Task<List<PaymentMethodSyncDto>> PullPaymentMethodsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Users, like payment methods, can be pulled but have no push in this contract.
    /// </summary>
    Task<List<UserSyncDto>> PullUsersAsync(DateTimeOffset? since, CancellationToken cancellationToken = default);

    Task<List<CustomerSyncDto>> PullCustomersAsync(DateTimeOffset? since, CancellationToken cancellationToken = default);
    Task<PushResult> PushCustomersAsync(IEnumerable<CustomerSyncDto> customers, CancellationToken cancellationToken = default);

    Task<List<AccountTransactionSyncDto>> PullTransactionsAsync(DateTimeOffset? since, CancellationToken cancellationToken = default);
    Task<PushResult> PushTransactionsAsync(IEnumerable<AccountTransactionSyncDto> transactions, CancellationToken cancellationToken = default);

    Task<List<ExpenseSyncDto>> PullExpensesAsync(DateTimeOffset? since, CancellationToken cancellationToken = default);
    Task<PushResult> PushExpensesAsync(IEnumerable<ExpenseSyncDto> expenses, CancellationToken cancellationToken = default);

    Task<List<ProductSyncDto>> PullProductsAsync(DateTimeOffset? since, CancellationToken cancellationToken = default);
    Task<PushResult> PushProductsAsync(IEnumerable<ProductSyncDto> products, CancellationToken cancellationToken = default);

    Task<List<StockMovementSyncDto>> PullStockMovementsAsync(DateTimeOffset? since, CancellationToken cancellationToken = default);
    Task<PushResult> PushStockMovementsAsync(IEnumerable<StockMovementSyncDto> movements, CancellationToken cancellationToken = default);

    Task<List<InstallmentPlanSyncDto>> PullInstallmentPlansAsync(DateTimeOffset? since, CancellationToken cancellationToken = default);
    Task<PushResult> PushInstallmentPlansAsync(IEnumerable<InstallmentPlanSyncDto> plans, CancellationToken cancellationToken = default);

    Task<List<InstallmentSyncDto>> PullInstallmentsAsync(DateTimeOffset? since, CancellationToken cancellationToken = default);
    Task<PushResult> PushInstallmentsAsync(IEnumerable<InstallmentSyncDto> installments, CancellationToken cancellationToken = default);

    Task<List<CustomerTagSyncDto>> PullCustomerTagsAsync(DateTimeOffset? since, CancellationToken cancellationToken = default);
    Task<PushResult> PushCustomerTagsAsync(IEnumerable<CustomerTagSyncDto> tags, CancellationToken cancellationToken = default);

    Task<List<CustomerTagLinkSyncDto>> PullCustomerTagLinksAsync(DateTimeOffset? since, CancellationToken cancellationToken = default);
    Task<PushResult> PushCustomerTagLinksAsync(IEnumerable<CustomerTagLinkSyncDto> links, CancellationToken cancellationToken = default);

    Task<LicenseStatusResult> GetLicenseStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Both notification calls take the same arguments and return a nullable Guid; the amount and
    /// due date are optional and go with the message type.
    /// </summary>
    Task<Guid?> SendWhatsAppAsync(Guid customerId, Domain.Enums.NotificationMessageType messageType,
        decimal? amount, DateOnly? dueDate, CancellationToken cancellationToken = default);

    Task<Guid?> SendSmsAsync(Guid customerId, Domain.Enums.NotificationMessageType messageType,
        decimal? amount, DateOnly? dueDate, CancellationToken cancellationToken = default);

    Task<List<NotificationLogSyncDto>> PullNotificationLogsAsync(
        DateTimeOffset? since, CancellationToken cancellationToken = default);

    Task<NotificationCapabilities> GetNotificationCapabilitiesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the whole backup as one byte array, together with its file name, a SHA-256 string and
    /// the app version, and returns a nullable Guid.
    /// </summary>
    Task<Guid?> UploadBackupAsync(byte[] content, string fileName, string sha256, string appVersion,
        CancellationToken cancellationToken = default);

    Task<List<CloudBackupInfo>> GetCloudBackupsAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// The numeric values are set explicitly, so reordering the members does not change the value each
/// one carries.
/// </summary>
public enum SyncAuthOutcome
{
    Success = 0,
    InvalidCredentials = 1,
    ServerUnreachable = 2,
}
