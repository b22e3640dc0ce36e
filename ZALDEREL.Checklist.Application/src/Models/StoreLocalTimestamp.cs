/*
 * Converts between a UTC instant with a separate offset in minutes and a store-local
 * DateTimeOffset, and validates such offsets. GetOffsetMinutes yields the offset stored next to
 * the UTC value, and Restore rebuilds the local timestamp from the two.
 */
namespace ZALDEREL.Checklist.Application.Models;

public static class StoreLocalTimestamp
{
    public const int MinimumOffsetMinutes = -840;
    public const int MaximumOffsetMinutes = 840;

    public static short GetOffsetMinutes(DateTimeOffset value)
    {
        // DateTimeOffset offsets stay within ±14 hours, so the checked cast fits a short.
        return checked((short)value.Offset.TotalMinutes);
    }

    public static DateTimeOffset? Restore(DateTime? utcValue, short? offsetMinutes)
    {
        if (utcValue is null)
        {
            return null;
        }

        // Forcing UTC kind keeps new DateTimeOffset from applying the machine's local offset; for
        // example, 10:00 UTC with offset 120 restores as 12:00+02:00.
        var utc = DateTime.SpecifyKind(utcValue.Value, DateTimeKind.Utc);
        var offset = TimeSpan.FromMinutes(offsetMinutes ?? 0);
        return new DateTimeOffset(utc).ToOffset(offset);
    }

    public static bool IsValidOffset(short? offsetMinutes)
    {
        // Null passes, and ±840 minutes matches DateTimeOffset's ±14-hour limit.
        return offsetMinutes is null
            || offsetMinutes is >= MinimumOffsetMinutes and <= MaximumOffsetMinutes;
    }
}
