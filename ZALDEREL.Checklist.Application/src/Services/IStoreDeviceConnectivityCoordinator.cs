/*
 * Adds to the store device sync contract a current connectivity snapshot, three change events,
 * start and stop control, a single cycle run and async disposal.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public interface IStoreDeviceConnectivityCoordinator : IStoreDeviceSyncService, IAsyncDisposable
{
    StoreConnectivitySnapshot Current { get; }

    event EventHandler StatusChanged;

    event EventHandler StoreDataRefreshed;

    event EventHandler BindingInvalidated;

    void Start();

    Task StopAsync();

    Task RunCycleAsync(
        CancellationToken cancellationToken = default);
}
