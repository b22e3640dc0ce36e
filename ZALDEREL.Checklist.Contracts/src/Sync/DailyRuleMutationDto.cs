/*
 * Immutable daily rule snapshot with ordering, active, soft-delete and archive markers and UTC
 * timestamps.
 */
namespace ZALDEREL.Checklist.Contracts.Sync;

public sealed record DailyRuleMutationDto(
    Guid Id,
    int DisplayOrder,
    string Title,
    string Body,
    bool IsActive,
    bool IsDeleted,
    DateTime? ArchivedAtUtc,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);
