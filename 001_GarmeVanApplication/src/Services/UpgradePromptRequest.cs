namespace GarmeVan.Application.Services;

/// <summary>
/// Names a feature for an upgrade prompt, with optional description.
/// </summary>
public sealed record UpgradePromptRequest(
    string FeatureName,
    string? Description = null);
