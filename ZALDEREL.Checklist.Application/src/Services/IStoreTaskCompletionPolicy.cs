/*
 * Contract checking, for one work date, whether task completion may change; it returns no value.
 */
namespace ZALDEREL.Checklist.Application.Services;

public interface IStoreTaskCompletionPolicy
{
    Task EnsureCanChangeCompletionAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default);
}
