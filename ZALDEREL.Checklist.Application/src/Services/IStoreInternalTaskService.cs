/*
 * Contract to create a store internal task from a draft; callers pass whether the privacy warning
 * was confirmed.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public interface IStoreInternalTaskService
{
    Task<Guid> CreateAsync(
        StoreInternalTaskDraft draft,
        bool privacyWarningConfirmed,
        CancellationToken cancellationToken = default);
}
