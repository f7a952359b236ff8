/*
 * Drives the sync settings screen. It loads the stored server address and key, validates and saves
 * a new key, and runs the sync orchestrator on demand. Each SyncOutcome is mirrored into the
 * badge, status and recovery-panel properties. Service calls that can fail mostly go through
 * TryAsync, which logs the exception and turns it into a status message so a command never fails
 * silently. When a key is entered or a sync reports that a recovery decision is needed,
 * AnalyzeRecoveryAsync measures the data and ApplyRecoveryPanel turns the result into the upload,
 * wipe-and-download and restore-previous-key options. Scoped services are resolved per call from
 * App.Services. IsBusy is set around long operations, and the upload and wipe commands return
 * early while it is set.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using GarmeVan.Application.Services;
using GarmeVan.Sync.Api;
using GarmeVan.Sync.Connectivity;
using GarmeVan.Sync.Orchestration;
using GarmeVan.Sync.Orchestration.V2;
using GarmeVan.Sync.Security;

namespace GarmeVan.Desktop.ViewModels;

/// <summary>
/// Senkronizasyon bağlantı ayarlarının görüntülendiği ve güncellendiği ekran view model'i.
/// </summary>
public partial class SyncSettingsViewModel : ObservableObject
{
    /// <summary>
    /// TryAsync shows an InvalidOperationException's own message only when it equals this text
    /// exactly. The match is plain string equality, so this wording has to stay identical to the
    /// message it is compared against.
    /// </summary>
    private const string SyncBusyMessage = "Senkronizasyon şu anda sürüyor; işlem başlatılmadı, hiçbir veri değişmedi. Birkaç dakika sonra yeniden deneyin.";

    /// <summary>
    /// These dependencies are injected once and held for the view model's lifetime. Services
    /// resolved through App.Services.CreateScope are created fresh for each call instead.
    /// </summary>
    private readonly SyncConfigProvider _syncConfigProvider;
    private readonly IConnectivityService _connectivityService;
    private readonly ISettingsService _settingsService;
    private readonly ISyncApiClient _syncApiClient;
    private readonly ISyncOrchestrator _syncOrchestrator;
    /// <summary>
    /// Optional. Every read goes through ?. with a fallback. Without a tracker, no pending decision
    /// is restored on load, and the upload summary branch is skipped.
    /// </summary>
    private readonly SyncStatusTracker? _status;

    /// <summary>
    /// The toolkit generates a public property for each [ObservableProperty] field that raises
    /// change notifications. The code assigns those generated properties, not the fields, so
    /// bindings update.
    /// </summary>
    [ObservableProperty]
    private bool _isConfigured;

    [ObservableProperty]
    private string _serverBaseUrl = "-";

    [ObservableProperty]
    private string _keyId = "-";

    /// <summary>
    /// This text is the same fallback GetLastSyncedAtDisplayAsync returns when no timestamp parses.
    /// </summary>
    [ObservableProperty]
    private string _lastSyncedAtDisplay = "Hiç senkronize olunmadı";

    [ObservableProperty]
    private bool _isOnline;

    /// <summary>
    /// True whenever nothing is configured. CancelEditingKey refuses to turn it off in that state.
    /// </summary>
    [ObservableProperty]
    private bool _isEditingKey;

    /// <summary>
    /// These editor inputs are read by SaveAndSyncAsync. The secret is not a property here; it
    /// arrives as that method's argument.
    /// </summary>
    [ObservableProperty]
    private string _newServerBaseUrl = string.Empty;

    [ObservableProperty]
    private string _newKeyId = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isStatusError;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _outcomeText = "Senkron bekliyor";

    [ObservableProperty]
    private string _outcomeDetail = string.Empty;

    [ObservableProperty]
    private SyncBadgeSeverity _outcomeSeverity = SyncBadgeSeverity.Info;

    /// <summary>
    /// Set from the outcome kind in ApplyOutcome or from analysis.TenantChanged after a key entry.
    /// It makes ApplyRecoveryPanel show a fallback panel even when no analysis exists.
    /// </summary>
    [ObservableProperty]
    private bool _isTenantMismatch;

    [ObservableProperty]
    private bool _canRestorePreviousKey;

    [ObservableProperty]
    private bool _isRecoveryVisible;

    [ObservableProperty]
    private string _recoveryTitle = string.Empty;

    [ObservableProperty]
    private string _recoveryText = string.Empty;

    [ObservableProperty]
    private bool _canUploadLocalData;

    /// <summary>
    /// Default label. ApplyRecoveryPanel restores this same literal whenever upload is not offered.
    /// </summary>
    [ObservableProperty]
    private string _uploadLocalDataLabel = "Bu Bilgisayardaki Veriyi Sunucuya Yükle";

    [ObservableProperty]
    private bool _canWipeAndDownload;

    [ObservableProperty]
    private bool _canRestoreFromRecovery;

    [ObservableProperty]
    private string _recoverySummaryText = string.Empty;

    /// <summary>
    /// Null means no analysis has run, it failed, or it was cleared. ApplyRecoveryPanel reads null
    /// as "could not measure".
    /// </summary>
    private RecoveryAnalysis? _recoveryAnalysis;
    /// <summary>
    /// The last computed panel. The upload and wipe commands re-check its Offer flags before
    /// acting, not just the bound Can* properties.
    /// </summary>
    private RecoveryPanel _recoveryPanel = RecoveryPanel.Hidden;
    /// <summary>
    /// Mirrors the last outcome's NeedsRecoveryDecision. SaveAndSyncAsync forces it true when
    /// analysis cannot run.
    /// </summary>
    private bool _needsDecision;

    /// <summary>Senkron sorun listesi: sebep, kayıt, bu kaydı ne durduruyor, seçenek.</summary>
    public ObservableCollection<SyncIssueRow> Issues { get; } = new();

    /// <summary>Alan bazlı çakışma listesi: yerel değer kaybolmaz, geri uygulanabilir.</summary>
    public ObservableCollection<SyncConflictRow> Conflicts { get; } = new();

    /// <summary>
    /// Rewritten with the new counts on each successful RefreshIssuesAsync.
    /// </summary>
    [ObservableProperty]
    private string _issuesHeader = "Eşitlenemeyen kayıtlar (0)";

    [ObservableProperty]
    private string _conflictsHeader = "Çakışmalar (0)";

    public SyncSettingsViewModel(
        SyncConfigProvider syncConfigProvider,
        IConnectivityService connectivityService,
        ISettingsService settingsService,
        ISyncApiClient syncApiClient,
        ISyncOrchestrator syncOrchestrator,
        SyncStatusTracker? status = null)
    {
        _syncConfigProvider = syncConfigProvider;
        _connectivityService = connectivityService;
        _settingsService = settingsService;
        _syncApiClient = syncApiClient;
        _syncOrchestrator = syncOrchestrator;
        _status = status;
        // Shows the badge for a sync that already ran before this screen was created.
        // Configuration itself is read later, in LoadSettingsAsync.
        if (status?.LastOutcome is not null)
        {
            ApplyOutcome(status.LastOutcome);
        }
    }

    public async Task LoadSettingsAsync()
    {
        // Fills the display fields from the stored config. When none exists, NewServerBaseUrl is
        // prefilled with the default server so the editor is not empty.
        SyncConfig? syncConfig = _syncConfigProvider.GetSyncConfig();
        IsConfigured = syncConfig is not null;
        ServerBaseUrl = syncConfig?.ServerBaseUrl ?? "-";
        NewServerBaseUrl = syncConfig?.ServerBaseUrl ?? SyncServerDefaults.ServerBaseUrl;
        KeyId = syncConfig?.KeyId ?? "-";
        IsOnline = _connectivityService.IsOnline;
        IsEditingKey = !IsConfigured;
        CanRestorePreviousKey = _syncConfigProvider.GetPreviousSyncConfig() is not null;

        await TryAsync(
            async () =>
            {
                // A failed read shows a status message but loading continues with the issue lists.
                LastSyncedAtDisplay = await GetLastSyncedAtDisplayAsync();
            },
            "Son senkron zamanı okunamadı.");

        await RefreshIssuesAsync();

        // Sekme yeniden açıldığında bekleyen bir kurtarma kararı varsa uyarı paneli
        // yeniden kurulur.
        _needsDecision = _status?.LastOutcome?.NeedsRecoveryDecision ?? false;
        // Analysis reruns only when nothing is cached. SaveAndSyncAsync analyses first and then
        // calls this method, so the cached result stops a second measurement.
        if (IsConfigured && _needsDecision && _recoveryAnalysis is null)
        {
            await AnalyzeRecoveryAsync();
        }
    }

    /// <summary>
    /// Servis çağrıları buradan geçer: veritabanı, sağlayıcı ya da
    /// ağ hatasında düğme sessizce boşa dönmesin, hata Türkçe ve nedeniyle gösterilsin.
    /// </summary>
    private async Task<bool> TryAsync(Func<Task> action, string failure)
    {
        // Returns false on any exception, and callers use that to skip follow-up steps. For
        // example, an ArgumentException's text is shown as is, while a database error shows the
        // caller's failure text. A successful call leaves StatusMessage and IsStatusError
        // unchanged.
        try
        {
            await action();
            return true;
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Senkron ayarları işlemi başarısız: {Failure}", failure);
            StatusMessage = exception is ArgumentException
                || (exception is InvalidOperationException && exception.Message == SyncBusyMessage)
                    ? exception.Message
                    : failure;
            IsStatusError = true;
            return false;
        }
    }

    private async Task<RecoveryAnalysis?> AnalyzeRecoveryAsync()
    {
        try
        {
            // A failed measurement is logged as a warning, not shown, and leaves the field null.
            // ApplyRecoveryPanel then still runs, so the panel reflects either result.
            using var scope = App.Services.CreateScope();
            _recoveryAnalysis = await scope.ServiceProvider.GetRequiredService<LocalDataRecoveryService>()
                .AnalyzeAsync();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Kurtarma ölçümü yapılamadı.");
            _recoveryAnalysis = null;
        }

        ApplyRecoveryPanel();
        return _recoveryAnalysis;
    }

    private void ApplyRecoveryPanel()
    {
        // RecoveryPanel.From decides visibility and offers from the analysis and from whether a
        // previous key is stored.
        _recoveryPanel = RecoveryPanel.From(
            _recoveryAnalysis,
            _syncConfigProvider.GetPreviousSyncConfig() is not null);

        // Fallback case. Suppose _needsDecision is true and the analysis is null. From yields a
        // hidden panel, so a visible one is built with a "could not check" title and only the
        // restore offer set from the previous key. Every other member comes from
        // RecoveryPanel.Hidden.
        if (!_recoveryPanel.Visible
            && (IsTenantMismatch || (_needsDecision && _recoveryAnalysis is null)))
        {
            // Analiz yapılamasa da panel temiz görünmesin: senkronun durduğu
            // gösterilir, varsa önceki anahtara dönüş teklif edilir.
            _recoveryPanel = RecoveryPanel.Hidden with
            {
                Visible = true,
                Title = IsTenantMismatch
                    ? "Bu anahtar başka bir işletmeye ait"
                    : "Sunucudaki işletme denetlenemedi",
                Text = "Senkron durduruldu; bu bilgisayardaki hiçbir kayıt gönderilmedi. Sunucudaki "
                       + "işletmenin durumu öğrenilemedi; bağlantı gelince \"Şimdi Senkronize Et\" ile "
                       + "seçenekler yeniden gösterilir.",
                OfferRestorePrevious = _syncConfigProvider.GetPreviousSyncConfig() is not null
            };
        }

        // Copies the panel into bindable properties. This is the only place the recovery buttons'
        // Can* flags are set.
        IsRecoveryVisible = _recoveryPanel.Visible;
        RecoveryTitle = _recoveryPanel.Title;
        RecoveryText = _recoveryPanel.Text;
        CanUploadLocalData = _recoveryPanel.OfferUpload;
        UploadLocalDataLabel = _recoveryPanel.OfferUpload ? _recoveryPanel.UploadLabel : "Bu Bilgisayardaki Veriyi Sunucuya Yükle";
        CanWipeAndDownload = _recoveryPanel.OfferWipe;
        CanRestoreFromRecovery = _recoveryPanel.OfferRestorePrevious;
    }

    private void ClearRecovery()
    {
        // The panel can stay visible after this if IsTenantMismatch or _needsDecision are still
        // true, because the fallback branch then applies.
        _recoveryAnalysis = null;
        ApplyRecoveryPanel();
    }

    [RelayCommand]
    private async Task UploadLocalDataAsync()
    {
        // Requires an idle screen, a cached analysis and an upload offer. The confirmation dialog
        // defaults to No.
        if (IsBusy || _recoveryAnalysis is not { } analysis || !_recoveryPanel.OfferUpload)
        {
            return;
        }

        if (MessageBox.Show(
                _recoveryPanel.UploadConfirm,
                _recoveryPanel.UploadLabel,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // IsBusy covers only the preparation step. It is released before RunAndShowAsync, which
        // sets and clears its own busy flag.
        IsBusy = true;
        try
        {
            RecoveryPrepareResult? prepared = null;
            StatusMessage = "Yedek alınıyor ve veriler işletmeye bağlanıyor...";
            IsStatusError = false;
            // Stops if preparation threw or returned null. The tenant id comes from the analysis
            // taken before the dialog.
            if (!await TryAsync(
                    async () =>
                    {
                        using var scope = App.Services.CreateScope();
                        prepared = await scope.ServiceProvider.GetRequiredService<LocalDataRecoveryService>()
                            .AdoptLocalDataAsync(analysis.TokenTenantId);
                    },
                    "Yükleme hazırlığı tamamlanamadı; bu bilgisayardaki veriler değişmedi. Ayrıntı günlükte, yeniden deneyin.")
                || prepared is null)
            {
                return;
            }

            StatusMessage = prepared.Message;
            IsStatusError = !prepared.IsSuccess;
            if (!prepared.IsSuccess)
            {
                return;
            }

            // Clearing the analysis here means RunAndShowAsync's second pass happens only if the
            // first run analyses again and finds Situation None.
            ClearRecovery();
        }
        finally
        {
            IsBusy = false;
        }

        // The result is read back from the tracker, not returned from this call. With no tracker,
        // or an unsuccessful last outcome, the else branch reports the upload as unfinished.
        await RunAndShowAsync();

        // Yükleme özeti: sunucudaki sayım alınamazsa yükleme başarısı korunur,
        // yalnız özet boş kalır.
        if (_status?.LastOutcome is not null && _status.LastOutcome.IsSuccess)
        {
            try
            {
                // VerifyAsync's IsComplete decides both the error flag and the dialog icon:
                // Information when complete, Warning otherwise.
                RecoverySummary summary;
                using (var summaryScope = App.Services.CreateScope())
                {
                    summary = await summaryScope.ServiceProvider.GetRequiredService<LocalDataRecoveryService>()
                        .VerifyAsync();
                }

                RecoverySummaryText = summary.ToText();
                StatusMessage = RecoverySummaryText;
                IsStatusError = !summary.IsComplete;
                System.Windows.MessageBox.Show(
                    RecoverySummaryText,
                    "Yükleme Özeti",
                    System.Windows.MessageBoxButton.OK,
                    summary.IsComplete ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Yükleme özeti alınamadı.");
                // IsStatusError keeps whatever the sync run set, so a successful upload is not
                // shown as an error.
                StatusMessage = "Yükleme tamamlandı; sunucudaki sayım alınamadı, sonraki senkronda yeniden denenebilir.";
            }
        }
        else
        {
            StatusMessage = "Yükleme yarıda kaldı; bu bilgisayardaki veriler yerinde. Bağlantı gelince sonraki senkron kaldığı yerden sürer, aynı kayıt iki kez gönderilmez.";
            IsStatusError = true;
        }
    }

    private async Task<string> GetLastSyncedAtDisplayAsync()
    {
        // The newer key is read first, and the older key is used only when the first returns null.
        // Parsing is invariant and round-trip, and the value is converted to local time. A missing
        // or unparsable value shows the never-synced text.
        string? lastSyncedAtValue = await _settingsService.GetSettingAsync("Sync.LastSuccessfulSyncAt");
        lastSyncedAtValue ??= await _settingsService.GetSettingAsync("LastSyncedAt");
        return DateTimeOffset.TryParse(
            lastSyncedAtValue,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out DateTimeOffset lastSyncedAt)
                ? lastSyncedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                : "Hiç senkronize olunmadı";
    }

    /// <summary>Sonucu ekran durumuna (rozet, uyarı paneli) yansıtır.</summary>
    private void ApplyOutcome(SyncOutcome outcome)
    {
        // The failure count defaults to 0 here but to 1 in the result messages. This method
        // records _needsDecision without rebuilding the panel; callers do that through
        // AnalyzeRecoveryAsync or ClearRecovery.
        SyncBadge badge = SyncStatusTracker.BuildBadge(outcome, _status?.LastSuccessAt, _status?.ConsecutiveFailures ?? 0);
        OutcomeText = badge.Text;
        OutcomeDetail = badge.Detail;
        OutcomeSeverity = badge.Severity;
        IsTenantMismatch = outcome.Kind == SyncOutcomeKind.TenantMismatch;
        _needsDecision = outcome.NeedsRecoveryDecision;
    }

    [RelayCommand]
    private async Task RefreshIssuesAsync()
    {
        try
        {
            using var scope = App.Services.CreateScope();
            SyncIssuesService service = scope.ServiceProvider.GetRequiredService<SyncIssuesService>();
            // Both lists are fetched before either collection is touched. A read failure therefore
            // leaves the previous rows and headers in place.
            IReadOnlyList<SyncIssueRow> issues = await service.GetOpenIssuesAsync();
            IReadOnlyList<SyncConflictRow> conflicts = await service.GetConflictsAsync();

            Issues.Clear();
            foreach (SyncIssueRow row in issues)
            {
                Issues.Add(row);
            }

            Conflicts.Clear();
            foreach (SyncConflictRow row in conflicts)
            {
                Conflicts.Add(row);
            }

            IssuesHeader = $"Eşitlenemeyen kayıtlar ({issues.Count})";
            ConflictsHeader = $"Çakışmalar ({conflicts.Count})";
        }
        catch (Exception exception)
        {
            // Only logged. This method runs after other operations, so it does not overwrite the
            // status message they set.
            Log.Warning(exception, "Senkron sorun listesi okunamadı.");
        }
    }

    [RelayCommand]
    private async Task RetryIssueAsync(SyncIssueRow? row)
    {
        if (row is null)
        {
            return;
        }

        // Hata yutulup "yeniden denenmeye alındı" denmez; kullanıcıya gösterilir.
        if (!await TryAsync(
                async () =>
                {
                    using var scope = App.Services.CreateScope();
                    await scope.ServiceProvider.GetRequiredService<SyncIssuesService>().RetryAsync(row.Id);
                },
                "Kayıt yeniden denemeye alınamadı (veritabanı hatası). Ayrıntı günlükte."))
        {
            return;
        }

        await RunAndShowAsync();
    }

    [RelayCommand]
    private async Task FixIssueAsync(SyncIssueRow? row)
    {
        if (row is null || !row.CanFix)
        {
            return;
        }

        SyncFixTarget? target = null;
        // Loading the target and opening an editor are separate steps. A database error and a
        // record missing on this device give different messages.
        if (!await TryAsync(
                async () =>
                {
                    using var scope = App.Services.CreateScope();
                    target = await scope.ServiceProvider.GetRequiredService<SyncIssuesService>().GetFixTargetAsync(row);
                },
                "Kayıt okunamadı (veritabanı hatası); düzeltilecek ekran açılamadı."))
        {
            return;
        }

        if (target is null)
        {
            StatusMessage = "Kayıt bu cihazda bulunamadı; düzeltilecek ekran açılamadı.";
            IsStatusError = true;
            return;
        }

        // Editor view models come from the root provider, not a disposed scope, because they
        // outlive this call. An entity name not listed here does nothing.
        INavigationService navigation = App.Services.GetRequiredService<INavigationService>();
        switch (target.Entity)
        {
            case "customers":
                CreateCustomerViewModel customerVm = App.Services.GetRequiredService<CreateCustomerViewModel>();
                customerVm.PrepareForEdit(target.Id);
                navigation.NavigateTo(customerVm);
                break;

            case "products":
                CreateProductViewModel productVm = App.Services.GetRequiredService<CreateProductViewModel>();
                productVm.PrepareForEdit(target.Id);
                navigation.NavigateTo(productVm);
                break;

            case "transactions":
                // A transaction without a customer id has no detail screen to open, so nothing
                // happens.
                if (target.CustomerId is { } customerId)
                {
                    CustomerDetailViewModel detailVm = App.Services.GetRequiredService<CustomerDetailViewModel>();
                    detailVm.LoadCustomer(customerId);
                    navigation.NavigateTo(detailVm);
                    // Navigates first, then runs the edit command on the loaded detail view.
                    await detailVm.EditTransactionCommand.ExecuteAsync(target.Id);
                }
                break;
        }
    }

    [RelayCommand]
    private async Task ReapplyConflictAsync(SyncConflictRow? row)
    {
        if (row is null || !row.CanReapply)
        {
            return;
        }

        MessageBoxResult confirmation = MessageBox.Show(
            $"{row.EntityLabel} kaydında sunucu sürümünün yerine bu cihazdaki değer yeniden uygulanacak ve sunucuya gönderilecek. Devam edilsin mi?",
            "Yerel Değeri Yeniden Uygula",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // This call does not use TryAsync. ArgumentException text is shown with a prefix and not
        // logged; any other exception is logged and shown generically. Either way, no sync runs.
        try
        {
            using var scope = App.Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<SyncIssuesService>().ReapplyLocalAsync(row.Id);
        }
        catch (ArgumentException exception)
        {
            StatusMessage = "Yerel değer uygulanamadı: " + exception.Message;
            IsStatusError = true;
            return;
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Yerel değer yeniden uygulanamadı.");
            StatusMessage = "Yerel değer uygulanamadı (veritabanı hatası). Ayrıntı günlükte.";
            IsStatusError = true;
            return;
        }

        await RunAndShowAsync();
    }

    [RelayCommand]
    private async Task MarkConflictsSeenAsync()
    {
        // The list refresh runs even when marking failed, so the headers always reflect stored
        // state.
        await TryAsync(
            async () =>
            {
                using var scope = App.Services.CreateScope();
                await scope.ServiceProvider.GetRequiredService<SyncIssuesService>().MarkAllSeenAsync();
            },
            "Çakışmalar görüldü olarak işaretlenemedi (veritabanı hatası).");
        await RefreshIssuesAsync();
    }

    /// <summary>Bağlantı yenilemeden, bekleyen işleri göndermeyi dener.</summary>
    [RelayCommand]
    private async Task SyncNowAsync()
    {
        // Shares RunAndShowAsync, so the busy flag, status and recovery handling match the other
        // commands.
        await RunAndShowAsync();
    }

    [RelayCommand]
    private async Task RestorePreviousKeyAsync()
    {
        // Returns false when no previous key is stored, and nothing else changes then.
        if (!_syncConfigProvider.RestorePreviousSyncConfig())
        {
            StatusMessage = "Kayıtlı önceki anahtar bulunamadı.";
            IsStatusError = true;
            return;
        }

        // Önceki anahtara dönülünce bekleyen kurtarma kararı kaldırılır ve
        // sıradan senkron çalışır.
        await TryAsync(
            async () =>
            {
                using var scope = App.Services.CreateScope();
                await scope.ServiceProvider.GetRequiredService<LocalDataRecoveryService>().ClearPendingDecisionAsync();
            },
            "Bekleyen seçim kaldırılamadı (veritabanı hatası)."); 
        // Runs even if clearing the decision failed. LoadSettingsAsync then shows the restored key
        // and recomputes _needsDecision from the tracker. That can trigger a fresh analysis,
        // because the cache was just cleared.
        ClearRecovery();
        await LoadSettingsAsync();
        await RunAndShowAsync();
    }

    [RelayCommand]
    private async Task WipeAndDownloadAsync()
    {
        // Offered only when the analysis says the server already has data. The tenant is captured
        // before the dialog, whose default is No.
        if (IsBusy || !_recoveryPanel.OfferWipe || _recoveryAnalysis is not { ServerState: ServerDataState.HasData } analysis)
        {
            return;
        }

        Guid tenant = analysis.TokenTenantId;
        MessageBoxResult confirmation = MessageBox.Show(
            _recoveryPanel.WipeConfirm,
            "Verileri Sil ve Yeni İşletmeden İndir",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        // Lets the follow-up sync run after the finally block has released IsBusy. A failed or
        // rejected wipe skips it.
        bool wiped = false;
        try
        {
            TenantResetResult? result = null;
            if (await TryAsync(
                    async () =>
                    {
                        using var scope = App.Services.CreateScope();
                        result = await scope.ServiceProvider.GetRequiredService<TenantResetService>()
                            .WipeAndBindAsync(tenant);
                    },
                    "Veriler silinemedi; bu bilgisayardaki veriler yerinde. Ayrıntı günlükte, yeniden deneyin.")
                && result is not null)
            {
                StatusMessage = result.Message;
                IsStatusError = !result.IsSuccess;
                wiped = result.IsSuccess;
                if (wiped)
                {
                    ClearRecovery();
                }
            }
        }
        finally
        {
            IsBusy = false;
        }

        if (wiped)
        {
            await RunAndShowAsync();
        }
    }

    private async Task RunAndShowAsync()
    {
        // IsBusy covers both passes. Any exception from the orchestrator or the screen updates
        // ends in TryAsync's message.
        IsBusy = true;
        try
        {
            await TryAsync(
                async () =>
                {
                    SyncOutcome first = await RunOnceAndShowAsync();
                    // Kurtarma çözüldüyse ve yeni analiz işlem gerektirmiyorsa
                    // bekleyenlerin gönderilmesi için bir kez daha çalıştırılır.
                    if (first.Kind == SyncOutcomeKind.Success
                        && _recoveryAnalysis is { Situation: RecoverySituation.None })
                    {
                        await RunOnceAndShowAsync();
                    }
                },
                "Senkronizasyon ekranı güncellenemedi (veritabanı ya da bağlantı hatası). Ayrıntı günlükte.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task<SyncOutcome> RunOnceAndShowAsync()
    {
        // waitIfRunning is always true from this screen so a manual request is not skipped while
        // another sync runs.
        SyncOutcome outcome = await _syncOrchestrator.RunAsync(waitIfRunning: true);
        ApplyOutcome(outcome);
        // Defaults to 1 failure when no tracker exists, unlike the 0 used for the badge.
        StatusMessage = SyncStatusTracker.BuildResultMessage(outcome, _status?.LastSuccessAt, _status?.ConsecutiveFailures ?? 1);
        IsStatusError = !outcome.IsSuccess;
        LastSyncedAtDisplay = await GetLastSyncedAtDisplayAsync();
        await RefreshIssuesAsync();
        // A pending decision re-measures. A Retryable outcome keeps the last analysis and panel.
        // Any other outcome clears them.
        if (outcome.NeedsRecoveryDecision)
        {
            await AnalyzeRecoveryAsync();
        }
        else if (outcome.Kind != SyncOutcomeKind.Retryable)
        {
            // Eski uyarı kutusu asılı kalmasın; geçici hatada analiz korunur.
            ClearRecovery();
        }

        return outcome;
    }

    [RelayCommand]
    private async Task ResetConfigurationAsync()
    {
        MessageBoxResult confirmResult = MessageBox.Show(
            "Entegrasyon anahtarı silinecek ve yeni bir anahtar girmeniz istenecek. Bu cihazdaki veriler silinmez; yeni anahtarla ilk senkron tüm kayıtları sunucuyla yeniden eşler. Anahtar başka bir işletmeye aitse senkron durdurulur. Devam etmek istiyor musunuz?",
            "Senkronizasyonu Sıfırla",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirmResult != MessageBoxResult.Yes)
        {
            return;
        }

        // Cursors are reset before the key is cleared. If the reset fails, the key and all display
        // fields stay as they were.
        if (!await TryAsync(
                async () =>
                {
                    using var scope = App.Services.CreateScope();
                    await scope.ServiceProvider.GetRequiredService<TenantResetService>().ResetCursorsAsync();
                },
                "Senkronizasyon sıfırlanamadı (veritabanı hatası); anahtar ve veriler değişmedi. Ayrıntı günlükte."))
        {
            return;
        }

        // keepAsPrevious keeps the current key recoverable, which is why CanRestorePreviousKey is
        // recomputed afterwards.
        _syncConfigProvider.ClearSyncConfig(keepAsPrevious: true);
        // Display fields are reset directly rather than through LoadSettingsAsync. The recovery
        // panel and badge are left untouched.
        IsConfigured = false;
        ServerBaseUrl = "-";
        NewServerBaseUrl = SyncServerDefaults.ServerBaseUrl;
        KeyId = "-";
        NewKeyId = string.Empty;
        StatusMessage = string.Empty;
        IsEditingKey = true;
        CanRestorePreviousKey = _syncConfigProvider.GetPreviousSyncConfig() is not null;
    }

    [RelayCommand]
    private void CancelEditingKey()
    {
        // Without a configured key there is nothing to return to, so the editor stays open.
        if (!IsConfigured)
        {
            return;
        }

        IsEditingKey = false;
        NewKeyId = string.Empty;
        StatusMessage = string.Empty;
    }

    public async Task<bool> SaveAndSyncAsync(string secret)
    {
        // Returns true when the key stays stored and either synced, opened the recovery panel, or
        // could not be checked. It also returns true for a failed sync that needs a decision.
        // Validation errors, an unreachable server, rejected credentials, other sync failures and
        // exceptions return false. A blank server field falls back to the default URL; key and
        // secret are trimmed.
        string serverUrl = string.IsNullOrWhiteSpace(NewServerBaseUrl)
            ? SyncServerDefaults.ServerBaseUrl
            : NewServerBaseUrl.Trim();
        string keyId = NewKeyId.Trim();
        string normalizedSecret = secret.Trim();
        if (string.IsNullOrWhiteSpace(keyId) || string.IsNullOrWhiteSpace(normalizedSecret))
        {
            StatusMessage = "Lütfen tüm alanları doldurun.";
            IsStatusError = true;
            return false;
        }

        IsBusy = true;
        try
        {
            // Runs before the new config is written. Its scope is disposed before validation
            // starts.
            using (var guardScope = App.Services.CreateScope())
            {
                await guardScope.ServiceProvider.GetRequiredService<LocalDataRecoveryService>()
                    .BeginKeyEntryAsync();
            }

            // The config is stored before validation. An unreachable server leaves it stored,
            // while rejected credentials remove it without keeping a previous copy.
            _syncConfigProvider.SetSyncConfig(new SyncConfig
            {
                ServerBaseUrl = serverUrl,
                KeyId = keyId,
                Secret = normalizedSecret
            });

            StatusMessage = "Bağlantı kontrol ediliyor...";
            IsStatusError = false;

            // Internet kontrolünü yapalım
            await _connectivityService.CheckNowAsync();
            // Only updates the indicator; being offline does not stop the credential check.
            IsOnline = _connectivityService.IsOnline;

            SyncAuthOutcome authOutcome = await _syncApiClient.ValidateCredentialsAsync();
            if (authOutcome == SyncAuthOutcome.ServerUnreachable)
            {
                Log.Warning("Entegrasyon sunucusuna ulaşılamadı ({ServerUrl}).", serverUrl);
                StatusMessage = $"Sunucuya bağlanılamadı ({serverUrl}). Web API servisinin çalıştığından emin olun.";
                IsStatusError = true;
                return false;
            }

            if (authOutcome == SyncAuthOutcome.InvalidCredentials)
            {
                Log.Warning("Entegrasyon anahtarı doğrulanamadı (KeyId: {KeyId}).", keyId);
                StatusMessage = "Kimlik doğrulama başarısız oldu. Anahtar bilgilerini kontrol edin.";
                IsStatusError = true;

                // Hatalı bilgi kaydedilmez.
                _syncConfigProvider.ClearSyncConfig(keepAsPrevious: false);
                await ClearUnmeasuredAsync();
                return false;
            }

            // Sunucudaki işletme denetlenir; ayrılmışsa senkron durdurulur ve veriye
            // dokunulmaz, seçenek paneli açılır. Ölçülemezse veriyi güvende tutmak
            // için yine panel gösterilir.
            StatusMessage = "Sunucudaki işletme denetleniyor...";
            // AnalyzeRecoveryAsync also rebuilds the panel and returns the cached analysis.
            RecoveryAnalysis? analysis = await AnalyzeRecoveryAsync();
            if (analysis is null)
            {
                // LoadSettingsAsync resets _needsDecision from the tracker, so it is forced true
                // afterwards and the panel rebuilt. The fallback "could not check" panel then
                // appears.
                await LoadSettingsAsync();
                _needsDecision = true;
                ApplyRecoveryPanel();
                StatusMessage = "Anahtar kaydedildi, ancak sunucudaki işletme denetlenemedi. " +
                                "Bağlantı gelince \"Şimdi Senkronize Et\" ile yeniden deneyin.";
                IsStatusError = true;
                NewKeyId = string.Empty;
                return true;
            }

            if (analysis.Situation != RecoverySituation.None)
            {
                await LoadSettingsAsync();
                // Set after LoadSettingsAsync so the panel uses the analysis's tenant result
                // rather than the last outcome's.
                IsTenantMismatch = analysis.TenantChanged;
                ApplyRecoveryPanel();
                StatusMessage = RecoveryTitle + ": aşağıdan seçim yapın.";
                IsStatusError = false;
                NewKeyId = string.Empty;
                return true;
            }

            StatusMessage = "Senkronize ediliyor, bu birkaç dakika sürebilir...";
            SyncOutcome outcome = await _syncOrchestrator.RunAsync(waitIfRunning: true);
            ApplyOutcome(outcome);
            await LoadSettingsAsync();
            if (!outcome.IsSuccess)
            {
                Log.Warning("Senkronizasyon tamamlanamadı: {Kind} (KeyId: {KeyId}).", outcome.Kind, keyId);
                StatusMessage = $"{OutcomeText}: {outcome.Message}";
                IsStatusError = true;

                if (outcome.NeedsRecoveryDecision)
                {
                    await AnalyzeRecoveryAsync();
                }

                // True only when the failure needs a recovery decision, because the panel is then
                // open for the user to choose.
                return outcome.NeedsRecoveryDecision;
            }

            StatusMessage = SyncStatusTracker.BuildResultMessage(outcome, _status?.LastSuccessAt, _status?.ConsecutiveFailures ?? 1);
            IsStatusError = false;
            NewKeyId = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            // Catches anything, including failures after SetSyncConfig, so the new key may already
            // be stored at this point.
            Log.Error(ex, "Senkronizasyon ayarları güncellenirken hata oluştu.");
            StatusMessage = "Senkronizasyon ayarları kaydedilemedi (veritabanı ya da bağlantı hatası). Ayrıntı günlükte, yeniden deneyin.";
            IsStatusError = true;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Reddedilen anahtarın ardından bekleyen kurtarma kararını kaldırır;
    /// hata olursa yalnızca günlüğe yazılır.</summary>
    private async Task ClearUnmeasuredAsync()
    {
        // Swallowed so the rejected-key path still returns false with its own message.
        try
        {
            using var scope = App.Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<LocalDataRecoveryService>().ClearPendingDecisionAsync();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Bekleyen kurtarma kaydı kaldırılamadı.");
        }
    }
}
