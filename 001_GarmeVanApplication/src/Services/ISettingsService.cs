/*
 * Declares key-based setting access in string and generic forms, plus business profile loading and
 * saving.
 */
using GarmeVan.Domain.Entities;

namespace GarmeVan.Application.Services;

public interface ISettingsService
{
    Task<string?> GetSettingAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// The setter takes a nullable value and an encrypt flag defaulting to false; the getters take
    /// no such flag.
    /// </summary>
    Task SetSettingAsync(string key, string? value, bool encrypt = false, CancellationToken cancellationToken = default);
    Task<T?> GetSettingAsync<T>(string key, CancellationToken cancellationToken = default);
    Task SetSettingAsync<T>(string key, T value, bool encrypt = false, CancellationToken cancellationToken = default);
    Task<BusinessProfile?> GetBusinessProfileAsync(CancellationToken cancellationToken = default);
    Task SaveBusinessProfileAsync(BusinessProfile profile, CancellationToken cancellationToken = default);
}
