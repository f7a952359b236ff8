/*
 * Records audit entries and reads them back through the shared GarmeVanDbContext. LogActionAsync
 * turns optional before and after objects into JSON text, builds an AuditLog row with a new id and
 * the UTC time, and saves it at once. GetLogsAsync returns the newest rows with their User loaded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Infrastructure.Persistence;

namespace GarmeVan.Infrastructure.Services
{
    public class AuditService : IAuditService
    {
        private readonly GarmeVanDbContext _context;

        public AuditService(GarmeVanDbContext context)
        {
            _context = context;
        }

        public async Task LogActionAsync(string actionType, string entityName, System.Guid? entityId, string description, object? oldValues = null, object? newValues = null, System.Guid? userId = null, CancellationToken cancellationToken = default)
        {
            // Objects are serialized with default System.Text.Json options; a null argument stays
            // null rather than becoming the JSON text "null".
            var oldJson = oldValues != null ? JsonSerializer.Serialize(oldValues) : null;
            var newJson = newValues != null ? JsonSerializer.Serialize(newValues) : null;

            var log = new AuditLog
            {
                Id = System.Guid.NewGuid(),
                UserId = userId,
                ActionType = actionType,
                EntityName = entityName,
                EntityId = entityId,
                Description = description,
                OldValuesJson = oldJson,
                NewValuesJson = newJson,
                CreatedAt = System.DateTimeOffset.UtcNow
            };

            _context.AuditLogs.Add(log);
            // Saving here commits the entry right away, together with any other pending changes
            // tracked by the same context.
            await _context.SaveChangesAsync(cancellationToken);
        }

        public async Task<List<AuditLog>> GetLogsAsync(int count = 100, CancellationToken cancellationToken = default)
        {
            // Rows are sorted by CreatedAt descending before Take, so count = 100 yields the 100
            // most recent entries rather than the first 100 inserted.
            return await _context.AuditLogs
                .Include(x => x.User)
                .OrderByDescending(x => x.CreatedAt)
                .Take(count)
                .ToListAsync(cancellationToken);
        }
    }
}
