/*
 * Contract to build the owner's monitoring snapshot of stores for one work date.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public interface IOwnerStoreMonitoringService
{
    Task<OwnerStoreDayMonitoringSnapshot> GetDayAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default);
}
