/*
 * Relays activity reports as an OnUserActivity event. The lock service subscribes to it to reset
 * its idle clock.
 */
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.Services;

public class UserActivityService : IUserActivityService
{
    public event EventHandler? OnUserActivity;

    public void ReportActivity()
    {
        OnUserActivity?.Invoke(this, EventArgs.Empty);
    }
}
