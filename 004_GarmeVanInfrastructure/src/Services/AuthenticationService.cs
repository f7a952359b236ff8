/*
 * Manages the single local AppUser row that holds the app-lock settings: lock mode, PBKDF2 hash of
 * the password or PIN, failed-attempt lockout, auto-lock minutes and the startup-lock flag. Every
 * read-modify-write goes through GetCurrentUserAsync, which creates the row on first use and
 * otherwise reloads it from the database before changes are saved. ValidatePasswordOrPinAsync
 * checks an active lockout first, then the lock mode, then the hash. On a mismatch it calls
 * IncrementFailedLoginCountAsync, which sets a growing LockedUntil. The plain getters query
 * without tracking and fall back to defaults when no row exists.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Linq;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Infrastructure.Persistence;
using Serilog;

namespace GarmeVan.Infrastructure.Services
{
    public class AuthenticationService : IAuthenticationService
    {
        /// <summary>Username of the local AppUser row (the single-user lock works on it).</summary>
        public const string LocalUsername = "admin";
        private readonly GarmeVanDbContext _context;
        /// <summary>
        /// Salt length in bytes for new hashes; the salt is stored Base64-encoded next to the hash.
        /// </summary>
        private const int SaltSize = 16;
        /// <summary>
        /// Length in bytes of the derived key, used both when hashing and when re-deriving in
        /// VerifyPassword, so a stored hash of any other length never matches.
        /// </summary>
        private const int KeySize = 32;
        private static readonly HashAlgorithmName DefaultHashAlgorithm = HashAlgorithmName.SHA256;
        /// <summary>
        /// Iteration count written to new rows; verification uses the count stored on the row, so
        /// hashes made with other counts still verify.
        /// </summary>
        private const int DefaultIterations = 100_000;

        public AuthenticationService(GarmeVanDbContext context)
        {
            _context = context;
        }

        public async Task<bool> IsPasswordEnabledAsync(CancellationToken cancellationToken = default)
        {
            var mode = await GetLockModeAsync(cancellationToken);
            // Any stored mode other than "None" counts as enabled; with no user row
            // GetLockModeAsync yields "None", so this returns false.
            return mode != "None";
        }

        public async Task<bool> ValidatePasswordAsync(string password, CancellationToken cancellationToken = default)
        {
            return await ValidatePasswordOrPinAsync(password, cancellationToken);
        }

        public async Task SetPasswordAsync(string password, CancellationToken cancellationToken = default)
        {
            // Only null or empty selects "None"; a whitespace-only password passes "Password", but
            // SetLockModeAsync still clears the lock because it tests IsNullOrWhiteSpace.
            var mode = string.IsNullOrEmpty(password) ? "None" : "Password";
            await SetLockModeAsync(mode, password, cancellationToken);
        }

        public async Task<string> GetLockModeAsync(CancellationToken cancellationToken = default)
        {
            // Reads the first row without tracking; no row, or a null LockMode, gives "None".
            return await _context.AppUsers.AsNoTracking().Select(u => u.LockMode).FirstOrDefaultAsync(cancellationToken) ?? "None";
        }

        public async Task<bool> ValidatePasswordOrPinAsync(string input, CancellationToken cancellationToken = default)
        {
            var user = await _context.AppUsers.FirstOrDefaultAsync(cancellationToken);
            if (user == null)
            {
                // When no row exists, GetCurrentUserAsync inserts a default one with LockMode
                // "None", so the checks below always have a user.
                user = await GetCurrentUserAsync(cancellationToken);
            }
            else
            {
                try 
                { 
                    // Reloading copies the current column values from the database into the
                    // tracked entity, so the lockout and hash fields are not stale; if it throws,
                    // the in-memory values are used.
                    await _context.Entry(user).ReloadAsync(cancellationToken); 
                } 
                catch 
                { 
                    /* Veritabanından yenileme başarısızsa yerel durumu koru */ 
                }
            }

            // The lockout is checked before the mode, so even "None" mode is refused while
            // LockedUntil is in the future. Attempts made during a lock return false without
            // raising FailedLoginCount or extending the lock.
            if (user.LockedUntil.HasValue && user.LockedUntil.Value > DateTimeOffset.UtcNow)
            {
                Log.Warning("Kullanıcı hesap kilitli: {LockedUntil}", user.LockedUntil);
                return false; // Kilitli
            }

            if (user.LockMode == "None")
            {
                // With no lock configured, any input is accepted and the failed count and lockout
                // are cleared.
                await ResetFailedLoginCountAsync(cancellationToken);
                return true;
            }

            if (string.IsNullOrWhiteSpace(input)) return false;

            // Null stored values become empty strings so VerifyPassword gets non-null arguments;
            // an empty hash decodes to zero bytes and cannot equal the 32-byte derived key.
            var safeHash = user.PasswordHash ?? string.Empty;
            var safeSalt = user.PasswordSalt ?? string.Empty;

            // Input is trimmed here just as in SetLockModeAsync, so surrounding spaces never
            // decide a match; the row's own iteration count and algorithm label are used.
            var isValid = VerifyPassword(input.Trim(), safeHash, safeSalt, user.PasswordIterations, user.PasswordAlgorithm);

            if (isValid)
            {
                // Success clears the counter and lockout and stamps LastLoginAt in one save,
                // instead of calling ResetFailedLoginCountAsync.
                user.FailedLoginCount = 0;
                user.LockedUntil = null;
                user.LastLoginAt = DateTimeOffset.UtcNow;
                user.UpdatedAt = DateTimeOffset.UtcNow;
                _context.AppUsers.Update(user);
                await _context.SaveChangesAsync(cancellationToken);
                Log.Information("Kullanıcı doğrulaması başarılı.");
                return true;
            }

            // A mismatch goes through IncrementFailedLoginCountAsync, which reloads the row and
            // may set a lockout.
            await IncrementFailedLoginCountAsync(cancellationToken);
            Log.Warning("Kullanıcı doğrulaması başarısız. Girilen PIN/Parola uyuşmadı.");
            return false;
        }

        public async Task SetLockModeAsync(string lockMode, string input, CancellationToken cancellationToken = default)
        {
            var user = await GetCurrentUserAsync(cancellationToken);
            // "None" or a blank input clears the hash, salt and any lockout; PasswordAlgorithm and
            // PasswordIterations keep their old values.
            if (lockMode == "None" || string.IsNullOrWhiteSpace(input))
            {
                user.LockMode = "None";
                user.PasswordHash = null;
                user.PasswordSalt = null;
                user.FailedLoginCount = 0;
                user.LockedUntil = null;
            }
            else
            {
                // A fresh random salt is drawn on every call, so setting the same PIN twice stores
                // different hash and salt values.
                var (hash, salt) = HashPassword(input.Trim());
                user.LockMode = lockMode;
                user.PasswordHash = hash;
                user.PasswordSalt = salt;
                // The label ends in SHA256, matching DefaultHashAlgorithm, so VerifyPassword picks
                // SHA-256 for it.
                user.PasswordAlgorithm = "PBKDF2-SHA256";
                user.PasswordIterations = DefaultIterations;
                user.PasswordChangedAt = DateTimeOffset.UtcNow;
                user.FailedLoginCount = 0;
                user.LockedUntil = null;
            }
            user.UpdatedAt = DateTimeOffset.UtcNow;
            _context.AppUsers.Update(user);
            await _context.SaveChangesAsync(cancellationToken);
        }

        public async Task<AppUser> GetCurrentUserAsync(CancellationToken cancellationToken = default)
        {
            var user = await _context.AppUsers.FirstOrDefaultAsync(cancellationToken);
            if (user == null)
            {
                // First use creates the single row with LocalUsername, lock mode "None" and
                // IsActive set. It is saved at once, so later updates target a persisted entity.
                user = new AppUser
                {
                    Id = Guid.NewGuid(),
                    Username = LocalUsername,
                    DisplayName = "Yönetici",
                    LockMode = "None",
                    IsActive = true,
                    CreatedAt = DateTimeOffset.UtcNow
                };
                _context.AppUsers.Add(user);
                await _context.SaveChangesAsync(cancellationToken);
            }
            else
            {
                try 
                { 
                    // An existing row is refreshed from the database; errors are swallowed and the
                    // tracked values are returned unchanged.
                    await _context.Entry(user).ReloadAsync(cancellationToken); 
                } 
                catch 
                { 
                    /* Veritabanından yenileme başarısızsa yerel durumu koru */ 
                }
            }
            return user;
        }

        public async Task UpdateDisplayNameAsync(string displayName, CancellationToken cancellationToken = default)
        {
            var user = await GetCurrentUserAsync(cancellationToken);
            user.DisplayName = displayName;
            user.UpdatedAt = DateTimeOffset.UtcNow;
            _context.AppUsers.Update(user);
            await _context.SaveChangesAsync(cancellationToken);
        }

        public async Task<int> GetFailedLoginCountAsync(CancellationToken cancellationToken = default)
        {
            var user = await GetCurrentUserAsync(cancellationToken);
            return user.FailedLoginCount;
        }

        public async Task ResetFailedLoginCountAsync(CancellationToken cancellationToken = default)
        {
            var user = await GetCurrentUserAsync(cancellationToken);
            user.FailedLoginCount = 0;
            user.LockedUntil = null;
            user.UpdatedAt = DateTimeOffset.UtcNow;
            _context.AppUsers.Update(user);
            await _context.SaveChangesAsync(cancellationToken);
        }

        public async Task IncrementFailedLoginCountAsync(CancellationToken cancellationToken = default)
        {
            var user = await GetCurrentUserAsync(cancellationToken);
            user.FailedLoginCount++;
            // LastFailedLoginAt is recorded on every failure, whether or not a lockout follows.
            user.LastFailedLoginAt = DateTimeOffset.UtcNow;

            // Worked values: count 9 gives (4*30)+30 = 150 s, and the cap is reached at count 14
            // and above. Because failures during a lock do not reach here, the count grows by one
            // after each lock expires.
            if (user.FailedLoginCount >= 5)
            {
                // Progresif Kilit: 30 sn, 60 sn, 90 sn, 120 sn... Max 300 sn (5 dk)
                int lockDurationSeconds = Math.Min(((user.FailedLoginCount - 5) * 30) + 30, 300);
                // The window is measured from now, so each counted failure starts a new, longer
                // lock.
                user.LockedUntil = DateTimeOffset.UtcNow.AddSeconds(lockDurationSeconds);
            }

            user.UpdatedAt = DateTimeOffset.UtcNow;
            _context.AppUsers.Update(user);
            await _context.SaveChangesAsync(cancellationToken);
        }

        public async Task SetLockoutDurationAsync(int seconds, CancellationToken cancellationToken = default)
        {
            var user = await GetCurrentUserAsync(cancellationToken);
            // Sets an explicit lockout from now without touching FailedLoginCount; zero or a
            // negative value gives a time that is not in the future, which
            // ValidatePasswordOrPinAsync treats as unlocked.
            user.LockedUntil = DateTimeOffset.UtcNow.AddSeconds(seconds);
            _context.AppUsers.Update(user);
            await _context.SaveChangesAsync(cancellationToken);
        }

        public async Task<DateTimeOffset?> GetLockedUntilAsync(CancellationToken cancellationToken = default)
        {
            // Returns null both when no row exists and when no lockout is stored; a past value is
            // returned as is and is not cleared here.
            return await _context.AppUsers.AsNoTracking().Select(u => u.LockedUntil).FirstOrDefaultAsync(cancellationToken);
        }

        public async Task<int> GetAutoLockMinutesAsync(CancellationToken cancellationToken = default)
        {
            // Without a row this returns 0, the default for int.
            return await _context.AppUsers.AsNoTracking().Select(u => u.AutoLockMinutes).FirstOrDefaultAsync(cancellationToken);
        }

        public async Task SetAutoLockMinutesAsync(int minutes, CancellationToken cancellationToken = default)
        {
            var user = await GetCurrentUserAsync(cancellationToken);
            user.AutoLockMinutes = minutes;
            user.UpdatedAt = DateTimeOffset.UtcNow;
            _context.AppUsers.Update(user);
            await _context.SaveChangesAsync(cancellationToken);
        }

        public async Task<bool> GetRequireLockAtStartupAsync(CancellationToken cancellationToken = default)
        {
            // Without a row this returns false.
            return await _context.AppUsers.AsNoTracking().Select(u => u.RequireLockAtStartup).FirstOrDefaultAsync(cancellationToken);
        }

        public async Task SetRequireLockAtStartupAsync(bool require, CancellationToken cancellationToken = default)
        {
            var user = await GetCurrentUserAsync(cancellationToken);
            user.RequireLockAtStartup = require;
            user.UpdatedAt = DateTimeOffset.UtcNow;
            _context.AppUsers.Update(user);
            await _context.SaveChangesAsync(cancellationToken);
        }

        private static (string Hash, string Salt) HashPassword(string password)
        {
            // The salt comes from the cryptographic random generator; both outputs are Base64
            // strings so they fit text columns.
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, DefaultIterations, DefaultHashAlgorithm, KeySize);
            return (Convert.ToBase64String(hash), Convert.ToBase64String(salt));
        }

        private static bool VerifyPassword(string password, string hash, string salt, int iterations, string algorithm)
        {
            try
            {
                var saltBytes = Convert.FromBase64String(salt);
                var hashBytes = Convert.FromBase64String(hash);

                // Only a label ending in SHA512, in any case, selects SHA-512; every other label
                // selects SHA-256. A null label throws and is caught below as a failed match.
                var hashAlgorithm = algorithm.EndsWith("SHA512", StringComparison.OrdinalIgnoreCase)
                    ? HashAlgorithmName.SHA512
                    : HashAlgorithmName.SHA256;

                var hashToCompare = Rfc2898DeriveBytes.Pbkdf2(password, saltBytes, iterations, hashAlgorithm, KeySize);
                // FixedTimeEquals takes the same time wherever the bytes differ, and returns false
                // when the lengths differ.
                return CryptographicOperations.FixedTimeEquals(hashBytes, hashToCompare);
            }
            catch
            {
                // Malformed Base64, a null algorithm, or an invalid iteration count such as 0 all
                // end here as a non-match instead of an exception.
                return false;
            }
        }
    }
}
