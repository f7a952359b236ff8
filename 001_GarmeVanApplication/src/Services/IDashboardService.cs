using GarmeVan.Application.DTOs;

namespace GarmeVan.Application.Services;

/// <summary>
/// Dashboard figures and trend chart data.
/// </summary>
public interface IDashboardService
{
    Task<DashboardMetricsDto> GetMetricsAsync(CancellationToken cancellationToken = default);

    /// <summary>Dashboard eğilim grafiği: son <paramref name="days"/> günlük satış / tahsilat / gider toplamları.</summary>
    Task<List<DashboardTrendPoint>> GetTrendAsync(int days = 30, CancellationToken cancellationToken = default);
}
