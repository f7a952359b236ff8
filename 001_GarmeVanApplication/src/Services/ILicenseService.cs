using GarmeVan.Domain.Entities;

namespace GarmeVan.Application.Services;

/// <summary>Freemium kısıtlanabilir Pro özellik bayrakları (tek kaynak).</summary>
public enum ProFeature
{
    /// <summary>
    /// Each value is one Pro feature; HasFeature checks against it.
    /// </summary>
    WhatsApp,
    Installments,
    DashboardTrend,
    CustomerTags,
    CreditLimitRisk,
    Expenses,
    Products,
    BulkImport,
    EmployeeAccounts,
    CloudBackup,
    WebSync,
    SmsNotifications,
    /// <summary>
    /// Licensing itself is listed as a Pro feature.
    /// </summary>
    Licensing,
}

/// <summary>Lisans doğrulama durumu.</summary>
public enum LicenseCheckState : short
{
    /// <summary>
    /// No licence key is entered.
    /// </summary>
    Keyless,
    /// <summary>
    /// The licence was confirmed by a fresh check.
    /// </summary>
    Verified,
    /// <summary>
    /// The licence was not checked again but is still inside its grace period, using the cached
    /// state.
    /// </summary>
    CachedWithinGrace,
    /// <summary>
    /// The grace period has run out on a cached licence.
    /// </summary>
    GraceExpired,
}

/// <summary>Lisans planı.</summary>
public enum LicensePlan : short
{
    /// <summary>
    /// The enum is backed by short, as is LicenseCheckState, so stored values stay small integers.
    /// </summary>
    Free,
    Pro,
}

/// <summary>
/// Current always holds the last resolved snapshot; subscribe to LicenseChanged to learn when it
/// changes.
/// </summary>
public interface ILicenseService
{
    /// <summary>Son çözülmüş anlık görüntü.</summary>
    LicenseSnapshot Current { get; }

    /// <summary><see cref="Current"/>.<see cref="LicenseSnapshot.Plan"/> == Pro kısayolu.</summary>
    bool IsPro { get; }

    /// <summary>
    /// <see cref="Current"/> değiştiğinde tetiklenir.
    /// </summary>
    event EventHandler<LicenseSnapshot>? LicenseChanged;

    /// <summary>Verilen Pro özelliğinin kullanılabilir olup olmadığını döner.</summary>
    bool HasFeature(ProFeature feature);

    /// <summary>
    /// Önbelleğe alınmış lisans durumunu yükler.
    /// </summary>
    Task LoadCachedAsync(CancellationToken cancellationToken = default);

    /// <summary>Lisans durumunu yeniler.</summary>
    Task RefreshAsync(CancellationToken cancellationToken = default);
}
