/*
 * Contract for task history: pick an initial date from today, then load one day's snapshot.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public interface ITaskHistoryService
{
    Task<DateOnly> GetInitialDateAsync(
        DateOnly today,
        CancellationToken cancellationToken = default);

    Task<HistoryDaySnapshot> GetDayAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default);
}
