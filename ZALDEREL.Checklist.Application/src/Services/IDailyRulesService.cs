/*
 * Contract for daily rules: a read marker kept per work date, listing active or all rules as
 * DailyRuleDetails, and creating, updating and archiving rules by Guid.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public interface IDailyRulesService
{
    /// <summary>
    /// Read state is keyed by work date and pairs with MarkAsReadAsync called with the same date.
    /// </summary>
    Task<bool> IsReadAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default);

    Task MarkAsReadAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DailyRuleDetails>> GetActiveRulesAsync(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DailyRuleDetails>> GetAllRulesAsync(
        CancellationToken cancellationToken = default);

    Task UpdateRuleAsync(
        Guid id,
        string title,
        string body,
        bool isActive,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same title, body and active flag as UpdateRuleAsync, but without an id; the new
    /// rule's Guid is returned.
    /// </summary>
    Task<Guid> CreateRuleAsync(
        string title,
        string body,
        bool isActive,
        CancellationToken cancellationToken = default);

    Task ArchiveRuleAsync(
        Guid id,
        CancellationToken cancellationToken = default);
}
