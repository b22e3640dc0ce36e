/*
 * Contract to push pending store device changes and report the run's result.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public interface IStoreDeviceSyncService
{
    Task<StoreSyncRunResult> PushPendingAsync(
        CancellationToken cancellationToken = default);
}
