/*
 * Gates Pro-only features. EnsurePro returns true for a Pro license. Otherwise it raises
 * PromptRequested with the feature name and description, and returns false.
 */
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.Services;

public sealed class UpgradePromptService : IUpgradePromptService
{
    private readonly ILicenseService _license;

    public UpgradePromptService(ILicenseService license)
    {
        _license = license;
    }

    public event EventHandler<UpgradePromptRequest>? PromptRequested;

    public void Request(string featureName, string? description = null)
    {
        // Request never checks the license. With no subscribers, nothing is shown.
        PromptRequested?.Invoke(this, new UpgradePromptRequest(featureName, description));
    }

    public bool EnsurePro(string featureName, string? description = null)
    {
        if (_license.IsPro)
            return true;

        Request(featureName, description);
        return false;
    }
}
