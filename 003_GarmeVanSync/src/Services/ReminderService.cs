/*
 * Sends WhatsApp and SMS reminders through the sync API client and keeps a local copy of the
 * notification history in the database. Each successful send triggers RefreshLogsAsync, which asks
 * the server for log rows newer than the newest local one. It inserts only those rows that are new
 * and belong to a customer already stored locally. The read methods query only that local table,
 * so they show what the last refresh brought in. Refresh failures are logged rather than thrown,
 * so a send still returns its id even when the history could not be updated.
 */
using Serilog;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarmeVan.Application.DTOs;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Domain.Enums;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Sync.Api;
using GarmeVan.Sync.Dtos;

namespace GarmeVan.Sync.Services;

public class ReminderService : IReminderService
{
    private readonly GarmeVanDbContext _context;
    private readonly ISyncApiClient _apiClient;

    public ReminderService(GarmeVanDbContext context, ISyncApiClient apiClient)
    {
        _context = context;
        _apiClient = apiClient;
    }

    public async Task<NotificationCapabilitiesResult?> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
    {
        var capabilities = await _apiClient.GetNotificationCapabilitiesAsync(cancellationToken);
        
        // A null from the API client is passed on as null instead of as an empty result.
        if (capabilities is null) return null;
        
        return new NotificationCapabilitiesResult
        {
            WhatsAppEnabled = capabilities.WhatsAppEnabled,
            SmsEnabled = capabilities.SmsEnabled
        };
    }

    public async Task<Guid?> SendWhatsAppAsync(Guid customerId, NotificationMessageType messageType, decimal? amount, DateOnly? dueDate, CancellationToken cancellationToken = default)
    {
        var result = await _apiClient.SendWhatsAppAsync(customerId, messageType, amount, dueDate, cancellationToken);
        
        // Refresh runs only when the API returned an id; a null result skips it.
        if (result.HasValue)
        {
            await RefreshLogsAsync(cancellationToken);
        }
        
        return result;
    }

    public async Task<Guid?> SendSmsAsync(Guid customerId, NotificationMessageType messageType, decimal? amount, DateOnly? dueDate, CancellationToken cancellationToken = default)
    {
        var result = await _apiClient.SendSmsAsync(customerId, messageType, amount, dueDate, cancellationToken);
        
        if (result.HasValue)
        {
            await RefreshLogsAsync(cancellationToken);
        }
        
        return result;
    }

    public async Task<List<NotificationLog>> GetLogsForCustomerAsync(Guid customerId, CancellationToken cancellationToken = default)
    {
        return await _context.NotificationLogs
            .AsNoTracking()
            .Where(x => x.CustomerId == customerId)
            .OrderByDescending(x => x.SentAt)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Unlike the per-customer query, this one also loads each row's Customer, newest first and
    /// without tracking.
    /// </summary>
    public async Task<List<NotificationLog>> GetAllLogsAsync(CancellationToken cancellationToken = default)
    {
        return await _context.NotificationLogs
            .AsNoTracking()
            .Include(x => x.Customer)
            .OrderByDescending(x => x.SentAt)
            .ToListAsync(cancellationToken);
    }

    public async Task RefreshLogsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Yerelde en son kaydedilen bildirim geçmişinden sonraki kayıtlar sunucudan çekilir.
            var lastSync = await _context.NotificationLogs
                .AsNoTracking()
                .OrderByDescending(x => x.SentAt)
                .Select(x => (System.DateTimeOffset?)x.SentAt)
                .FirstOrDefaultAsync(cancellationToken);

            // With an empty table lastSync is null, and it is passed to the server as null.
            var remoteLogs = await _apiClient.PullNotificationLogsAsync(lastSync, cancellationToken);
            if (remoteLogs.Count == 0) return;

            // Yalnız yerelde mevcut olan müşterilere ait satırlar içe aktarılır.
            var remoteIds = remoteLogs.Select(x => x.Id).ToList();
            // Rows whose Id is already stored are dropped, so a row sent again does not cause a
            // duplicate-key failure on save.
            var existingIds = await _context.NotificationLogs
                .Where(x => remoteIds.Contains(x.Id))
                .Select(x => x.Id)
                .ToHashSetAsync(cancellationToken);

            var localCustomerIds = await _context.Customers
                .Where(c => remoteLogs.Select(r => r.CustomerId).Contains(c.Id))
                .Select(c => c.Id)
                .ToHashSetAsync(cancellationToken);

            var newLogs = remoteLogs
                .Where(dto => !existingIds.Contains(dto.Id));

            var skipped = 0;
            // Example: 5 remote rows, with 1 already stored and 1 for an unknown customer, give 3
            // added rows and skipped = 1; already-stored rows are not counted as skipped.
            foreach (var dto in newLogs)
            {
                if (!localCustomerIds.Contains(dto.CustomerId))
                {
                    skipped++;
                    continue;
                }

                // Enum values are mapped by their integer value, so a value carries over correctly
                // only if both enums use the same number for it.
                _context.NotificationLogs.Add(new NotificationLog
                {
                    Id = dto.Id,
                    CustomerId = dto.CustomerId,
                    Channel = (NotificationChannel)(int)dto.Channel,
                    MessageType = (NotificationMessageType)(int)dto.MessageType,
                    PhoneNumber = dto.PhoneNumber,
                    Message = dto.Message,
                    Status = (NotificationStatus)(int)dto.Status,
                    ErrorMessage = dto.ErrorMessage,
                    SentAt = dto.SentAt
                });
            }

            if (skipped > 0)
            {
                Log.Information("{SkippedCount} bildirim geçmişi satırı, henüz yerelde olmayan müşterilere ait olduğu için atlandı.", skipped);
            }

            // One save for the whole batch: if it fails, none of the new rows are kept. The rows come
            // from the server, so they are saved as sync-applied, not as local changes.
            using (_context.BeginSyncApply())
                await _context.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Any failure, from the query, the server call, the save or a cancellation, is logged
            // and swallowed, so callers never see an exception from here.
            Log.Warning(ex, "Bildirim geçmişi yerel tabloya senkronize edilemedi.");
        }
    }
}
