/*
 * Locks the application after a period of user inactivity and announces lock changes to the UI. A
 * DispatcherTimer ticks every five seconds. On each tick that is not skipped, it reads the lock
 * mode and the auto-lock minutes from a freshly scoped authentication service. It locks once the
 * idle time reaches that limit. Activity reports reset the idle clock, and InitializeAsync must
 * run before any of this happens. Lock and Unlock raise LockStateChanged through the dispatcher.
 */
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using GarmeVan.Application.Services;
using GarmeVan.Application.Common;
using Serilog;

namespace GarmeVan.Desktop.Services;

public class ApplicationLockService : IApplicationLockService
{
    private readonly IUserActivityService _activityService;
    private readonly DispatcherTimer _timer;
    private DateTime _lastActivityTime;
    /// <summary>
    /// Prevents overlapping checks: the tick handler awaits the auth service, and the timer can
    /// fire again before that await returns.
    /// </summary>
    private bool _isTimerTickRunning;

    public bool IsLocked { get; private set; }

    public ApplicationLockService(IUserActivityService activityService)
    {
        _activityService = activityService;
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        _timer.Tick += Timer_Tick;
    }

    public Task InitializeAsync()
    {
        _activityService.OnUserActivity += (s, e) => ResetActivityTimer();
        // Resetting before Start makes the first idle measurement begin now rather than at the
        // default DateTime.
        ResetActivityTimer();
        _timer.Start();
        return Task.CompletedTask;
    }

    public void ResetActivityTimer()
    {
        _lastActivityTime = DateTime.Now;
    }

    public event Action<bool>? LockStateChanged;

    public void Lock()
    {
        // Does nothing when already locked or while a backup or restore runs, so the log, audit
        // and event happen once per lock.
        if (IsLocked || ApplicationLockState.IsBackupOrRestoreRunning) return;
        IsLocked = true;
        Log.Information("Uygulama kilitlendi.");
        // The audit write is not awaited. Any failure in it is only logged as a warning.
        _ = LogLockAuditAsync();
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            LockStateChanged?.Invoke(true);
        });
    }

    private static async Task LogLockAuditAsync()
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var auditService = scope.ServiceProvider.GetRequiredService<IAuditService>();
            await auditService.LogActionAsync(
                "LockTriggered",
                "AppUser",
                Guid.Empty,
                "Uygulama kilitlendi.");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Kilit audit kaydı yazılamadı.");
        }
    }

    public void Unlock()
    {
        IsLocked = false;
        // Without this reset, the next tick would still see the old idle time and lock again at
        // once.
        ResetActivityTimer();
        Log.Information("Uygulama kilidi açıldı.");
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            LockStateChanged?.Invoke(false);
        });
    }

    private async void Timer_Tick(object? sender, EventArgs e)
    {
        if (_isTimerTickRunning || IsLocked || ApplicationLockState.IsBackupOrRestoreRunning) return;
        _isTimerTickRunning = true;

        try
        {
            using var scope = App.Services.CreateScope();
            var authService = scope.ServiceProvider.GetRequiredService<IAuthenticationService>();
            var lockMode = await authService.GetLockModeAsync();
            if (lockMode == "None") return;

            int autoLockMinutes = await authService.GetAutoLockMinutesAsync();
            if (autoLockMinutes <= 0) return;

            var timeSinceLastActivity = DateTime.Now - _lastActivityTime;
            // Example: with 5 minutes configured and the last activity 5 min 3 s ago, TotalMinutes
            // is 5.05, so the app locks. Because of the tick interval, locking can trail the limit
            // by about five seconds plus the await time.
            if (timeSinceLastActivity.TotalMinutes >= autoLockMinutes)
            {
                Lock();
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Otomatik kilit denetimi sırasında hata oluştu.");
        }
        finally
        {
            _isTimerTickRunning = false;
        }
    }
}
