/*
 * Contract for managing task definitions: list, fetch by id, create, update, toggle active and
 * archive.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public interface ITaskManagementService
{
    Task<IReadOnlyList<TaskDefinitionDetails>> GetAllAsync(
        CancellationToken cancellationToken = default);

    Task<TaskDefinitionDetails> GetByIdAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Create and update both take a TaskDefinitionDraft; only creation returns an id, the new
    /// definition's Guid.
    /// </summary>
    Task<Guid> CreateAsync(
        TaskDefinitionDraft draft,
        CancellationToken cancellationToken = default);

    Task UpdateAsync(
        Guid id,
        TaskDefinitionDraft draft,
        CancellationToken cancellationToken = default);

    Task SetActiveAsync(
        Guid id,
        bool isActive,
        CancellationToken cancellationToken = default);

    Task ArchiveAsync(
        Guid id,
        CancellationToken cancellationToken = default);
}
