/*
 * Declares the authentication contract: password and lock-mode checks, the current user's profile,
 * a failed-login counter with lockout timing, and auto-lock settings. Every member is asynchronous
 * and takes an optional cancellation token.
 */
using GarmeVan.Domain.Entities;

namespace GarmeVan.Application.Services;

public interface IAuthenticationService
{
    Task<bool> IsPasswordEnabledAsync(CancellationToken cancellationToken = default);
    Task<bool> ValidatePasswordAsync(string password, CancellationToken cancellationToken = default);
    Task SetPasswordAsync(string password, CancellationToken cancellationToken = default);
    Task<string> GetLockModeAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the user's input as one string; SetLockModeAsync pairs such an input with a lock mode
    /// string of the same type that GetLockModeAsync returns.
    /// </summary>
    Task<bool> ValidatePasswordOrPinAsync(string input, CancellationToken cancellationToken = default);
    Task SetLockModeAsync(string lockMode, string input, CancellationToken cancellationToken = default);
    Task<AppUser> GetCurrentUserAsync(CancellationToken cancellationToken = default);
    Task UpdateDisplayNameAsync(string displayName, CancellationToken cancellationToken = default);

    // Brute-force koruması
    Task<int> GetFailedLoginCountAsync(CancellationToken cancellationToken = default);
    Task ResetFailedLoginCountAsync(CancellationToken cancellationToken = default);
    Task IncrementFailedLoginCountAsync(CancellationToken cancellationToken = default);
    Task SetLockoutDurationAsync(int seconds, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a nullable DateTimeOffset, so callers must handle the null case when no lockout end
    /// is given.
    /// </summary>
    Task<DateTimeOffset?> GetLockedUntilAsync(CancellationToken cancellationToken = default);
    // Otomatik kilit
    Task<int> GetAutoLockMinutesAsync(CancellationToken cancellationToken = default);
    Task SetAutoLockMinutesAsync(int minutes, CancellationToken cancellationToken = default);
    Task<bool> GetRequireLockAtStartupAsync(CancellationToken cancellationToken = default);
    Task SetRequireLockAtStartupAsync(bool require, CancellationToken cancellationToken = default);
}
