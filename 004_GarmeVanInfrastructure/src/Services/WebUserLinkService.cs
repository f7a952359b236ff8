/*
 * Links local AppUser records one-to-one to web-user snapshots, either automatically by matching
 * names or manually. The set of AppUser ids excluded from automatic linking is stored as a
 * comma-separated GUID list in a setting. UnlinkAsync adds an id to that set and LinkAsync removes
 * it. Changes go through the injected DbContext, and the link is saved before the setting is
 * updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Infrastructure.Persistence;
using Serilog;

namespace GarmeVan.Infrastructure.Services;

public class WebUserLinkService : IWebUserLinkService
{
    private readonly GarmeVanDbContext _context;
    private readonly ISettingsService _settingsService;

    /// <summary>
    /// Setting key for the comma-separated list of AppUser ids that AutoLinkAsync skips.
    /// </summary>
    private const string OptOutSettingKey = "WebUserAutoLinkOptOut";

    public WebUserLinkService(GarmeVanDbContext context, ISettingsService settingsService)
    {
        _context = context;
        _settingsService = settingsService;
    }

    public async Task<int> AutoLinkAsync(CancellationToken cancellationToken = default)
    {
        var optOut = await LoadOptOutAsync(cancellationToken);

        // All AppUsers are loaded as tracked entities. WebUserId values assigned later are
        // therefore written by the single SaveChangesAsync at the end.
        var appUsers = await _context.AppUsers.ToListAsync(cancellationToken);
        var candidates = appUsers
            .Where(u => u.WebUserId == null && !optOut.Contains(u.Id) && !string.IsNullOrWhiteSpace(u.Username))
            .ToList();
        if (candidates.Count == 0) return 0;

        // Halihazırda bir AppUser'a bağlı olan web kullanıcıları.
        var alreadyLinked = appUsers.Where(u => u.WebUserId != null).Select(u => u.WebUserId!.Value).ToHashSet();

        // Sitedeki aktif (silinmemiş, pasif olmayan) web kullanıcılarının snapshot'ı.
        var snapshots = await _context.WebUserSnapshots.AsNoTracking()
            .Where(s => !s.IsDeleted && s.IsActive)
            .Select(s => new { s.Id, s.UserName, s.Email })
            .ToListAsync(cancellationToken);

        // Tam eşleşme: AppUser.Username == WebUserSnapshot.UserName ya da WebUserSnapshot.Email,
        // ikisi de büyük/küçük harf duyarsız ve kırpılmış halde. Muğlaklık kaçınma kuralı.
        var proposed = new List<(AppUser User, Guid WebUserId)>();
        // Matching runs in memory against the snapshot list. A snapshot that matches on both
        // UserName and Email counts only once because of Distinct.
        foreach (var user in candidates)
        {
            var key = user.Username.Trim();
            var matchIds = snapshots
                .Where(s =>
                    string.Equals(s.UserName?.Trim(), key, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s.Email?.Trim(), key, StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Id)
                .Distinct()
                .ToList();

            // No match skips silently, and several matches are logged and skipped. For example,
            // username "ali" matching one snapshot's UserName and another snapshot's Email yields
            // two ids, so no link is made.
            if (matchIds.Count != 1)
            {
                if (matchIds.Count > 1)
                {
                    Log.Warning("AppUser {AppUserId} için {Count} web kullanıcısı eşleşti; belirsiz olduğundan otomatik bağlanmadı.", user.Id, matchIds.Count);
                }
                continue;
            }

            // Başka bir AppUser zaten bu web kullanıcısına bağlıysa atla (1:1 kuralı).
            if (alreadyLinked.Contains(matchIds[0]))
            {
                Log.Information("AppUser {AppUserId} için eşleşen web kullanıcısı {WebUserId} başka bir AppUser'a bağlı; atlandı.", user.Id, matchIds[0]);
                continue;
            }

            proposed.Add((user, matchIds[0]));
        }

        var linkedCount = 0;
        // Second pass for candidates that each matched uniquely but chose the same web user. For
        // example, one AppUser matching by email and another by username both propose one id, so
        // neither is linked.
        foreach (var group in proposed.GroupBy(p => p.WebUserId))
        {
            if (group.Count() > 1)
            {
                // Aynı anda birden çok AppUser aynı web kullanıcısına eşleşti — hiçbiri bağlanmaz.
                Log.Warning("Web kullanıcısı {WebUserId} birden çok AppUser ile eşleşti; hiçbiri otomatik bağlanmadı.", group.Key);
                continue;
            }

            var (user, webUserId) = group.Single();
            user.WebUserId = webUserId;
            linkedCount++;
            Log.Information("AppUser {AppUserId} web kullanıcısı {WebUserId} ile otomatik bağlandı.", user.Id, webUserId);
        }

        // Saves only when at least one link was set. The return value is the number of AppUsers
        // linked in this run.
        if (linkedCount > 0)
        {
            await _context.SaveChangesAsync(cancellationToken);
        }

        return linkedCount;
    }

    public async Task<bool> LinkAsync(Guid appUserId, Guid webUserId, CancellationToken cancellationToken = default)
    {
        var user = await _context.AppUsers.FirstOrDefaultAsync(u => u.Id == appUserId, cancellationToken);
        if (user == null) return false;

        // Only non-deleted snapshots are checked here. Unlike AutoLinkAsync, an inactive snapshot
        // can still be linked manually.
        var snapshotExists = await _context.WebUserSnapshots.AsNoTracking()
            .AnyAsync(s => s.Id == webUserId && !s.IsDeleted, cancellationToken);
        if (!snapshotExists) return false;

        // 1:1 kuralı: bağlanacak web kullanıcısı başka bir AppUser'a bağlı olamaz.
        var taken = await _context.AppUsers.AsNoTracking()
            .AnyAsync(u => u.WebUserId == webUserId && u.Id != appUserId, cancellationToken);
        // The user's own id is excluded from this check, so re-linking an AppUser to its current
        // web user succeeds.
        if (taken) return false;

        user.WebUserId = webUserId;
        await _context.SaveChangesAsync(cancellationToken);

        // The opt-out update runs after the link is saved. It writes the setting only when the id
        // was actually present in the set.
        var optOut = await LoadOptOutAsync(cancellationToken);
        if (optOut.Remove(appUserId))
        {
            await SaveOptOutAsync(optOut, cancellationToken);
        }

        Log.Information("AppUser {AppUserId} web kullanıcısı {WebUserId} ile elle bağlandı.", appUserId, webUserId);
        return true;
    }

    public async Task<bool> UnlinkAsync(Guid appUserId, CancellationToken cancellationToken = default)
    {
        var user = await _context.AppUsers.FirstOrDefaultAsync(u => u.Id == appUserId, cancellationToken);
        if (user == null) return false;

        var previous = user.WebUserId;
        // With no existing link nothing is saved. The id is still added to the opt-out set and
        // true is returned, so future automatic linking is blocked either way.
        if (previous != null)
        {
            user.WebUserId = null;
            await _context.SaveChangesAsync(cancellationToken);
        }

        var optOut = await LoadOptOutAsync(cancellationToken);
        if (optOut.Add(appUserId))
        {
            await SaveOptOutAsync(optOut, cancellationToken);
        }

        Log.Information("AppUser {AppUserId} web bağı elle kaldırıldı (önceki: {WebUserId}).", appUserId, previous);
        return true;
    }

    /// <summary>
    /// Unparseable entries are ignored and duplicates collapse into the set. A missing or blank
    /// setting yields an empty set.
    /// </summary>
    private async Task<HashSet<Guid>> LoadOptOutAsync(CancellationToken cancellationToken)
    {
        var raw = await _settingsService.GetSettingAsync(OptOutSettingKey, cancellationToken);
        var ids = new HashSet<Guid>();
        if (string.IsNullOrWhiteSpace(raw)) return ids;

        foreach (var part in raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (Guid.TryParse(part, out var id)) ids.Add(id);
        }

        return ids;
    }

    /// <summary>
    /// An empty set writes null instead of an empty string. Ids are stored unencrypted in HashSet
    /// enumeration order.
    /// </summary>
    private Task SaveOptOutAsync(HashSet<Guid> ids, CancellationToken cancellationToken)
        => _settingsService.SetSettingAsync(OptOutSettingKey, ids.Count == 0 ? null : string.Join(',', ids), encrypt: false, cancellationToken);
}
