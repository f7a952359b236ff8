/*
 * Represents a license status lookup as one of three outcomes; only Ok carries a DTO, and the two
 * failure kinds are shared instances with a null Dto.
 */
using GarmeVan.Sync.Dtos;

namespace GarmeVan.Sync.Api;

public sealed record LicenseStatusResult
{
    public static readonly LicenseStatusResult Unauthorized = new(ResultKind.Unauthorized, null);
    public static readonly LicenseStatusResult Unreachable = new(ResultKind.Unreachable, null);

    /// <summary>
    /// Private, so Kind and Dto always stay paired.
    /// </summary>
    private LicenseStatusResult(ResultKind kind, LicenseStatusSyncDto? dto)
    {
        Kind = kind;
        Dto = dto;
    }

    public ResultKind Kind { get; }

    public LicenseStatusSyncDto? Dto { get; }

    public static LicenseStatusResult Ok(LicenseStatusSyncDto dto) => new(ResultKind.Ok, dto);

    public enum ResultKind
    {
        Ok,
        Unauthorized,
        Unreachable
    }
}
