/*
 * A local login user with a name, password hash data, lockout counters, lock options and an
 * optional link to a web user. It implements none of the sync interfaces, so it carries no server
 * version or pending-push flag.
 */
using GarmeVan.Domain.Entities.Base;

namespace GarmeVan.Domain.Entities;

public class AppUser : BaseEntity
{
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? PasswordHash { get; set; }
    public string? PasswordSalt { get; set; }
    public string? PasswordAlgorithm { get; set; }
    public int PasswordIterations { get; set; }
    public DateTimeOffset? PasswordChangedAt { get; set; }
    public string LockMode { get; set; } = string.Empty;
    public int FailedLoginCount { get; set; }
    public DateTimeOffset? LastFailedLoginAt { get; set; }
    public DateTimeOffset? LockedUntil { get; set; }
    public DateTimeOffset? LastLoginAt { get; set; }
    public int AutoLockMinutes { get; set; }
    public bool RequireLockAtStartup { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// IsDeleted sits beside the inherited RowStatus and DeletedAt; this class does not tie them
    /// together.
    /// </summary>
    public bool IsDeleted { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public Guid? WebUserId { get; set; }
}
