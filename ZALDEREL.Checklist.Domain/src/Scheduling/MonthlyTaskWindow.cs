/*
 * Finds the monthly cycle that contains a work date. A cycle starts on the scheduled day of a
 * month, lasts windowDays days and may run into the next month. TryGetCycle rejects a day outside
 * 1–31 or a window outside 1–28. It then asks TryCreateCycle for the cycle of the work date's
 * month and then for the one of the month before. A month shorter than the day, such as day 31 in
 * April, has no cycle; the code never falls back to the month's last day.
 */
namespace ZALDEREL.Checklist.Domain.Scheduling;

public static class MonthlyTaskWindow
{
    public const int MinimumDays = 1;
    public const int MaximumDays = 28;

    public static bool TryGetCycle(
        DateOnly workDate,
        int? scheduledDayOfMonth,
        int windowDays,
        out DateOnly cycleStart,
        out DateOnly cycleEnd)
    {
        cycleStart = default;
        cycleEnd = default;
        if (scheduledDayOfMonth is null or < 1 or > 31 || windowDays is < MinimumDays or > MaximumDays)
        {
            return false;
        }

        var currentMonth = new DateOnly(workDate.Year, workDate.Month, 1);
        if (TryCreateCycle(currentMonth, scheduledDayOfMonth.Value, windowDays, out var currentStart, out var currentEnd)
            && workDate >= currentStart
            && workDate <= currentEnd)
        {
            cycleStart = currentStart;
            cycleEnd = currentEnd;
            return true;
        }

        // One earlier month is enough because a cycle ends at most 27 days after its start, while
        // reaching two months ahead takes at least 28. Example: day 25, window 10, work date 3 May
        // misses 25 May–3 June but falls in 25 April–4 May.
        if (TryCreateCycle(currentMonth.AddMonths(-1), scheduledDayOfMonth.Value, windowDays, out var previousStart, out var previousEnd)
            && workDate >= previousStart
            && workDate <= previousEnd)
        {
            cycleStart = previousStart;
            cycleEnd = previousEnd;
            return true;
        }

        return false;
    }

    private static bool TryCreateCycle(
        DateOnly month,
        int scheduledDayOfMonth,
        int windowDays,
        out DateOnly cycleStart,
        out DateOnly cycleEnd)
    {
        cycleStart = default;
        cycleEnd = default;
        if (scheduledDayOfMonth > DateTime.DaysInMonth(month.Year, month.Month))
        {
            return false;
        }

        cycleStart = new DateOnly(month.Year, month.Month, scheduledDayOfMonth);
        cycleEnd = cycleStart.AddDays(windowDays - 1);
        return true;
    }
}
