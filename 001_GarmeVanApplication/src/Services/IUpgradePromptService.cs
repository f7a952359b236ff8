namespace GarmeVan.Application.Services;

/// <summary>
/// Pro sürüme yükseltme isteği.
/// </summary>
public sealed record UpgradePromptRequest(string FeatureName, string? Description);

/// <summary>
/// Pro licence checks together with the upgrade prompt.
/// </summary>
public interface IUpgradePromptService
{
    /// <summary>
    /// Pro özelliği için lisansı denetler.
    /// </summary>
    bool EnsurePro(string featureName, string? description = null);

    event EventHandler<UpgradePromptRequest>? PromptRequested;

    /// <summary>
    /// Raises PromptRequested for the named feature.
    /// </summary>
    void Request(string featureName, string? description = null);
}
