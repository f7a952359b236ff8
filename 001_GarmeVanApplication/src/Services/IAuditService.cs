/*
 * Contract for writing audit entries with optional old and new values and user, and for reading a
 * list of logs whose count defaults to 100.
 */
using GarmeVan.Domain.Entities;

namespace GarmeVan.Application.Services;

public interface IAuditService
{
    Task LogActionAsync(
        string actionType,
        string entityName,
        Guid? entityId,
        string description,
        object? oldValues = null,
        object? newValues = null,
        Guid? userId = null,
        CancellationToken cancellationToken = default);

    Task<List<AuditLog>> GetLogsAsync(
        int count = 100,
        CancellationToken cancellationToken = default);
}
