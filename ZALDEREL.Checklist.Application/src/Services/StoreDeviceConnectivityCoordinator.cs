using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// Keeps a store device's connection state: every cycle pushes the queued changes, and with an
/// empty queue reloads the store's data from the server now and then. Sessions that are not a
/// store device leave it at Starting.
/// </summary>
public sealed class StoreDeviceConnectivityCoordinator(
    StoreDeviceSyncService sync,
    IOnlineSessionContext sessionContext,
    IStoreSyncOutboxRepository outbox,
    IBackendAvailabilityService backendAvailability,
    IStoreBootstrapService bootstrap,
    ILocalStoreDeviceIdentityProvider localIdentities,
    TimeProvider timeProvider) : IStoreDeviceConnectivityCoordinator
{
    public static readonly TimeSpan CycleInterval = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);
    private readonly SemaphoreSlim _cycleGate = new(1, 1);
    private ITimer? _timer;
    private StoreConnectivitySnapshot _current = new(StoreConnectivityStatus.Starting);

    public StoreConnectivitySnapshot Current => Volatile.Read(ref _current);

    public event EventHandler? StatusChanged;
    public event EventHandler? StoreDataRefreshed;
    public event EventHandler? BindingInvalidated;

    /// <summary>
    /// Calling Start again keeps the existing timer. The first cycle runs at once and then every
    /// CycleInterval. The tick discards the task, so failures have to be handled inside
    /// RunCycleSafelyAsync.
    /// </summary>
    public void Start() =>
        _timer ??= timeProvider.CreateTimer(_ => _ = RunCycleSafelyAsync(), null, TimeSpan.Zero, CycleInterval);

    public async Task StopAsync()
    {
        if (_timer is not null)
            await _timer.DisposeAsync().ConfigureAwait(false);
        _timer = null;
        // Waits for a cycle still running.
        await _cycleGate.WaitAsync().ConfigureAwait(false);
        _cycleGate.Release();
    }

    public Task RunCycleAsync(CancellationToken cancellationToken = default) => RunAsync(refresh: true, cancellationToken);

    /// <summary>
    /// A null from RunAsync means there is no store-device session or the server is unreachable.
    /// Callers then get an empty result with no failure status.
    /// </summary>
    public async Task<StoreSyncRunResult> PushPendingAsync(CancellationToken cancellationToken = default) =>
        await RunAsync(refresh: false, cancellationToken) ?? new StoreSyncRunResult(0, 0, 0, 0, false);

    public async ValueTask DisposeAsync() => await StopAsync();

    private async Task RunCycleSafelyAsync()
    {
        try { await RunCycleAsync(); }
        catch { /* The next cycle tries again. */ }
    }

    private async Task<StoreSyncRunResult?> RunAsync(bool refresh, CancellationToken cancellationToken)
    {
        // Timer cycles and manual runs share this gate, so a run that arrives during another one
        // waits for it instead of running alongside. A cancelled wait throws here, before the try,
        // so the gate is not released for it.
        await _cycleGate.WaitAsync(cancellationToken);
        try
        {
            if (sessionContext.Session is not { PrincipalType: RuntimePrincipalType.StoreDevice, StoreDeviceId: { } device, SelectedStoreLocationId: { } location })
            {
                Publish(new StoreConnectivitySnapshot(StoreConnectivityStatus.Starting));
                return null;
            }

            // Captured before Syncing is published, so the Offline checks below see the status
            // from before this run.
            var previous = Current;
            var lastSync = await localIdentities.GetLastSuccessfulSyncAtUtcAsync(location, cancellationToken);
            if (!(await backendAvailability.CheckAsync(cancellationToken)).IsAvailable)
            {
                var queued = await outbox.GetSummaryAsync(device, location, cancellationToken);
                // The with expression keeps the rest of the last snapshot, such as the bootstrap
                // time and the rejected count, while offline.
                Publish(previous with
                {
                    Status = StoreConnectivityStatus.Offline,
                    PendingCount = queued.Pending,
                    LastSuccessfulSyncAtUtc = lastSync,
                    ConnectionRestored = false,
                    OfflineFallbackAllowed = lastSync is not null
                });
                return null;
            }

            Publish(previous with { Status = StoreConnectivityStatus.Syncing });
            var result = await sync.PushPendingAsync(cancellationToken);
            var summary = await outbox.GetSummaryAsync(device, location, cancellationToken);
            var bootstrapped = previous.LastSuccessfulBootstrapAtUtc;
            // Reloads only after a clean push that left the queue empty, and then only on the
            // first run, once RefreshInterval has passed since the last bootstrap, or right after
            // being Offline. PushPendingAsync passes refresh false and never reloads.
            if (refresh && result.FailureStatus is null && summary.Pending == 0
                && (bootstrapped is null || timeProvider.GetUtcNow() - bootstrapped >= RefreshInterval || previous.Status == StoreConnectivityStatus.Offline))
            {
                if ((await bootstrap.BootstrapAsync(location, cancellationToken)).Succeeded)
                {
                    bootstrapped = timeProvider.GetUtcNow();
                    lastSync = await localIdentities.GetLastSuccessfulSyncAtUtcAsync(location, cancellationToken);
                    StoreDataRefreshed?.Invoke(this, EventArgs.Empty);
                }
            }

            var failure = result.FailureStatus;
            // This is a fresh snapshot. BindingInvalid is cleared, and bootstrapped keeps the
            // previous time when no reload happened.
            Publish(new StoreConnectivitySnapshot(
                failure switch
                {
                    StoreSyncGatewayStatus.Forbidden => StoreConnectivityStatus.Restricted,
                    StoreSyncGatewayStatus.ServerUnavailable => StoreConnectivityStatus.Offline,
                    not null => StoreConnectivityStatus.SyncProblem,
                    _ when summary.HasProblems => StoreConnectivityStatus.SyncProblem,
                    _ when summary.Pending > 0 => StoreConnectivityStatus.PendingChanges,
                    _ => StoreConnectivityStatus.Online
                },
                summary.Pending,
                BindingInvalid: false,
                lastSync,
                ConnectionRestored: previous.Status == StoreConnectivityStatus.Offline && failure is null,
                OfflineFallbackAllowed: lastSync is not null,
                RejectedCount: summary.Conflicts + summary.PermanentFailures,
                AccessRefreshRequired: failure == StoreSyncGatewayStatus.Unauthorized,
                bootstrapped,
                ServerUpgradeRequired: failure == StoreSyncGatewayStatus.ServerUpgradeRequired));
            // A device that lost its right to sync has to be bound again.
            if (failure == StoreSyncGatewayStatus.Unauthorized)
                BindingInvalidated?.Invoke(this, EventArgs.Empty);
            return result;
        }
        finally
        {
            _cycleGate.Release();
        }
    }

    private void Publish(StoreConnectivitySnapshot next)
    {
        // Snapshots compare by value, so StatusChanged fires only when something in the snapshot
        // changed.
        if (Interlocked.Exchange(ref _current, next) != next)
            StatusChanged?.Invoke(this, EventArgs.Empty);
    }
}
