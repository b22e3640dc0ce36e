/*
 * Contract to reconcile one-time tasks, returning an int.
 */
namespace ZALDEREL.Checklist.Application.Services;

public interface IOneTimeTaskLifecycleService
{
    Task<int> ReconcileAsync(CancellationToken cancellationToken = default);
}
