/*
 * Converts between instants and Istanbul calendar days, using a zone resolved once when the type
 * is initialized.
 */
namespace GarmeVan.Application.Common;

public static class IstanbulTime
{
    public static readonly TimeZoneInfo Zone = Resolve();

    /// <summary>
    /// Tries the IANA id and then the Windows id, so the lookup works on either zone database. If
    /// both fail, it uses a fixed UTC+3 zone with no daylight-saving rules.
    /// </summary>
    private static TimeZoneInfo Resolve()
    {
        foreach (var id in new[] { "Europe/Istanbul", "Turkey Standard Time" })
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
            }
            catch (InvalidTimeZoneException)
            {
            }
        }

        return TimeZoneInfo.CreateCustomTimeZone("Istanbul+03", TimeSpan.FromHours(3), "Istanbul", "Istanbul");
    }

    /// <summary>
    /// The instant is shifted to Istanbul time before its date is taken, so 22:30 UTC, which is
    /// 01:30 at +03:00, counts as the next day.
    /// </summary>
    public static DateOnly DayOf(DateTimeOffset instant) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(instant, Zone).DateTime);

    public static DateTimeOffset MidnightOf(DateOnly day) =>
        new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), Zone.GetUtcOffset(day.ToDateTime(TimeOnly.MinValue)));

    public static DateOnly Today() => DayOf(DateTimeOffset.UtcNow);
}
