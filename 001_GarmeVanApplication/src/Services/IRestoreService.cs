/*
 * Declares one restore call from a request to a result.
 */
using GarmeVan.Application.DTOs;

namespace GarmeVan.Application.Services;

public interface IRestoreService
{
    Task<RestoreResult> RestoreBackupAsync(RestoreRequest request, CancellationToken cancellationToken = default);
}
