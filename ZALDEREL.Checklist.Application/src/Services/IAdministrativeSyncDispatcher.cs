/*
 * Contract for pushing administrative changes: a task definition, a daily rule or store settings,
 * each through its own cancellable asynchronous call.
 */
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Services;

public interface IAdministrativeSyncDispatcher
{
    Task PushTaskAsync(
        TaskDefinition task,
        CancellationToken cancellationToken = default);

    Task PushRuleAsync(
        DailyRule rule,
        CancellationToken cancellationToken = default);

    Task PushStoreSettingsAsync(
        StoreSettings settings,
        CancellationToken cancellationToken = default);
}
