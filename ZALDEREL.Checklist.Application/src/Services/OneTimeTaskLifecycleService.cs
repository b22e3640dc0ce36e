using ZALDEREL.Checklist.Application.Abstractions;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// Archives the current store's one-time tasks that already have a completion, for example one
/// loaded from the server, as of the store's local date.
/// </summary>
public sealed class OneTimeTaskLifecycleService(
    IOneTimeTaskLifecycleRepository repository,
    TimeProvider timeProvider) : IOneTimeTaskLifecycleService
{
    public Task<int> ReconcileAsync(CancellationToken cancellationToken = default)
    {
        var now = timeProvider.GetLocalNow();
        return repository.CloseResolvedAsync(DateOnly.FromDateTime(now.DateTime), now, cancellationToken);
    }
}
