/*
 * Makes sure the selected store is bootstrapped before use, and concurrent callers share one run.
 * A run shows a cancellable loading window fed with progress from the bootstrap service. On
 * failure it shows a failure window, allowing offline use only for outages the offline policy
 * accepts. True means the store may be used online or offline.
 */
using ZALDEREL.Checklist.App.Views;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;

namespace ZALDEREL.Checklist.App.Services;

public sealed class StoreBootstrapWorkflow : IStoreBootstrapWorkflow
{
    private readonly IStoreBootstrapService _bootstrapService;
    private readonly IOnlineSessionContext _sessionContext;
    private readonly IStoreDeviceOfflineAccessPolicy _offlineAccess;
    private readonly IClientSupportService _supportService;
    private readonly object _flightGate = new();
    /// <summary>
    /// The run in progress, guarded by _flightGate; null or completed means the next call starts a
    /// new run.
    /// </summary>
    private Task<bool> _activeFlight;

    public StoreBootstrapWorkflow(
        IStoreBootstrapService bootstrapService,
        IOnlineSessionContext sessionContext,
        IStoreDeviceOfflineAccessPolicy offlineAccess,
        IClientSupportService supportService = null)
    {
        _bootstrapService = bootstrapService;
        _sessionContext = sessionContext;
        _offlineAccess = offlineAccess;
        _supportService = supportService;
    }

    public Task<bool> EnsureCurrentStoreAsync()
    {
        return EnsureCurrentStoreAsync(CancellationToken.None);
    }

    public Task<bool> EnsureCurrentStoreAsync(CancellationToken cancellationToken)
    {
        lock (_flightGate)
        {
            if (_activeFlight is null || _activeFlight.IsCompleted)
            {
                // Only the token of the call that starts a run reaches it; later callers share its
                // outcome, and their tokens are ignored.
                _activeFlight = RunAndReleaseAsync(cancellationToken);
            }

            return _activeFlight;
        }
    }

    private async Task<bool> RunAndReleaseAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await RunCoreAsync(cancellationToken);
        }
        finally
        {
            lock (_flightGate)
            {
                // If the run completes synchronously, this runs inside the caller's lock, which
                // Monitor allows on the same thread. The completed task stored afterwards is
                // replaced on the next call through the IsCompleted check.
                _activeFlight = null;
            }
        }
    }

    private async Task<bool> RunCoreAsync(CancellationToken cancellationToken)
    {
        var locationId = _sessionContext.Session?.SelectedStoreLocationId;
        if (!locationId.HasValue)
        {
            return false;
        }

        while (true)
        {
            var loading = new StoreBootstrapLoadingWindow();
            // The linked source lets either the caller's token or the loading window's cancel
            // button stop the bootstrap; each retry gets a fresh source.
            using var userCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            loading.CancelRequested += (_, _) => userCancellation.Cancel();
            var progress = new Progress<StoreBootstrapProgress>(value => loading.SetStatus(value.Message));
            loading.Show();

            StoreBootstrapResult result;
            try
            {
                result = await _bootstrapService
                    .BootstrapAsync(locationId.Value, progress, userCancellation.Token);
            }
            catch (OperationCanceledException) when (userCancellation.IsCancellationRequested)
            {
                // Only cancellation from this linked source returns false; other exceptions
                // propagate after the loading window closes.
                return false;
            }
            finally
            {
                loading.Close();
            }

            if (result.Succeeded)
            {
                return true;
            }

            var isRecommendableOutage = result.Status is StoreBootstrapStatus.BudgetExceeded
                or StoreBootstrapStatus.ServerUnavailable;

            // The offline check uses the caller's token and is skipped for failures other than
            // BudgetExceeded or ServerUnavailable.
            var canUseOffline = isRecommendableOutage
                && await CanUseOfflineAsync(locationId.Value, cancellationToken);

            var failure = new StoreBootstrapFailureWindow(result.Message, canUseOffline, _supportService);
            failure.ShowDialog();

            // Offline counts as success and Retry repeats the loop with new windows; any other
            // choice returns false.
            if (failure.Choice == StoreBootstrapFailureChoice.Offline)
            {
                return true;
            }

            if (failure.Choice != StoreBootstrapFailureChoice.Retry)
            {
                return false;
            }
        }
    }

    private async Task<bool> CanUseOfflineAsync(Guid locationId, CancellationToken cancellationToken)
    {
        return await _offlineAccess.CanUseAsync(locationId, cancellationToken);
    }
}
