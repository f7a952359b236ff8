namespace GarmeVan.Application.Services;

/// <summary>
/// Global kullanıcı aktivite izleme.
/// </summary>
public interface IUserActivityService
{
    /// <summary>
    /// Call this on user input so auto-lock timers can restart.
    /// </summary>
    void ReportActivity();

    event EventHandler? OnUserActivity;
}
